/*
 * Drives the kiosk window end to end through its embedded browser page. The shared fixture writes
 * the settings, opens the form, logs staff in, fills the administration dialog and waits for the
 * page's tagline. Every test then talks to that one page by polling scripts through Page. Tests
 * that change the settings file or the page's binding put them back before they assert, so later
 * tests find the kiosk connected again. Every UI step runs on the single thread kept by Ui.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>The kiosk as staff leave it after administration: connected to the cloud stand-in, its page in the window.</summary>
public sealed class KioskFixture : IDisposable {
  internal const string Tagline = "PRUEBA DE TEXTOS";
  internal readonly KioskoForm Form;
  internal readonly WebView2 Browser;
  internal readonly string Saved;
  public KioskFixture() {
    Ui.Settings("language=es", "cloud_url=http://127.0.0.1:4480/cloud/kiosko/");
    Form = Ui.Run(async () => {
      var form = new KioskoForm(); form.Show();
      Assert.Null(await Ui.Login("127.0.0.1", "1", "1234"));
      await AdministrationTests.Administer(dialog => {
        AdministrationTests.Card(dialog);
        Ui.Find<CheckBox>(dialog, box => box.Text == "Permitir pedidos para pagar en caja").Checked = true;
        // The printer list has no text of its own to match on, so it is found by its position in
        // the dialog.
        ComboBox printers = Ui.Find<ComboBox>(dialog, box => box.Top == 350 && box.Left == 25);
        printers.SelectedItem = printers.Items.Cast<object>().FirstOrDefault(item => item.ToString() == "Kiosko");
        // Only the tagline field is matched by its MaxLength of 120, and the page later shows this
        // text as the tagline.
        dialog.Controls.OfType<TextBox>().First(box => box.MaxLength == 120).Text = Tagline;
      });
      return form;
    });
    Browser = Ui.Find<WebView2>(Form);
    // The file is read after administration has saved it, so tests that rewrite kiosko.ini can
    // restore exactly this state.
    Saved = File.ReadAllText(Path.Combine(Ui.Folder, "kiosko.ini"));
    // Connecting can take a while, so this waits up to 60 seconds, longer than the default, until
    // the tagline element exists and has text.
    Page("document.getElementById('tagline')&&document.getElementById('tagline').textContent", 60);
  }
  /// <summary>Runs a script on the kiosk page until it gives a value, and returns that value as JSON.</summary>
  internal string Page(string script, int seconds = 30) { return Ui.Run(() => Page(Browser, script, seconds)); }
  /// <summary>
  /// It first waits until the control is visible and has its CoreWebView2, and then reruns the
  /// script every 200 ms until the time runs out. ExecuteScriptAsync returns results as JSON, so
  /// "null", an empty string and false mean "not yet", while any other value, such as "true", "0"
  /// or a quoted string, is returned as it is. This lets scripts written as a chain of &amp;&amp;
  /// wait for several conditions at once.
  /// </summary>
  internal static async Task<string> Page(WebView2 browser, string script, int seconds) {
    await Ui.Until(() => browser.Visible && browser.CoreWebView2 != null, seconds);
    for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(200)) {
      string value = await browser.CoreWebView2.ExecuteScriptAsync(script);
      if (value != "null" && value != "\"\"" && value != "false") return value;
    }
    throw new TimeoutException(script);
  }
  /// <summary>
  /// Disposing must happen on the UI thread that created the form, so it goes through Ui.Run.
  /// </summary>
  public void Dispose() { Ui.Run(() => { Form.Dispose(); return Task.FromResult(true); }); }
}

public class KioskPageTests : IClassFixture<KioskFixture> {
  readonly KioskFixture kiosk;
  public KioskPageTests(KioskFixture kiosk) { this.kiosk = kiosk; }
  /// <summary>
  /// Turns a JSON string result from Page back into a plain .NET string.
  /// </summary>
  static string Json(string value) { return new JavaScriptSerializer().Deserialize<string>(value); }
  /// <summary>
  /// Clicks through one order with the given payment button id, then waits up to 60 seconds until
  /// the receipt is marked ready. It returns the status text.
  /// </summary>
  string Order(string pay) {
    kiosk.Page("(()=>{document.getElementById('next').click();document.querySelector('[data-product=burger]').click();document.getElementById('" + pay + "').click();return true;})()");
    return Json(kiosk.Page("document.getElementById('local-receipt').dataset.ready&&document.getElementById('status').textContent", 60));
  }
  /// <summary>
  /// Posts "kind:" plus a JSON body with a fresh requestId to the host and resolves with the error
  /// of the reply that has the same id. If that error is null, Page sees "null" and runs the script
  /// again, which posts a new request.
  /// </summary>
  string Ask(string kind, string body) {
    return kiosk.Page("new Promise(done=>{const id='t'+Date.now();window.chrome.webview.addEventListener('message',e=>{if(e.data.requestId===id)done(e.data.error)});window.chrome.webview.postMessage('" + kind + ":'+JSON.stringify(Object.assign({requestId:id}," + body + ")));})", 90);
  }

  [Fact]
  public void ConnectionShowsThePageWithTheSavedTexts() {
    Assert.Equal(KioskFixture.Tagline, Json(kiosk.Page("document.getElementById('tagline').textContent")));
    Assert.Equal("true", kiosk.Page("!document.getElementById('card').hidden&&!document.getElementById('counter').hidden"));
    // The label 200 pixels tall holds the connection error, as the refused-login test shows, so
    // its hidden panel means no error is on screen.
    Assert.False(Ui.Find<Label>(kiosk.Form, label => label.Height == 200).Parent.Visible);
  }

  [Fact]
  public void CardPaymentGetsTheAttestationAndAnotherDeviceGetsTheError() {
    Assert.StartsWith("Pagado con tarjeta · ", Order("card"));
    // The device id differs from the kiosk's own, so the host refuses to confirm the payment.
    Assert.Equal("No se pudo comprobar el cobro. Comprueba el mismo pedido antes de repetirlo.", Json(Ask("terminalPayment", "{device:'0123456789abcdef0123456789abcdef',ticket:{sale:'x',amount:100}}")));
  }

  [Fact]
  public void PrintRendersTheReceiptAndAnInterruptedOneNeedsARetry() {
    Assert.Equal("Tu pedido está enviado a cocina. Paga en caja.", Order("counter"));
    // The marker file is named after the receipt's documentKey from the page.
    string key = Json(kiosk.Page("receipt.documentKey")), marker = Path.Combine(Ui.Folder, "receipts", "cloud-" + key + ".txt");
    // Mono's System.Drawing has no printable area, so the job stops at ReceiptPrinter.Print, after the receipt was rendered.
    Assert.Equal("No se pudo enviar el documento a la impresora local.", Json(Ask("printReceipt", "receipt")));
    // The marker still says "started" because the job stopped partway, and that is what blocks the
    // plain reprint next.
    Assert.Equal("started", File.ReadAllText(marker));
    Assert.Equal("La impresión anterior debe comprobarse antes de reimprimir.", Json(Ask("printReceipt", "receipt")));
    // A request that sets retry:true gets past that block and reaches the printer again.
    Assert.Equal("No se pudo enviar el documento a la impresora local.", Json(Ask("printReceipt", "Object.assign({retry:true},receipt)")));
  }

  [Fact]
  public void CloudRefusingTheLoginShowsTheHttpStatus() {
    // The settings are changed only for this form, so that the cloud refuses its login.
    File.WriteAllText(Path.Combine(Ui.Folder, "kiosko.ini"), kiosk.Saved.Replace("cloud_nif=B12345678", "cloud_nif=B00000000"));
    string text = Ui.Run(async () => {
      var form = new KioskoForm(); form.Show();
      Label error = Ui.Find<Label>(form, label => label.Height == 200);
      await Ui.Until(() => error.Parent.Visible, 60);
      form.Dispose();
      return error.Text;
    });
    // The file is restored before the assertion, so a failed check still leaves the fixture's
    // settings for later tests.
    File.WriteAllText(Path.Combine(Ui.Folder, "kiosko.ini"), kiosk.Saved);
    Assert.Contains("HTTP 401", text);
  }

  [Fact]
  public void PageWithoutTheBindingShowsTheSignInFormWithTheCloudFields() {
    // Reloading drops the page's host binding, so the page should fall back to its sign-in form.
    kiosk.Page("(()=>{location.reload();return true;})()");
    // The script waits until the sign-in form and a filled user field exist, then joins the user,
    // nif and local fields with "|".
    string fields = Json(kiosk.Page("document.getElementById('signin')&&document.getElementById('user').value&&['user','nif','local'].map(id=>document.getElementById(id).value).join('|')", 60));
    // Staff reconnect the kiosk from administration, as they would.
    Ui.Run(async () => { Ui.Key(kiosk.Form, Keys.Control | Keys.Shift | Keys.F12); Assert.Null(await Ui.Login("127.0.0.1", "1", "1234")); await AdministrationTests.Administer(dialog => { }); return true; });
    kiosk.Page("document.getElementById('tagline')&&document.getElementById('tagline').textContent", 60);
    Assert.Equal("kiosko@example.com|B12345678|3", fields);
  }

  [Fact]
  public void RenderPicturesAReadyReceiptAtThePaperWidth() {
    Ui.Run(async () => {
      var form = new Form(); var view = new WebView2 { Dock = DockStyle.Fill }; form.Controls.Add(view); form.Show();
      // Here the browser gets its own user data folder under the test directory, apart from the
      // kiosk window.
      await view.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, Path.Combine(Ui.Folder, "browser"), null));
      var loaded = new TaskCompletionSource<bool>();
      view.CoreWebView2.NavigationCompleted += (sender, e) => loaded.TrySetResult(e.IsSuccess);
      view.NavigateToString("<style>p{font:20px serif}</style><div id='local-receipt' data-ready='1'><p>Hamburguesa 8,50</p><p>Total 8,50</p></div>");
      Assert.True(await loaded.Task);
      // 58 mm paper gives a 40 mm content width, which is 40·96/25.4 ≈ 151.2, rounded up to 152
      // pixels at 96 dpi. The bitmap is twice that, 304 pixels wide, and taller than two 24-pixel
      // lines.
      using (Bitmap picture = await ReceiptPrinter.Render(view.CoreWebView2, form, 58)) {
        Assert.Equal(2 * (int)Math.Ceiling(40 * 96 / 25.4), picture.Width);
        Assert.True(picture.Height > 2 * 24);
      }
      await view.CoreWebView2.ExecuteScriptAsync("document.getElementById('local-receipt').dataset.ready=''");
      // When data-ready is empty, Render must fail instead of picturing a receipt that is not
      // ready.
      await Assert.ThrowsAnyAsync<Exception>(() => ReceiptPrinter.Render(view.CoreWebView2, form, 58));
      form.Dispose();
      return true;
    });
  }
}
