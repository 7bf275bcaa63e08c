using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>Start, staff login, administration and exit, against the TPV server stand-in on 127.0.0.1.</summary>
public class AdministrationTests {
  const string Admin = "Administración de CydeVex";

  /// <summary>Fills in the administration dialog and saves it, as staff would.</summary>
  internal static async Task Administer(Action<Form> choose) {
    Form dialog = await Ui.Until(() => Ui.Open(Admin), 60);
    choose(dialog);
    Ui.Button(dialog, "Guardar y conectar").PerformClick();
    await Ui.Until(() => dialog.IsDisposed || !dialog.Visible, 60);
  }
  static CheckBox CardBox(Form dialog) { return Ui.Find<CheckBox>(dialog, box => box.Text == "Permitir pago con tarjeta (Comercia Payments)"); }
  internal static void Card(Form dialog) {
    CardBox(dialog).Checked = true;
    Ui.Find<ComboBox>(dialog, box => box.Top == 185).SelectedIndex = 1;
  }

  [Fact]
  public void StartShowsTheFullScreenKioskAndAsksStaffForTheServer() {
    Ui.Settings("language=es");
    bool editable = Ui.Run(async () => {
      var form = new KioskoForm(); form.Show();
      Form login = await Ui.Until(() => Ui.Open("Acceso de usuario Sysafen"), 60);
      Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
      Assert.True(Ui.Button(form, "⚙ Administración").Visible);
      Assert.DoesNotContain(Ui.All(form).OfType<Label>(), label => label.Visible && label.Text.Contains("WebView2"));
      bool result = !Ui.All(login).OfType<TextBox>().OrderBy(box => box.Top).First().ReadOnly;
      login.Close(); form.Dispose();
      return result;
    });
    Assert.True(editable);
  }

  [Fact]
  public void StaffLoginAnswersEachCase() {
    Ui.Settings("language=es");
    string[] answers = Ui.Run(async () => {
      var form = new KioskoForm(null, false); form.Show();
      Ui.Key(form, Keys.Control | Keys.Shift | Keys.F12);
      string invalid = await Ui.Login("no válido", "1", "1234");
      string unreachable = await Ui.Login("127.0.0.2", "1", "1234");
      string rejected = await Ui.Login("127.0.0.1", "1", "9999");
      string accepted = await Ui.Login("127.0.0.1", "1", "1234");
      Form admin = await Ui.Until(() => Ui.Open(Admin), 30);
      admin.Close(); form.Dispose();
      return new[] { invalid, unreachable, rejected, accepted };
    });
    Assert.Equal("Servidor inválido", answers[0]);
    Assert.StartsWith("Acceso rechazado o servidor no disponible.", answers[1]);
    Assert.Equal("Acceso rechazado", answers[2]);
    Assert.Null(answers[3]);
  }

  [Fact]
  public void AdministrationDialogShowsEveryFieldWithoutOverlap() {
    Ui.Settings("language=es", "print_mode=never", "cloud_user=kiosko@example.com", "cloud_nif=B12345678", "cloud_local=3");
    Ui.Run(async () => {
      var form = new KioskoForm(purpose => Task.FromResult(true), false); form.Show();
      Task<bool> seen = Ui.Later(async () => {
        Form dialog = await Ui.Until(() => Ui.Open(Admin));
        ComboBox printMode = Ui.Find<ComboBox>(dialog, box => box.Items.Contains("No imprimir"));
        Assert.Equal("No imprimir", printMode.SelectedItem);
        Assert.Equal(new[] { "PREPARADO A TU GUSTO", "MADE YOUR WAY", "¿Qué te apetece hoy?", "What would you like today?", "Elige · Pide · Disfruta", "Choose · Order · Enjoy" },
          dialog.Controls.OfType<TextBox>().Where(box => box.MaxLength == 120).Select(box => box.Text));
        Assert.Equal(new[] { "kiosko@example.com", "B12345678", "3" }, dialog.Controls.OfType<TextBox>().Where(box => box.ReadOnly).Select(box => box.Text));
        Control[] shown = dialog.Controls.Cast<Control>().Where(control => control.Visible).ToArray();
        Assert.All(shown, control => Assert.True(dialog.ClientRectangle.Contains(control.Bounds), control.Text));
        Assert.Empty(from a in shown from b in shown where a != b && a.Bounds.IntersectsWith(b.Bounds) select a.Text + " / " + b.Text);
        dialog.Close();
        return true;
      });
      Ui.Key(form, Keys.Control | Keys.Shift | Keys.F12);
      await seen; form.Dispose();
      return true;
    });
  }

