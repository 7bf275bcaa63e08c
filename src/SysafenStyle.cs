using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Colours and layout shared by the kiosk window, the staff login and the administration dialog.
/// </summary>
static class SysafenStyle {
  internal static readonly Color Blue = Color.FromArgb(0, 94, 184), Normal = Color.FromArgb(226, 230, 236), Light = Color.FromArgb(247, 246, 240), Dark = Color.FromArgb(33, 37, 41);
  internal static void Button(Button button, Color color) {
    button.FlatStyle = FlatStyle.Flat; button.BackColor = color; button.ForeColor = color == Blue ? Color.White : Dark;
    button.FlatAppearance.BorderColor = color == Blue ? Blue : Color.FromArgb(190, 196, 204);
  }
  static Label Caption(Form dialog, string text, int left, int top, int width, bool bold = false) {
    Label label = new Label { Text = text, Left = left, Top = top, Width = width, ForeColor = Dark };
    if (bold) label.Font = new Font(dialog.Font, FontStyle.Bold);
    dialog.Controls.Add(label); return label;
  }
  /// <summary>Adds the staff login's controls, each field with its label to the left.</summary>
  internal static void Access(Form dialog, string title, TextBox server, TextBox employee, TextBox password, Label status, Button enter, Button cancel, Func<string, string> T) {
    dialog.BackColor = Light;
    Caption(dialog, title, 25, 20, 450, true);
    string[] names = { T("Servidor"), T("Número de usuario Sysafen"), T("Contraseña Sysafen") };
    TextBox[] fields = { server, employee, password };
    for (int index = 0; index < fields.Length; index++) {
      Caption(dialog, names[index], 25, fields[index].Top + 3, 165);
      fields[index].Left = 195; fields[index].Width = 280; dialog.Controls.Add(fields[index]);
    }
    status.ForeColor = Dark; dialog.Controls.Add(status); dialog.Controls.Add(enter); dialog.Controls.Add(cancel);
    Button(enter, Blue); Button(cancel, Normal); dialog.AcceptButton = enter; dialog.CancelButton = cancel;
  }
  /// <summary>
  /// Places print mode, the six kiosk texts (Spanish and English side by side) and the cloud fields in a
  /// second column, widens the dialog to hold it and styles the buttons.
  /// </summary>
  internal static void Configuration(Form dialog, TextBox host, CheckBox counter, CheckBox card, ComboBox modes, ComboBox language, ComboBox printers, ComboBox paper, Label modesNote, Button save, Button exit, Button cancel, Func<string, string> T, TextBox[] customTexts, ComboBox printMode, TextBox[] cloudFields) {
    const int left = 545;
    dialog.BackColor = Light; dialog.ClientSize = new Size(left + 505, Math.Max(dialog.ClientSize.Height, exit.Bottom + 25));
    Caption(dialog, T("Ticket y preticket del cliente"), left, 20, 480, true);
    printMode.SetBounds(left, 50, 480, printMode.Height); dialog.Controls.Add(printMode);
    Caption(dialog, T("Textos del kiosko"), left, 95, 480, true);
    Caption(dialog, T("Deja el texto vacío para ocultarlo (máximo 120 caracteres).") + " ES · EN", left, 120, 480).Height = 40;
    for (int index = 0; index < customTexts.Length; index++) {
      customTexts[index].SetBounds(left + index % 2 * 245, 165 + index / 2 * 35, 235, customTexts[index].Height); dialog.Controls.Add(customTexts[index]);
    }
    Caption(dialog, T("Acceso a Sysafen Cloud"), left, 285, 480, true);
    string[] names = { T("Usuario Cloud"), "NIF", T("Local") };
    for (int index = 0; index < cloudFields.Length; index++) {
      Caption(dialog, names[index], left, 318 + index * 35, 150);
      cloudFields[index].SetBounds(left + 155, 315 + index * 35, 325, cloudFields[index].Height); dialog.Controls.Add(cloudFields[index]);
    }
    Button(save, Blue); Button(exit, Normal); Button(cancel, Normal); dialog.CancelButton = cancel;
  }
}
