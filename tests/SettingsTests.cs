/*
 * Checks how the kiosk settings load and save, what the localizer returns, and how the receipt
 * printer works out its widths and areas. Each test writes its own kiosko.ini through Ui.Settings
 * or File. It then builds a new KioskoSettings to see what was read back.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

public class SettingsTests {
  [Fact]
  public void KeysAreReadAndInvalidValuesKeepTheDefaults() {
    // card_payment_mode is kept as the string "7", and slogan_en lands in slot 5 of CustomTexts.
    Ui.Settings("server=tpv.local", "id=0123456789abcdef0123456789abcdef", "pay_by_card=1", "card_payment_mode=7", "language=en", "paper_width=58", "print_mode=never", "slogan_en=Hello", "cloud_url=http://127.0.0.1:4480/cloud/kiosko/");
    var settings = new KioskoSettings();
    Assert.Equal(new object[] { "tpv.local", "0123456789abcdef0123456789abcdef", true, "7", "en", 58, "never", "Hello", "http://127.0.0.1:4480/cloud/kiosko/" },
      new object[] { settings.Server, settings.Id, settings.PayByCard, settings.CardPaymentMode, settings.Language, settings.PaperWidth, settings.PrintMode, settings.CustomTexts[5], settings.CloudUrl });
    // Each value here is out of range, and the last line has no "=" at all. The settings must then
    // fall back to their defaults.
    Ui.Settings("id=short", "paper_width=100", "print_mode=sometimes", "language=fr", "no equals sign");
    settings = new KioskoSettings();
    // An id that is not 32 characters long is replaced by a new one of 32 characters, not kept.
    Assert.Equal(32, settings.Id.Length);
    Assert.NotEqual("short", settings.Id);
    Assert.Equal(80, settings.PaperWidth);
    Assert.Equal("ask", settings.PrintMode);
    Assert.Contains(settings.Language, new[] { "es", "en" });
    Assert.Equal("https://www.sysafen.net/cloud/kiosko/", settings.CloudUrl);
  }

  [Fact]
  public void ServerTxtIsReadOnlyWhenNoKioskoIniExists() {
    // Ui.Settings always deletes server.txt, so this test creates that file itself and deletes it
    // again at the end.
    File.Delete(Path.Combine(Ui.Folder, "kiosko.ini"));
    File.WriteAllText(Path.Combine(Ui.Folder, "server.txt"), " tpv-old \n");
    Assert.Equal("tpv-old", new KioskoSettings().Server);
    File.WriteAllLines(Path.Combine(Ui.Folder, "kiosko.ini"), new[] { "[kiosko]", "language=es" });
    // Once kiosko.ini exists, server.txt is ignored, even though that ini has no server key.
    Assert.Equal("", new KioskoSettings().Server);
    File.Delete(Path.Combine(Ui.Folder, "server.txt"));
  }

  [Fact]
  public void SaveAndLoadAgainTurnsLineBreaksIntoSpaces() {
    Ui.Settings("language=es");
    var settings = new KioskoSettings { Server = "tpv.local", PayAtCounter = true, PrintMode = "always", CloudUrl = "http://127.0.0.1:4480/cloud/kiosko/" };
    // Each of "\r" and "\n" becomes one space, which is why two spaces appear after loading.
    settings.CustomTexts[2] = "¿Qué\r\nquieres?";
    settings.Save();
    var loaded = new KioskoSettings();
    // The generated Id survives the round trip, so saving also writes it.
    Assert.Equal(new object[] { "tpv.local", true, "always", "¿Qué  quieres?", settings.Id, "http://127.0.0.1:4480/cloud/kiosko/" },
      new object[] { loaded.Server, loaded.PayAtCounter, loaded.PrintMode, loaded.CustomTexts[2], loaded.Id, loaded.CloudUrl });
  }

  [Fact]
  public void LocalizerTranslatesAndSwitchesBothWays() {
    Assert.Equal("Back", Localizer.Get("Volver", "en"));
    Assert.Equal("Volver", Localizer.Get("Volver", "es"));
    // A text that has no translation comes back unchanged.
    Assert.Equal("Texto sin traducción", Localizer.Get("Texto sin traducción", "en"));
    // Change translates in either direction, from whichever language the text is in into the
    // target language.
    Assert.Equal("Volver", Localizer.Change("Back", "es"));
    Assert.Equal("Back", Localizer.Change("Volver", "en"));
    Assert.Equal("Unable to access Cloud.", Localizer.Get("No se puede acceder a Cloud.", "en"));
  }

  [Fact]
  public void ReceiptFitsThePaperAndRefusesAnAreaWithNoRoom() {
    Assert.Equal(40, ReceiptPrinter.ContentWidth(58));
    Assert.Equal(60, ReceiptPrinter.ContentWidth(80));
    // 236.2 fits inside 315 minus the left edge and a 2 mm margin, so it is kept. The top margin
    // is 2 mm in hundredths of an inch, 2/25.4·100 ≈ 7.874.
    RectangleF area = ReceiptPrinter.PrintArea(new RectangleF(5, 0, 400, 1000), 315, 236.2f);
    float margin = 2f / 25.4f * 100f;
    Assert.Equal(5, area.Left);
    Assert.Equal(margin, area.Top, 3);
    Assert.Equal(236.2f, area.Width, 3);
    Assert.Equal(1000 - 2 * margin, area.Height, 3);
    // 400 does not fit, so the width is clipped to 315 − 7.874 − 5 ≈ 302.126.
    Assert.Equal(315 - margin - 5, ReceiptPrinter.PrintArea(new RectangleF(5, 0, 400, 1000), 315, 400).Width, 3);
    // An area 5 wide leaves no room after the margin, so PrintArea throws.
    Assert.Throws<InvalidOperationException>(() => ReceiptPrinter.PrintArea(new RectangleF(0, 0, 5, 1000), 5, 236.2f));
  }
}
