/*
 * Runs a full-screen, borderless kiosk window that hosts a WebView2 page restricted to one
 * configured cloud address and serves that page's requests for settings, exit, card payments and
 * receipt printing. The page talks to the form through web messages, and the form answers through
 * its own JSON messages. Before each navigation the form signs in to the cloud service and copies
 * the session cookie into WebView2. Administration and exit both need a server-checked employee
 * login. Boolean flags stop admin dialogs, cloud connection, payment and printing from running
 * again while one is already in progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The window keeps the browser and an error panel filling the same area, and shows one or the
/// other. All work runs on the UI thread, so the plain bool flags below are enough to stop
/// re-entry.
/// </summary>
internal sealed class KioskoForm : Form {
    private readonly WebView2 browser;
    private readonly Panel error;
    private readonly Label errorText;
    private readonly string folder;
    private Uri origin;
    private readonly KioskoSettings settings;
    /// <summary>
    /// True while an authentication or administration flow is open, so that a second Configure or
    /// RequestExit call returns without opening another dialog.
    /// </summary>
    private bool adminOpen;
    private bool exitApproved;
    /// <summary>
    /// Set by the most recent Authenticate call from the server's canExit answer, or forced true in
    /// test mode. It enables the exit button in the administration dialog.
    /// </summary>
    private bool adminCanExit;
    private List<PaymentMode> paymentModes = new List<PaymentMode>();
    /// <summary>
    /// One-time credential returned by admin-auth.php. ReadCloudConfiguration and RegisterDevice
    /// send it later to prove the admin login. It stays empty when the server returns none.
    /// </summary>
    private string configurationGrant = "";
    /// <summary>
    /// Value from connector-register that Navigate sends as the X-Kiosko-Binding header.
    /// ConnectCloud resets it to empty first, so a failed registration never leaves an old binding
    /// behind.
    /// </summary>
    private string browserBinding = "";
    private bool printing;
    private bool connectingCloud;
    private bool paying;
    /// <summary>
    /// Id of the navigation last allowed by NavigationStarting. Completion events carrying any
    /// other id are ignored.
    /// </summary>
    private ulong currentNavigationId;
    /// <summary>
    /// Optional replacement for the login dialog. When set, Authenticate just returns its result
    /// and skips the network.
    /// </summary>
    private readonly Func<string, Task<bool>> authentication;
    /// <summary>
    /// Looks up the text for the current settings language. Every user-visible string goes through
    /// it.
    /// </summary>
    private string T(string text) { return Localizer.Get(text, settings.Language); }
    /// <summary>
    /// Walks the whole control tree recursively, so controls nested inside panels are retranslated
    /// too after the language changes.
    /// </summary>
    private void RefreshLanguage(Control control) {
        foreach (Control child in control.Controls) { child.Text = Localizer.Change(child.Text, settings.Language); RefreshLanguage(child); }
    }
    /// <summary>
    /// Normal start-up: real login dialog and a real WebView2.
    /// </summary>
    public KioskoForm() : this(null, true) {}
    /// <summary>
    /// Test hook. A delegate replaces the login, and initializeBrowser=false skips WebView2
    /// start-up in the Shown handler.
    /// </summary>
    internal KioskoForm(Func<string, Task<bool>> testAuthentication, bool initializeBrowser) {
        browser = new WebView2(); error = new Panel(); errorText = new Label(); folder = AppDomain.CurrentDomain.BaseDirectory; settings = new KioskoSettings();
        authentication = testAuthentication;
        Font = new Font("Segoe UI", 10); Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); Text = "CydeVex";
        WindowState = FormWindowState.Maximized; FormBorderStyle = FormBorderStyle.None; KeyPreview = true;
        // Docked controls are laid out from the last added to the first, so the footer added later
        // keeps the bottom strip and the browser fills what is left.
        browser.Dock = DockStyle.Fill; Controls.Add(browser);
        error.Dock = DockStyle.Fill; error.Visible = false;
        errorText.Dock = DockStyle.Top; errorText.Height = 200; errorText.TextAlign = ContentAlignment.MiddleCenter; errorText.Font = new Font("Segoe UI",22);
        Button retry = new Button(){Text=T("Reintentar"),Dock=DockStyle.Top,Height=70}; retry.Click += delegate { Navigate(); };
        Button configureError = new Button(){Text=T("Configurar servidor"),Dock=DockStyle.Top,Height=70}; configureError.Click += delegate { Configure(); };
        // The label is added last, so it docks topmost, with the retry button under it and the
        // configure button below that.
        error.Controls.Add(configureError); error.Controls.Add(retry); error.Controls.Add(errorText); Controls.Add(error);
        Panel footer = new Panel(){Dock=DockStyle.Bottom,Height=52,BackColor=Color.White,Padding=new Padding(8,4,8,4)};
        Button admin = new Button(){Text=T("⚙ Administración"),Dock=DockStyle.Right,Width=180}; admin.Click += delegate { Configure(); }; footer.Controls.Add(admin); Controls.Add(footer);
        SysafenStyle.Button(retry, SysafenStyle.Blue); SysafenStyle.Button(configureError, SysafenStyle.Normal); SysafenStyle.Button(admin, SysafenStyle.Normal);
        error.BackColor = SysafenStyle.Light; errorText.ForeColor = SysafenStyle.Dark;
        // WebView2 is started only after the window is shown, because EnsureCoreWebView2Async
        // needs a created window handle. Any start-up failure ends on the error panel instead of
        // crashing.
        Shown += async delegate {
            if (!initializeBrowser) return;
            try {
                Directory.CreateDirectory(folder);
                // Browser profile data lives in a "browser" folder next to the executable, so
                // cookies survive restarts.
                CoreWebView2Environment environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(folder,"browser"),null);
                await browser.EnsureCoreWebView2Async(environment);
                // Turns off developer tools, context menus, browser shortcut keys and the status
                // bar, so that a customer cannot leave the page or inspect it.
                browser.CoreWebView2.Settings.AreDevToolsEnabled=false; browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false; browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled=false; browser.CoreWebView2.Settings.IsStatusBarEnabled=false;
                // Messages are handled only if they come from the allowed cloud address. The
                // prefixes are cut off by their lengths: "terminalPayment:" has 16 characters and
                // "printReceipt:" has 13, so only the JSON payload is passed on.
                browser.CoreWebView2.WebMessageReceived += (sender,e)=>{ if(!Allowed(e.Source)) return; string message=e.TryGetWebMessageAsString(); if(message=="configure") Configure(); else if(message=="exit") RequestExit(); else if(message.StartsWith("terminalPayment:")) TerminalPayment(message.Substring(16)); else if(message.StartsWith("printReceipt:")) PrintReceipt(message.Substring(13)); };
                // Keys pressed while the page has focus are seen by the page, so this injected
                // script sends Ctrl+Shift+F12 as "configure" and Ctrl+Shift+F11 as "exit" back to
                // the host.
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('keydown',function(e){if(e.ctrlKey&&e.shiftKey&&(e.key==='F12'||e.key==='F11')){e.preventDefault();window.chrome.webview.postMessage(e.key==='F12'?'configure':'exit');}});");
                browser.CoreWebView2.NewWindowRequested += (sender,e)=>e.Handled=true;
                // Blocks any navigation outside the cloud address and records the id of the
                // allowed one for IgnoreNavigationCompletion.
                browser.CoreWebView2.NavigationStarting += (sender,e)=>{ if(!Allowed(e.Uri)) e.Cancel=true; else currentNavigationId=e.NavigationId; };
                // A successful navigation makes the browser visible again (Navigate hid it). The
                // stored cloud user, NIF and local are serialized to JSON and written into page
                // fields with ids user, nif and local, when those fields exist and the value is
                // not empty.
                browser.CoreWebView2.NavigationCompleted += async (sender,e)=>{ if(IgnoreNavigationCompletion(e.NavigationId,e.IsSuccess,e.WebErrorStatus)) return; if(!e.IsSuccess) {ShowError(T("No se puede conectar al servidor.\nComprueba la red y la dirección configurada."));return;} if(!Allowed(browser.Source.AbsoluteUri)) return; error.Visible=false; browser.Visible=true; string values=new JavaScriptSerializer().Serialize(new {user=settings.CloudUser,nif=settings.CloudNif,local=settings.CloudLocal}); await browser.CoreWebView2.ExecuteScriptAsync("(()=>{const data="+values+";for(const key of ['user','nif','local']){const field=document.getElementById(key);if(field&&data[key])field.value=data[key];}})()"); };
                // Every permission request (camera, location and the like), every download and
                // every new window is refused, so the kiosk stays on one page.
                browser.CoreWebView2.PermissionRequested += (sender,e)=>e.State=CoreWebView2PermissionState.Deny;
                browser.CoreWebView2.DownloadStarting += (sender,e)=>e.Cancel=true; browser.CoreWebView2.ProcessFailed+=delegate { ShowError(T("El navegador se ha detenido. Reinicia CydeVex.")); };
                // Goes straight to the page if the saved server name is valid; otherwise it opens
                // administration to set one.
                if (SetHost(settings.Server)) Navigate(); else Configure();
            } catch(Exception error) { ShowError(T("No se pudo iniciar WebView2.\n")+error.Message); }
        };
        // Same shortcuts as the injected script, for when the form itself has keyboard focus.
        KeyDown += (sender, e) => {
            if (e.Control && e.Shift && e.KeyCode == Keys.F12) { e.SuppressKeyPress=true; Configure(); }
            if (e.Control && e.Shift && e.KeyCode == Keys.F11) { e.SuppressKeyPress=true; RequestExit(); }
        };
        // A user close such as Alt+F4 is cancelled and turned into the authenticated exit flow.
        // ShutdownApproved sets exitApproved first so that its own Close goes through.
        FormClosing += (sender, e) => { if (!exitApproved && e.CloseReason == CloseReason.UserClosing) { e.Cancel=true; RequestExit(); } };
    }
    /// <summary>
    /// Accepts a URL only if it is absolute and its scheme, host and port match the cloud URL
    /// exactly and its path starts with the cloud path. For example, with a cloud path of /a/, /a/b
    /// passes and /ab/ fails. The comparison is case-sensitive.
    /// </summary>
    private bool Allowed(string url) {
        Uri result, cloud = new Uri(settings.CloudUrl); return Uri.TryCreate(url, UriKind.Absolute, out result) && result.Scheme == cloud.Scheme && result.Host == cloud.Host && result.Port == cloud.Port && result.AbsolutePath.StartsWith(cloud.AbsolutePath, StringComparison.Ordinal);
    }
    private bool SetHost(string host) {
        // The pattern allows letters, digits, dots and hyphens, 1 to 253 characters, with a letter
        // or digit at each end. So a scheme, a port or a path is rejected here.
        if (!Regex.IsMatch(host, "^[a-zA-Z0-9](?:[a-zA-Z0-9.-]{0,251}[a-zA-Z0-9])?$")) return false;
        Uri value; if (!Uri.TryCreate("https://" + host + ":4406/kiosko/", UriKind.Absolute, out value) || value.Host != host.ToLowerInvariant()) return false;
        origin = value; return true;
    }
    /// <summary>
    /// Reconnects to the cloud, then loads the cloud page with kiosk headers. reconnect=true,
    /// passed after a saved configuration, lets ConnectCloud force a fresh login.
    /// </summary>
    private async void Navigate(bool reconnect = false) {
        if (origin == null || browser.CoreWebView2 == null) { ShowError(T("Configura el servidor e instala el runtime de Microsoft Edge WebView2.")); return; }
        // No reload while a connection or a payment is already running. The browser stays hidden
        // until NavigationCompleted succeeds.
        if(connectingCloud || paying) return; connectingCloud=true; browser.Visible=false;
        // Stopping the current page first makes its completion arrive as OperationCanceled, which
        // IgnoreNavigationCompletion discards.
        try { browser.CoreWebView2.Stop(); await ConnectCloud(reconnect); }
        catch(Exception error){ ShowError(CloudAccessError(error)); return; }
        finally { connectingCloud=false; }
        error.Visible=false;
        // Headers end in CRLF as WebView2 expects. The binding header is sent only when
        // ConnectCloud got a binding. X-Kiosko-Counter is "1" or "0" for pay-at-counter.
        string headers=(browserBinding.Length>0?"X-Kiosko-Binding: "+browserBinding+"\r\n":"")+"Cache-Control: no-cache, no-store\r\nX-Kiosko-Texts: "+settings.TextHeader()+"\r\nX-Kiosko-Print-Mode: "+settings.PrintMode+"\r\nX-Kiosko-Counter: "+(settings.PayAtCounter?"1":"0")+"\r\n";
        var request = browser.CoreWebView2.Environment.CreateWebResourceRequest(CloudNavigationUrl(),"GET",null,headers);
        browser.CoreWebView2.NavigateWithWebResourceRequest(request);
    }
    /// <summary>
    /// Skips completions that arrive while a cloud connection is running, those of older
    /// navigations, and cancellations. Only the latest real result can show an error or reveal the
    /// page.
    /// </summary>
    private bool IgnoreNavigationCompletion(ulong id,bool success,CoreWebView2WebErrorStatus status) {
        return connectingCloud || id != currentNavigationId || (!success && status == CoreWebView2WebErrorStatus.OperationCanceled);
    }
    /// <summary>
    /// A new GUID on every call makes each load a distinct URL, so cached pages are not reused. The
    /// language is passed in the query.
    /// </summary>
    private string CloudNavigationUrl(){ return settings.CloudUrl+"?lang="+settings.Language+"&reload="+Guid.NewGuid().ToString("N"); }
    /// <summary>
    /// Disposes the browser before Close, and the flag lets the FormClosing handler accept this
    /// close.
    /// </summary>
    private void ShutdownApproved() {
        exitApproved=true;
        browser.Dispose();
        Close();
    }
    /// <summary>
    /// Exit needs an employee login. The server must grant exit rights through the "exit" purpose;
    /// a true result closes the app.
    /// </summary>
    private async void RequestExit() {
        if(paying){MessageBox.Show(this,T("Comprueba el cobro pendiente antes de salir."));return;}
        if(adminOpen || paying) return; adminOpen=true;
        try { bool exit=await Authenticate("exit"); if(exit) ShutdownApproved(); }
        finally { adminOpen=false; }
    }
    /// <summary>
    /// Opens a modeless login dialog and returns a task that finishes when the dialog closes: true
    /// only after the server accepted the login. Each call first clears the exit right and the
    /// payment modes from earlier logins. requestedServer fixes the server to check; owner lets a
    /// login open above the administration dialog.
    /// </summary>
    private Task<bool> Authenticate(string purpose,string requestedServer=null,Form owner=null) {
        adminCanExit=false; paymentModes.Clear();
        if(authentication!=null){adminCanExit=true;return authentication(purpose);}
        // Continuations run asynchronously, so code awaiting this task does not run inside the
        // dialog's FormClosed handler while the dialog is being disposed.
        TaskCompletionSource<bool>completion=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);bool authorized=false;
        Form dialog=new Form(){Text=T("Acceso de usuario Sysafen"),Size=new Size(520,380),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false};
        // The server box is editable only on first set-up, when no server is known and none was
        // requested.
        TextBox server=new TextBox(){Left=25,Top=55,Width=450,ReadOnly=origin!=null||requestedServer!=null,Text=requestedServer??(origin==null?settings.Server:origin.Host)};
        TextBox employee=new TextBox(){Left=25,Top=95,Width=450}; TextBox password=new TextBox(){Left=25,Top=135,Width=450,UseSystemPasswordChar=true};
        Label status=new Label(){Left=25,Top=180,Width=450,Height=55}; Button enter=new Button(){Text=T("Acceder"),Left=25,Top=245,Width=215,Height=50};
        Button cancel=new Button(){Text=T("Volver"),Left=260,Top=245,Width=215,Height=50}; cancel.Click+=delegate {dialog.Close();};
        enter.Click+=async delegate {
            if(!Regex.IsMatch(server.Text.Trim(),"^[a-zA-Z0-9](?:[a-zA-Z0-9.-]{0,251}[a-zA-Z0-9])?$")) {status.Text=T("Servidor inválido");return;}
            enter.Enabled=false;cancel.Enabled=false;server.Enabled=false;status.Text=T("Comprobando usuario…");
            // The password is read and the box cleared before the request, so the text does not
            // stay in the dialog after a failed try.
            string address=server.Text.Trim(),user=employee.Text.Trim(),secret=password.Text;password.Clear();
            try { bool result = await Task.Run(()=> {
                    // Runs on a worker thread to keep the dialog responsive. It uses a 10 s
                    // timeout and no redirects or proxy. purpose ("exit" or "configure") is sent
                    // without escaping.
                    HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://"+address+":4406/kiosko/admin-auth.php?lang="+settings.Language);
                    request.Method="POST";request.AllowAutoRedirect=false;request.Timeout=10000;request.ReadWriteTimeout=10000;request.Proxy=null;request.ContentType="application/x-www-form-urlencoded";
                    byte[] body=Encoding.UTF8.GetBytes("employee="+Uri.EscapeDataString(user)+"&password="+Uri.EscapeDataString(secret)+"&purpose="+purpose);
                    request.ContentLength=body.Length; using(var stream=request.GetRequestStream()) stream.Write(body,0,body.Length);
                    using(var response=request.GetResponse()) using(var reader=new StreamReader(response.GetResponseStream())) {
                        var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
                        // A successful answer also fills shared state used later: the
                        // configuration grant, the exit right and the list of card payment modes.
                        configurationGrant=data.ContainsKey("configurationGrant")?Convert.ToString(data["configurationGrant"]):"";
                        adminCanExit=data.ContainsKey("canExit")&&(bool)data["canExit"];
                        if (data.ContainsKey("paymentModes")) foreach (object value in (System.Collections.IEnumerable)data["paymentModes"]) {
                            Dictionary<string,object> item=(Dictionary<string,object>)value; paymentModes.Add(new PaymentMode(){Id=Convert.ToString(item["id"]),Name=Convert.ToString(item["name"])});
                        }
                        // The login counts only if the JSON has ok set to true. A missing key
                        // means rejected.
                        return data.ContainsKey("ok")&&(bool)data["ok"];
                    }
                });
                if (!result) status.Text=T("Acceso rechazado");
                else {
                    // On first set-up the accepted server name is saved in lowercase and applied
                    // at once, so later steps have an origin.
                    if(origin==null){settings.Server=address.ToLowerInvariant();SetHost(settings.Server);}authorized=true;dialog.Close();
                }
            }
            catch(Exception) { status.Text=T("Acceso rechazado o servidor no disponible. Comprueba usuario, contraseña y permisos. Tras varios intentos, espera un minuto.");}
            finally{secret=null;if(!dialog.IsDisposed){enter.Enabled=true;cancel.Enabled=true;server.Enabled=true;}}
        };
        dialog.Icon=Icon;
        SysafenStyle.Access(dialog,T("Acceso de usuario Sysafen"),server,employee,password,status,enter,cancel,T);
        // The dialog disposes itself when it closes and completes the task with the result of the
        // last attempt.
        dialog.FormClosed+=delegate {dialog.Dispose();completion.TrySetResult(authorized);};dialog.Show(owner??this);return completion.Task;
    }
    /// <summary>
    /// Administration flow: login, fetch cloud credentials from the server, then a modal settings
    /// dialog. OK reloads the page, Abort quits, and Cancel with no server shows the error panel.
    /// It is blocked during payment or printing and while another admin dialog is open.
    /// </summary>
    private async void Configure() {
        if(paying){MessageBox.Show(this,T("Comprueba el cobro pendiente antes de cambiar la configuración."));return;}
        // This local exitApproved only records the Abort choice. The quit happens after adminOpen
        // is reset in finally, through ShutdownApproved.
        if(adminOpen || printing) return; adminOpen=true; bool exitApproved=false;
        try {
            if(!await Authenticate("configure")) return;
            // In test mode the cloud fetch is skipped. Without origin there is no server to ask.
            try { if(authentication==null) await ReadCloudConfiguration(origin.Host); }
            catch(Exception) {MessageBox.Show(this,T("No se puede obtener la configuración Cloud. Comprueba el acceso Cloud en Sysafen TPV."));return;}
            Form dialog=new Form(){Text=T("Administración de CydeVex"),Size=new Size(550,590),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false};
            using(dialog) {
            Label serverLabel=new Label{Text=T("IP o nombre del servidor (sin http ni puerto)"),Left=25,Top=20,Width=480};
            TextBox host=new TextBox{Left=25,Top=55,Width=480,Text=origin==null?"":origin.Host,Font=new Font("Segoe UI",16)};
            CheckBox counter=new CheckBox{Text=T("Permitir pedidos para pagar en caja"),Left=25,Top=105,Width=480,Checked=settings.PayAtCounter};
            CheckBox card=new CheckBox{Text=T("Permitir pago con tarjeta (Comercia Payments)"),Left=25,Top=140,Width=480,Checked=settings.PayByCard};
            ComboBox modes=new ComboBox{Left=25,Top=185,Width=480,DropDownStyle=ComboBoxStyle.DropDownList};
            // Index 0 is a placeholder with an empty Id, so "no card mode chosen" shows as
            // SelectedIndex 0.
            modes.Items.Add(new PaymentMode{Id="",Name=paymentModes.Count==0?T("No hay formas vinculadas a Comercia activo"):T("Selecciona la forma de pago con tarjeta")});
            foreach(PaymentMode mode in paymentModes) modes.Items.Add(mode); modes.SelectedIndex=0;
            // Reselects the saved card mode by Id. If it is not in the server's list, the
            // placeholder stays selected.
            for(int index=1;index<modes.Items.Count;index++) if(((PaymentMode)modes.Items[index]).Id==settings.CardPaymentMode) modes.SelectedIndex=index;
            modes.Enabled=card.Checked;
            card.CheckedChanged+=delegate { modes.Enabled=card.Checked; };
            // Server that supplied paymentModes. Card settings can be saved only for this server.
            string modesServer=origin==null?settings.Server:origin.Host;
            Label modesNote=new Label{Text=T("Estas opciones se guardan por kiosko. El servidor debe autorizar cada circuito de pago."),Left=25,Top=230,Width=480,Height=45};
            dialog.Controls.Add(modes);
            Label languageLabel=new Label{Text=T("Idioma"),Left=25,Top=285,Width=120};
            ComboBox language=new ComboBox{Left=155,Top=280,Width=350,DropDownStyle=ComboBoxStyle.DropDownList};
            language.Items.AddRange(new object[]{"Español","English"});language.SelectedIndex=settings.Language=="en"?1:0;
            dialog.Controls.Add(languageLabel);dialog.Controls.Add(language);
            Label printerLabel=new Label{Text=T("Impresora local · Papel"),Left=25,Top=320,Width=480};
            ComboBox printers=new ComboBox{Left=25,Top=350,Width=350,DropDownStyle=ComboBoxStyle.DropDownList}; printers.Items.Add(T("Selecciona la impresora del kiosko"));
            foreach(string name in PrinterSettings.InstalledPrinters) printers.Items.Add(name); printers.SelectedIndex=0;
            // Reselects the saved printer by name. A printer that is no longer installed falls
            // back to the placeholder.
            for(int index=1;index<printers.Items.Count;index++) if((string)printers.Items[index]==settings.Printer) printers.SelectedIndex=index;
            ComboBox paper=new ComboBox{Left=390,Top=350,Width=115,DropDownStyle=ComboBoxStyle.DropDownList};
            paper.Items.AddRange(new object[]{"80 mm","58 mm"}); paper.SelectedIndex=settings.PaperWidth==58?1:0;
            dialog.Controls.AddRange(new Control[]{printerLabel,printers,paper});
            Button exit=new Button{Text=T("Salir del programa"),Left=25,Top=470,Width=230,Height=45,DialogResult=DialogResult.Abort,Enabled=adminCanExit};
            Button cancel=new Button{Text=T("Volver"),Left=275,Top=470,Width=230,Height=45,DialogResult=DialogResult.Cancel};
            dialog.Controls.Add(counter);dialog.Controls.Add(card);dialog.Controls.Add(modesNote);dialog.Controls.Add(exit);dialog.Controls.Add(cancel);
            Button save=new Button{Text=T("Guardar y conectar"),Left=25,Top=400,Width=480,Height=55};
            // Print mode is stored as "always", "ask" or "never". Any other stored value shows as
            // "ask" (index 1).
            ComboBox printMode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};printMode.Items.AddRange(new object[]{T("Imprimir siempre"),T("Preguntar al cliente"),T("No imprimir")});printMode.SelectedIndex=settings.PrintMode=="always"?0:(settings.PrintMode=="never"?2:1);
            // Cloud user, NIF and local are read-only here, because they come from the server
            // through ReadCloudConfiguration.
            TextBox[] cloudFields={new TextBox{Text=settings.CloudUser,MaxLength=254,ReadOnly=true},new TextBox{Text=settings.CloudNif,MaxLength=15,ReadOnly=true},new TextBox{Text=settings.CloudLocal,MaxLength=3,ReadOnly=true}};
            TextBox[] customTexts=new TextBox[settings.CustomTexts.Length];for(int index=0;index<customTexts.Length;index++)customTexts[index]=new TextBox{Text=settings.CustomTexts[index],MaxLength=120};
            bool saving=false;
            // Keeps the dialog open while a save is running, so the awaited steps never act on a
            // closed dialog.
            dialog.FormClosing+=delegate(object sender, FormClosingEventArgs e){if(saving)e.Cancel=true;};
            save.Click += async delegate {
                int localId;
                // The local must be an integer from 0 to 127. For example, "200" or "abc" stops
                // the save.
                if(!int.TryParse(cloudFields[2].Text,out localId) || localId<0 || localId>127){MessageBox.Show(dialog,T("Local inválido"));return;}
                // Card payment modes were loaded from modesServer. Changing server with card on
                // would store a mode id from the other server, so this case is refused.
                if(card.Checked && !host.Text.Trim().Equals(modesServer,StringComparison.OrdinalIgnoreCase)){MessageBox.Show(dialog,T("Guarda el nuevo servidor con tarjeta desactivada y vuelve a entrar para consultar sus formas de pago."));return;}
                if(card.Checked && modes.SelectedIndex<=0){MessageBox.Show(dialog,T("Selecciona una forma de pago vinculada a Comercia."));return;}
                Uri old=origin;
                // SetHost changes origin right away. old is kept so every failure path below can
                // restore it.
                if(!SetHost(host.Text.Trim())){MessageBox.Show(dialog,T("Introduce una IP o nombre de servidor válido."));return;}
                // Reauthenticate when the address changes.
                saving=true;save.Enabled=false;cancel.Enabled=false;exit.Enabled=false;host.Enabled=false;counter.Enabled=false;card.Enabled=false;modes.Enabled=false;language.Enabled=false;
                try {
                // A different server needs its own login, shown over this dialog, so that
                // configurationGrant comes from the server being saved.
                if(!host.Text.Trim().Equals(modesServer,StringComparison.OrdinalIgnoreCase)){if(!await Authenticate("configure",host.Text.Trim(),dialog)){origin=old;return;}}
                // Fetches the cloud credentials again from the target server and replaces the
                // shown fields and the local id with its values.
                await ReadCloudConfiguration(host.Text.Trim()); cloudFields[0].Text=settings.CloudUser; cloudFields[1].Text=settings.CloudNif; cloudFields[2].Text=settings.CloudLocal; localId=int.Parse(settings.CloudLocal);
                // Registers this kiosk's counter and card choices. This also stores the connector
                // key as a side effect, and the device token is saved just below.
                string registeredDeviceToken=await RegisterDevice(host.Text.Trim(),counter.Checked,card.Checked,card.Checked?((PaymentMode)modes.SelectedItem).Id:"");
                Directory.CreateDirectory(folder); settings.DeviceToken=registeredDeviceToken;
                // Every value is written before Save, so the stored file never mixes old and new
                // settings from this dialog.
                settings.Server=origin.Host; settings.PayAtCounter=counter.Checked; settings.PayByCard=card.Checked; settings.CardPaymentMode=card.Checked?((PaymentMode)modes.SelectedItem).Id:""; settings.Language=language.SelectedIndex==1?"en":"es"; settings.Printer=printers.SelectedIndex>0?(string)printers.SelectedItem:"";settings.PaperWidth=paper.SelectedIndex==1?58:80;settings.PrintMode=printMode.SelectedIndex==0?"always":(printMode.SelectedIndex==2?"never":"ask");
                for(int index=0;index<customTexts.Length;index++) settings.CustomTexts[index]=customTexts[index].Text.Trim();
                // Setting DialogResult closes the modal dialog with OK, and the caller then
                // reloads with reconnect.
                settings.CloudUser=cloudFields[0].Text.Trim(); settings.CloudNif=cloudFields[1].Text.Trim(); settings.CloudLocal=localId.ToString(); settings.Save(); RefreshLanguage(this); saving=false; dialog.DialogResult=DialogResult.OK; }
                catch(Exception) { origin=old;

                    // Any failed step puts the previous origin back. Settings written before the
                    // failure stay in memory but are not saved.
                    MessageBox.Show(dialog,T("No se puede guardar la configuración"));
                } finally { saving=false; if(!dialog.IsDisposed){save.Enabled=true;cancel.Enabled=true;exit.Enabled=adminCanExit;host.Enabled=true;counter.Enabled=true;card.Enabled=true;modes.Enabled=card.Checked;language.Enabled=true;} }
            };
            dialog.Controls.Add(serverLabel);dialog.Controls.Add(host);dialog.Controls.Add(save);dialog.AcceptButton=save;
            SysafenStyle.Configuration(dialog,host,counter,card,modes,language,printers,paper,modesNote,save,exit,cancel,T,customTexts,printMode,cloudFields);dialog.Icon=Icon;var configureResult=dialog.ShowDialog(this);
            // Abort comes from the exit button, which is enabled only when the login granted exit.
            if(configureResult==DialogResult.OK) Navigate(true); else if(configureResult==DialogResult.Abort) exitApproved=true; else if(origin==null) ShowError(T("Configura el servidor para comenzar."));
            }
        } finally { adminOpen=false; }
        if(exitApproved) ShutdownApproved();
    }
    /// <summary>
    /// Sends the kiosk options to admin-config.php using the configuration grant. It stores the
    /// returned connector key encrypted with DPAPI for the current Windows user and returns the
    /// device token. Grant, id and language are read on the UI thread before the worker starts.
    /// </summary>
    private Task<string> RegisterDevice(string server,bool counter,bool card,string mode) {
        string grant=configurationGrant,id=settings.Id,language=settings.Language;
        return Task.Run(delegate {
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://"+server+":4406/kiosko/admin-config.php?lang="+language);
            request.Method="POST";request.AllowAutoRedirect=false;request.Proxy=null;request.Timeout=10000;request.ReadWriteTimeout=10000;request.ContentType="application/x-www-form-urlencoded";
            byte[] body=Encoding.UTF8.GetBytes("grant="+Uri.EscapeDataString(grant)+"&id="+id+"&counter="+(counter?"1":"0")+"&card="+(card?"1":"0")+"&mode="+Uri.EscapeDataString(mode));
            request.ContentLength=body.Length;using(Stream stream=request.GetRequestStream())stream.Write(body,0,body.Length);
            using(WebResponse response=request.GetResponse())using(StreamReader reader=new StreamReader(response.GetResponseStream())){
                var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
                // Both deviceToken and connectorKey are required. If either is missing, the
                // exception makes the caller cancel the save.
                if(!data.ContainsKey("deviceToken") || !data.ContainsKey("connectorKey")) throw new InvalidOperationException();
                settings.ConnectorKey=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Convert.ToString(data["connectorKey"])),null,DataProtectionScope.CurrentUser));
                return Convert.ToString(data["deviceToken"]);
            }
        });
    }
    /// <summary>
    /// Turns a cloud connection failure into a message. An HTTP error shows its status code, a
    /// network error shows the WebException status, and a CryptographicException (stored data that
    /// could not be decrypted) asks for a fresh configuration.
    /// </summary>
    private string CloudAccessError(Exception error) {
        WebException web=error as WebException;
        if(web!=null){HttpWebResponse response=web.Response as HttpWebResponse;if(response!=null)return T("No se puede acceder a Cloud.")+"\nHTTP "+(int)response.StatusCode+" · "+T("Comprueba la configuración Cloud en Sysafen TPV y vuelve a guardarla en Administración.");return T("No se puede conectar con Cloud. Comprueba Internet.")+"\n"+web.Status;}
        if(error is CryptographicException)return T("La contraseña guardada pertenece a otro usuario de Windows. Obtén de nuevo la configuración en Administración.");
        return T("No se puede acceder a Cloud. Entra en Administración para obtener la configuración de Sysafen TPV.");
    }
    /// <summary>
    /// Shared JSON call. With no body it is a GET; otherwise it POSTs the body with the given
    /// content type. It uses no proxy, no redirects, no caching and no keep-alive, and the given
    /// cookie container collects any session cookies. timeout is in milliseconds for both
    /// connecting and reading.
    /// </summary>
    private static Dictionary<string,object> JsonRequest(string url,CookieContainer cookies,string body,string contentType="application/json",int timeout=15000) {
        // This setting is process-wide, so every later request in the app also uses TLS 1.2.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url);request.Proxy=null;request.AllowAutoRedirect=false;request.Timeout=timeout;request.ReadWriteTimeout=timeout;request.CookieContainer=cookies;request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);request.KeepAlive=false;
        if(body!=null){request.Method="POST";request.ContentType=contentType;byte[] raw=Encoding.UTF8.GetBytes(body);request.ContentLength=raw.Length;using(Stream stream=request.GetRequestStream())stream.Write(raw,0,raw.Length);}
        using(WebResponse response=request.GetResponse())using(StreamReader reader=new StreamReader(response.GetResponseStream())) return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
    }
    /// <summary>
    /// Gets the cloud credentials from the kiosk server with the configuration grant. An empty
    /// password aborts with no change. Otherwise it is stored DPAPI-encrypted, and user, NIF and
    /// local are stored as plain text.
    /// </summary>
    private async Task ReadCloudConfiguration(string server) {
        string grant=configurationGrant;
        Dictionary<string,object> data=await Task.Run(delegate { return JsonRequest("https://"+server+":4406/kiosko/admin-cloud.php",new CookieContainer(),"grant="+Uri.EscapeDataString(grant),"application/x-www-form-urlencoded",15000); });
        string password=Convert.ToString(data["password"]);if(password.Length==0)throw new InvalidOperationException();settings.CloudPassword=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password),null,DataProtectionScope.CurrentUser));
        settings.CloudUser=Convert.ToString(data["user"]);settings.CloudNif=Convert.ToString(data["nif"]);settings.CloudLocal=Convert.ToString(data["local"]);
    }
    /// <summary>
    /// Makes sure WebView2 holds a valid cloud session before navigation. It reuses the browser's
    /// session cookie, checks the session, logs in again if needed, registers the card connector
    /// when a key exists, and then copies the resulting cookie back into WebView2.
    /// </summary>
    private async Task ConnectCloud(bool reconnect=false) {
        CoreWebView2CookieManager manager=browser.CoreWebView2.CookieManager;browserBinding="";
        CookieContainer cookies=new CookieContainer();
        foreach(CoreWebView2Cookie cookie in await manager.GetCookiesAsync(settings.CloudUrl)) {
            // Only the cydevex_cloud cookie with path /cloud/kiosko/ whose domain, without a
            // leading dot, matches the cloud host is carried over into the request cookie
            // container.
            if(cookie.Name=="cydevex_cloud" && cookie.Path=="/cloud/kiosko/" && cookie.Domain.TrimStart('.')==new Uri(settings.CloudUrl).Host)cookies.Add(new Uri(settings.CloudUrl),new Cookie(cookie.Name,cookie.Value,cookie.Path){Secure=cookie.IsSecure,HttpOnly=cookie.IsHttpOnly});
        }
        Dictionary<string,object> session=await Task.Run(delegate { return JsonRequest(settings.CloudUrl+"api.php?action=session",cookies,null); });
        bool authenticated=session.ContainsKey("authenticated")&&(bool)session["authenticated"];
        // An existing session is kept only if it belongs to the configured NIF and local. It is
        // checked only when a stored password exists to log in again with.
        if(authenticated && !string.IsNullOrEmpty(settings.CloudPassword)) {
            if(!session.ContainsKey("identity")||session["identity"]==null) throw new InvalidOperationException();
            Dictionary<string,object> identity=(Dictionary<string,object>)session["identity"];
            bool sameTerminal=string.Equals(Convert.ToString(identity["nif"]),settings.CloudNif,StringComparison.OrdinalIgnoreCase)&&Convert.ToString(identity["id_local"])==settings.CloudLocal;
            authenticated=sameTerminal;
        }
        // During a reconnect, if the server allows it, a new login is forced even over a valid
        // session.
        if(reconnect&&session.ContainsKey("canReconnect")&&(bool)session["canReconnect"])authenticated=false;
        if(!authenticated) {
            string password;
            if(string.IsNullOrEmpty(settings.CloudPassword))throw new InvalidOperationException();
            password=Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(settings.CloudPassword),null,DataProtectionScope.CurrentUser));
            // Login uses the CSRF token from the session answer. The password is decrypted only
            // for this request, and the local is sent as a number.
            string body=new JavaScriptSerializer().Serialize(new{csrf=Convert.ToString(session["csrf"]),user=settings.CloudUser,password=password,nif=settings.CloudNif,local=int.Parse(settings.CloudLocal)});
            session=await Task.Run(delegate { return JsonRequest(settings.CloudUrl+"api.php?action=login",cookies,body); }); password=null;body=null;
        }
        // Card payments need a connector key. Without one the connection fails and the page is not
        // loaded.
        if(settings.PayByCard && string.IsNullOrEmpty(settings.ConnectorKey)) throw new InvalidOperationException();
        if(!string.IsNullOrEmpty(settings.ConnectorKey)) {
            string password=Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(settings.CloudPassword),null,DataProtectionScope.CurrentUser));
            string connector=Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(settings.ConnectorKey),null,DataProtectionScope.CurrentUser));
            string registration=new JavaScriptSerializer().Serialize(new{csrf=Convert.ToString(session["csrf"]),user=settings.CloudUser,password=password,id=settings.Id,connector=connector,mode=settings.CardPaymentMode,card=settings.PayByCard});
            Dictionary<string,object> result=await Task.Run(delegate { return JsonRequest(settings.CloudUrl+"api.php?action=connector-register",cookies,registration); });
            if(!result.ContainsKey("browserBinding")) throw new InvalidOperationException();
            // The binding from this registration is sent as a header by Navigate. If it is
            // missing, the connection fails.
            browserBinding=Convert.ToString(result["browserBinding"]);password=null;connector=null;registration=null;
        }
        // WebView2 needs its own copy of the cookie. Replace only this kiosko cookie.
        foreach(CoreWebView2Cookie current in await manager.GetCookiesAsync(settings.CloudUrl)) if(current.Name=="cydevex_cloud")manager.DeleteCookie(current);
        // The copied cookie is always marked Secure and HttpOnly in WebView2, whatever flags it
        // had in the container.
        foreach(Cookie current in cookies.GetCookies(new Uri(settings.CloudUrl))) if(current.Name=="cydevex_cloud"){CoreWebView2Cookie webCookie=manager.CreateCookie(current.Name,current.Value,current.Domain,current.Path);webCookie.IsSecure=true;webCookie.IsHttpOnly=true;manager.AddOrUpdateCookie(webCookie);} 
        // Verify before navigation.
        Cookie expected=cookies.GetCookies(new Uri(settings.CloudUrl))["cydevex_cloud"];bool synchronized=false;
        // Success only when WebView2 now returns a cookie with the same name, path and value as
        // the container's. Otherwise the connection fails rather than loading a page without a
        // session.
        foreach(CoreWebView2Cookie current in await manager.GetCookiesAsync(settings.CloudUrl))
            if(expected!=null&&current.Name==expected.Name&&current.Path==expected.Path&&current.Value==expected.Value) synchronized=true;
        if(!synchronized) throw new InvalidOperationException("Cloud session synchronization failed");
    }
    /// <summary>
    /// Handles a card payment request from the page. It checks the request, asks the kiosk server's
    /// cloud-payment endpoint, and posts back an attestation or an error. Only one payment runs at
    /// a time, and the reply always carries the request id, which is empty if parsing failed.
    /// </summary>
    private async void TerminalPayment(string json) {
        var serializer=new JavaScriptSerializer();string id="",error="";object attestation=null;
        bool locked=false;
        try {
            var message=serializer.Deserialize<Dictionary<string,object>>(json);id=Convert.ToString(message["requestId"]);
            // The request id must be 1 to 80 letters, digits or hyphens, the device must be this
            // kiosk, card payment must be enabled and a server must be set.
            if(!Regex.IsMatch(id,"^[a-zA-Z0-9-]{1,80}$")||Convert.ToString(message["device"])!=settings.Id||!settings.PayByCard||origin==null) throw new InvalidOperationException();
            if(paying) throw new InvalidOperationException(T("Hay un cobro pendiente. Comprueba el mismo pedido."));
            // locked records that this call set paying, so a rejected second call does not clear
            // the first one's flag in finally.
            paying=true;locked=true;
            string body=serializer.Serialize(new{device=settings.Id,ticket=message["ticket"]});
            string endpoint=new Uri(origin,"cloud-payment.php").AbsoluteUri;
            // Allows 550000 ms, about nine minutes, for the terminal to finish.
            Dictionary<string,object> result=await Task.Run(delegate { return JsonRequest(endpoint,new CookieContainer(),body,"application/json",550000); });
            if(!result.ContainsKey("attestation"))throw new InvalidOperationException();attestation=result["attestation"];
        } catch(Exception) { error=T("No se pudo comprobar el cobro. Comprueba el mismo pedido antes de repetirlo."); }
        finally { if(locked)paying=false; }
        // Replies only if the page is still on the allowed address.
        if(browser.CoreWebView2!=null&&Allowed(browser.Source.AbsoluteUri))browser.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new {type="terminalPayment",requestId=id,attestation=attestation,error=error}));
    }
    private void ShowError(string text) { errorText.Text=text; error.Visible=true; error.BringToFront(); }
    /// <summary>
    /// Prints a receipt rendered from the page on the local printer and reports the result to the
    /// page. A marker file per document key stops duplicate copies. A second request while printing
    /// is dropped without any reply.
    /// </summary>
    private async void PrintReceipt(string json) {
        var serializer=new JavaScriptSerializer();string id="",sale="",kind="",key="",error="";bool ok=false;
        if(printing)return;printing=true;
        try {
            var message=serializer.Deserialize<Dictionary<string,object>>(json);id=Convert.ToString(message["requestId"]);sale=Convert.ToString(message["sale"]);kind=Convert.ToString(message["kind"]);key=Convert.ToString(message["documentKey"]);
            // Checks the request id, a lowercase GUID-shaped sale id, a 64-character lowercase hex
            // document key, and a kind of "counter" or "card" before anything touches the disk.
            if(!Regex.IsMatch(id,"^[a-zA-Z0-9-]{1,80}$")||!Regex.IsMatch(sale,"^[a-f0-9]{8}-(?:[a-f0-9]{4}-){3}[a-f0-9]{12}$")||!Regex.IsMatch(key,"^[a-f0-9]{64}$")||(kind!="counter"&&kind!="card"))throw new InvalidOperationException();
            if(string.IsNullOrEmpty(settings.Printer))throw new InvalidOperationException(T("Configura la impresora local en Administración."));
            PrinterSettings printerSettings=new PrinterSettings{PrinterName=settings.Printer};if(!printerSettings.IsValid)throw new InvalidOperationException(T("La impresora local no está disponible."));
            // One marker per saved receipt prevents printing the same copy twice.
            string directory=Path.Combine(folder,"receipts");Directory.CreateDirectory(directory);string marker=Path.Combine(directory,"cloud-"+key+".txt");
            // Marker states: missing means print, "printed" reports success with no new print, and
            // "started" means an earlier attempt was interrupted.
            string state=File.Exists(marker)?File.ReadAllText(marker):"";if(state=="printed"){ok=true;return;}
            bool retry=message.ContainsKey("retry")&&(bool)message["retry"];
            // Do not silently print a second copy after an interrupted attempt; only an explicit retry may reprint.
            if(state=="started" && !retry)throw new InvalidOperationException(T("La impresión anterior debe comprobarse antes de reimprimir."));
            using(Bitmap bitmap=await ReceiptPrinter.Render(browser.CoreWebView2,this,settings.PaperWidth))
            {
                // "started" is written after rendering and just before printing, so a failure
                // while sending leaves the marker that blocks a silent reprint.
                File.WriteAllText(marker,"started");
                ReceiptPrinter.Print(bitmap,settings.Printer,settings.PaperWidth,"CydeVex "+sale);
            }
            File.WriteAllText(marker,"printed");ok=true;
        }
        catch(Exception ex) { error=ex is InvalidOperationException?ex.Message:T("No se pudo enviar el documento a la impresora local."); }
        finally { printing=false; if(!IsDisposed && browser.CoreWebView2!=null) browser.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new {type="receiptPrinted",requestId=id,ok=ok,error=error})); }
    }
    /// <summary>
    /// Payment mode from the server. ToString returns Name, so the combo box shows the name while
    /// Id is saved.
    /// </summary>
    private sealed class PaymentMode { public string Id,Name; public override string ToString(){return Name;} }
}