  [Fact]
  public void AdministrationRefusesWhatItCannotSave() {
    Ui.Settings("language=es");
    string[] messages = Ui.Run(async () => {
      var form = new KioskoForm(purpose => Task.FromResult(true), false); form.Show();
      Task<string[]> seen = Ui.Later(async () => {
        Form dialog = await Ui.Until(() => Ui.Open(Admin));
        TextBox host = Ui.Find<TextBox>(dialog, box => box.Top == 55), local = dialog.Controls.OfType<TextBox>().Last();
        Func<Task<string>> save = () => { Task<string> text = Ui.Later(async () => { string message = await Ui.Until(Ui.Message); Ui.CloseMessage(); await Ui.Until(() => dialog.Enabled); return message; }); Ui.Button(dialog, "Guardar y conectar").PerformClick(); return text; };
        local.Text = "128"; string badLocal = await save();
        local.Text = "3"; CardBox(dialog).Checked = true; string noMode = await save();
        host.Text = "tpv.local"; string otherServer = await save();
        CardBox(dialog).Checked = false; host.Text = "tpv local"; string badServer = await save();
        dialog.Close();
        return new[] { badLocal, noMode, otherServer, badServer };
      });
      Ui.Key(form, Keys.Control | Keys.Shift | Keys.F12);
      string[] result = await seen; form.Dispose();
      return result;
    });
    Assert.Equal(new[] { "Local inválido", "Selecciona una forma de pago vinculada a Comercia.", "Guarda el nuevo servidor con tarjeta desactivada y vuelve a entrar para consultar sus formas de pago.", "Introduce una IP o nombre de servidor válido." }, messages);
    Assert.Null(Ui.Setting("server"));
  }

  [Fact]
  public void AdministrationSaveWritesWhatTheServerAnsweredAndSwitchesLanguage() {
    Ui.Settings("language=es");
    string footer = Ui.Run(async () => {
      var form = new KioskoForm(null, false); form.Show();
      Ui.Key(form, Keys.Control | Keys.Shift | Keys.F12);
      Assert.Null(await Ui.Login("127.0.0.1", "1", "1234"));
      await Administer(dialog => { Card(dialog); Ui.Find<ComboBox>(dialog, box => box.Top == 280).SelectedIndex = 1; });
      string text = Ui.Find<Button>(form, button => button.Width == 180).Text;
      form.Dispose();
      return text;
    });
    Assert.Equal("⚙ Administration", footer);
    Func<string, string> unprotect = key => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Ui.Setting(key)), null, DataProtectionScope.CurrentUser));
    Assert.Equal(new[] { "127.0.0.1", "kiosko@example.com", "B12345678", "3", "1", "7", "en" },
      new[] { "server", "cloud_user", "cloud_nif", "cloud_local", "pay_by_card", "card_payment_mode", "language" }.Select(Ui.Setting));
    Assert.Equal("nube-2026", unprotect("cloud_password"));
    Assert.Matches("^[a-f0-9]{32}$", Ui.Setting("device_token"));
    var devices = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>>(File.ReadAllText(Path.Combine(Ui.Folder, "../../../../stubs/tpv-devices.json")));
    var device = devices[Ui.Setting("id")];
    Assert.Equal(new object[] { Ui.Setting("device_token"), unprotect("connector_key"), true, "7" }, new[] { device["deviceToken"], device["connectorKey"], device["card"], device["mode"] });
  }

  [Fact]
  public void ExitNeedsAUserAllowedToExit() {
    Ui.Settings("language=es", "server=127.0.0.1");
    bool[] closed = Ui.Run(async () => {
      var form = new KioskoForm(null, false); form.Show();
      Ui.Key(form, Keys.Control | Keys.Shift | Keys.F11);
      Assert.Equal("Acceso rechazado", await Ui.Login("127.0.0.1", "2", "5678"));
      bool afterRefusal = form.IsDisposed;
      Assert.Null(await Ui.Login("127.0.0.1", "1", "1234"));
      await Ui.Until(() => form.IsDisposed, 10);
      return new[] { afterRefusal, form.IsDisposed };
    });
    Assert.Equal(new[] { false, true }, closed);
  }
}
