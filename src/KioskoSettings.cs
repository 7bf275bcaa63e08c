/*
 * Loads the kiosk settings from kiosko.ini in the application's base folder. It starts from
 * built-in defaults and overwrites a field only when a recognised key is present. If no ini file
 * exists, only the server is read, from server.txt. Save writes every field back as key=value
 * lines, with the custom texts last, through a temporary file that then takes the place of the
 * ini. TextHeader packs the custom texts into one Base64 string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class KioskoSettings {
  internal string Server, Id, DeviceToken, Printer, PrintMode, CloudUser, CloudNif, CloudLocal, CloudPassword, ConnectorKey, Language, CloudUrl;
  internal int PaperWidth;
  internal bool PayAtCounter, PayByCard;
  internal string CardPaymentMode;
  internal string[] CustomTexts;
  /// <summary>
  /// TextKeys and CustomTexts are parallel arrays: entry i of one names entry i of the other, so
  /// both must keep the same six-item order.
  /// </summary>
  internal static readonly string[] TextKeys = new[] { "tagline_es", "tagline_en", "question_es", "question_en", "slogan_es", "slogan_en" };
  internal readonly string Folder;
  internal string TextHeader() {
    var values = new Dictionary<string, string>();
    for (int i = 0; i < TextKeys.Length; i++) values[TextKeys[i]] = CustomTexts[i];
    // The texts become a JSON object, then UTF-8 bytes, then Base64, so the result is plain ASCII
    // even when a text holds characters such as "¿" or "·".
    return Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(values)));
  }
  internal KioskoSettings() {
    Folder = AppDomain.CurrentDomain.BaseDirectory;
    // The "N" format gives 32 hex digits without hyphens, which is why a stored id is accepted
    // only when it is exactly 32 characters long.
    Server = ""; Id = Guid.NewGuid().ToString("N"); CardPaymentMode = ""; DeviceToken = ""; Printer = ""; PaperWidth = 80; PrintMode = "ask";
    CloudUser=""; CloudNif=""; CloudLocal="0"; CloudPassword=""; ConnectorKey=""; CloudUrl="https://www.sysafen.net/cloud/kiosko/";
    CustomTexts = new[] { "PREPARADO A TU GUSTO", "MADE YOUR WAY", "¿Qué te apetece hoy?", "What would you like today?", "Elige · Pide · Disfruta", "Choose · Order · Enjoy" };
    // Any UI culture other than Spanish starts the kiosk in English.
    Language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en";
    string file = Path.Combine(Folder, "kiosko.ini");
    if (File.Exists(file)) {
      foreach (string line in File.ReadAllLines(file)) {
        int split = line.IndexOf('=');
        // A split below 1 skips lines with no '=' (such as the "[kiosko]" header) and lines with
        // an empty key.
        if (split < 1) continue;
        // Only the first '=' separates key from value, so values may contain '='; a repeated key
        // keeps its last value.
        string key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim();
        // Custom text keys are matched first; any key not listed below is silently ignored.
        int textIndex = Array.IndexOf(TextKeys, key);
        if (textIndex >= 0) CustomTexts[textIndex] = value;
        else if (key == "server") Server = value;
        else if (key == "id") { if (value.Length == 32) Id = value; }
        else if (key == "pay_at_counter") PayAtCounter = value == "1";
        else if (key == "pay_by_card") PayByCard = value == "1";
        else if (key == "card_payment_mode") CardPaymentMode = value;
        else if (key == "device_token") DeviceToken = value;
        else if (key == "language" && (value == "es" || value == "en")) Language = value;
        else if (key == "printer") Printer = value;
        else if (key == "paper_width") PaperWidth = value == "58" ? 58 : 80;
        else if (key == "print_mode") PrintMode = value == "always" || value == "never" ? value : "ask";
        else if (key == "cloud_user") CloudUser = value;
        else if (key == "cloud_nif") CloudNif = value;
        else if (key == "cloud_local") CloudLocal = value;
        else if (key == "cloud_password") CloudPassword = value;
        else if (key == "connector_key") ConnectorKey = value;
        else if (key == "cloud_url") CloudUrl = value;
      }
    } else {
      // This fallback is read only when kiosko.ini is missing; the first Save then creates the
      // ini.
      string oldFile = Path.Combine(Folder, "server.txt");
      if (File.Exists(oldFile)) Server = File.ReadAllText(oldFile).Trim();
    }
  }
  internal void Save() {
    Directory.CreateDirectory(Folder);
    string file = Path.Combine(Folder, "kiosko.ini"), temp = file + ".tmp";
    var lines = new List<string> { "[kiosko]", "connector_key=" + ConnectorKey, "cloud_password=" + CloudPassword, "cloud_user=" + CloudUser, "cloud_nif=" + CloudNif, "cloud_local=" + CloudLocal, "id=" + Id, "server=" + Server, "pay_at_counter=" + (PayAtCounter ? "1" : "0"), "pay_by_card=" + (PayByCard ? "1" : "0"), "card_payment_mode=" + CardPaymentMode, "language=" + Language, "device_token=" + DeviceToken, "printer=" + Printer, "paper_width=" + PaperWidth, "print_mode=" + PrintMode, "cloud_url=" + CloudUrl };
    // Line breaks in a text would split it across lines and break its key on reload, so they
    // become spaces.
    for (int i = 0; i < TextKeys.Length; i++) lines.Add(TextKeys[i] + "=" + CustomTexts[i].Replace("\r", " ").Replace("\n", " "));
    // Writing to the .tmp file first leaves the existing ini intact if the write fails; File.Move
    // covers the first save, when there is nothing to replace.
    File.WriteAllLines(temp, lines); if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
  }
}
