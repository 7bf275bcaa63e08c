/*
 * Runs all test UI on one STA thread that runs a Windows Forms message loop, and helps tests act
 * on it as a person would. Tests hand async bodies to Run, which posts them to that thread and
 * blocks the test thread until they finish. Polling helpers wait for forms, labels or conditions.
 * Reflection is used to read message boxes and press keys. Settings writes kiosko.ini in the test
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One Windows Forms thread for all tests, and what the tests do on it as a person would.</summary>
static class Ui {
  static readonly SynchronizationContext context = Start();
  internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// Application.Run with no form keeps a message loop going for later posts. The wait makes sure
  /// the context is set before it is returned. As a background thread, it does not keep the test
  /// process alive.
  /// </summary>
  static SynchronizationContext Start() {
    SynchronizationContext result = null; var ready = new ManualResetEventSlim();
    var thread = new Thread(() => { result = new WindowsFormsSynchronizationContext(); SynchronizationContext.SetSynchronizationContext(result); ready.Set(); Application.Run(); }) { IsBackground = true };
    thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait(); return result;
  }
  /// <summary>Starts body on the UI thread; modal dialogs opened meanwhile keep it running.</summary>
  internal static Task<T> Later<T>(Func<Task<T>> body) {
    // Continuations run asynchronously, so the blocked test thread is released without running its
    // code inline on the UI thread.
    var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
    context.Post(async delegate { try { done.SetResult(await body()); } catch (Exception error) { done.SetException(error); } }, null);
    return done.Task;
  }
  internal static T Run<T>(Func<Task<T>> body, int seconds = 120) {
    var task = Later(body);
    // Result rethrows a failure of the body wrapped in an AggregateException.
    if (!task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException();
    return task.Result;
  }
  internal static async Task<T> Until<T>(Func<T> probe, int seconds = 30) where T : class {
    // Polls every 100 ms and returns the first value that is not null, or throws once the seconds
    // have passed.
    for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(100)) { T value = probe(); if (value != null) return value; }
    throw new TimeoutException("Not seen in time");
  }
  /// <summary>
  /// A true condition becomes "" so it counts as found. If the wait times out, task.Result rethrows
  /// and the returned task faults.
  /// </summary>
  internal static Task<bool> Until(Func<bool> condition, int seconds = 30) { return Until(() => condition() ? "" : null, seconds).ContinueWith(task => task.Result != null); }
  internal static Form Open(string title) { return Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible && form.Text == title); }
  /// <summary>The text of an open message box.</summary>
  static Form MessageBox() { return Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible && form.GetType().Name == "MessageBoxForm"); }
  /// <summary>
  /// The message box text is read from a private field by name, and the result is null if no box is
  /// open.
  /// </summary>
  internal static string Message() { Form box = MessageBox(); return box == null ? null : (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box); }
  /// <summary>
  /// Setting DialogResult closes the modal box.
  /// </summary>
  internal static void CloseMessage() { MessageBox().DialogResult = DialogResult.OK; }
  /// <summary>
  /// Depth-first, so a parent comes before its own children.
  /// </summary>
  internal static IEnumerable<Control> All(Control control) { return control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child))); }
  /// <summary>
  /// First throws when nothing matches.
  /// </summary>
  internal static T Find<T>(Control control, Func<T, bool> match = null) where T : Control { return All(control).OfType<T>().First(item => match == null || match(item)); }
  internal static Button Button(Control control, string text) { return Find<Button>(control, button => button.Text == text); }
  /// <summary>Presses a key on the window, through the handler the form has for it.</summary>
  internal static void Key(Form form, Keys keys) { typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(keys) }); }
  internal static void Settings(params string[] lines) {
    // server.txt is deleted so that settings are only read from the new kiosko.ini.
    File.Delete(Path.Combine(Folder, "server.txt"));
    File.WriteAllLines(Path.Combine(Folder, "kiosko.ini"), new[] { "[kiosko]" }.Concat(lines));
  }
  /// <summary>
  /// Returns the first value for the key, or null if no line sets it.
  /// </summary>
  internal static string Setting(string key) { return File.ReadAllLines(Path.Combine(Folder, "kiosko.ini")).Where(line => line.StartsWith(key + "=")).Select(line => line.Substring(key.Length + 1)).FirstOrDefault(); }
  /// <summary>Logs in at the staff login dialog and waits for its answer: the status text, or null once the dialog has closed.</summary>
  internal static async Task<string> Login(string server, string employee, string password) {
    Form dialog = await Until(() => Open("Acceso de usuario Sysafen"));
    // Sorted from top to bottom, the text fields are server, employee and password.
    TextBox[] fields = All(dialog).OfType<TextBox>().OrderBy(box => box.Top).ToArray();
    // A read-only server field is left as it is.
    if (!fields[0].ReadOnly) fields[0].Text = server;
    fields[1].Text = employee; fields[2].Text = password;
    Label status = All(dialog).OfType<Label>().Single(label => label.Top == 180);
    // The status is cleared first, so any text seen afterwards comes from this attempt.
    status.Text = ""; Button(dialog, "Acceder").PerformClick();
    // It waits until the dialog closes, or until the status shows something other than the
    // "checking" text.
    await Until(() => dialog.IsDisposed || status.Text.Length > 0 && status.Text != "Comprobando usuario…");
    return dialog.IsDisposed ? null : status.Text;
  }
}
