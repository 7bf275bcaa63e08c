// Stand-in for the Microsoft.Web.WebView2 package (Core namespace) on systems other than Windows.
// Each CoreWebView2 is one page of a headless Debian Chromium, driven over the DevTools protocol.
// Only the members that the kiosk's code uses are here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved, Timeout, ConnectionReset, OperationCanceled }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }

  /// <summary>One connection to Chromium's DevTools endpoint; pages share it through their session ids.</summary>
  sealed class DevToolsConnection {
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
    readonly ClientWebSocket socket = new ClientWebSocket();
    readonly SemaphoreSlim sending = new SemaphoreSlim(1);
    readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
    internal readonly ConcurrentDictionary<string, Action<string, Dictionary<string, object>>> Sessions = new ConcurrentDictionary<string, Action<string, Dictionary<string, object>>>();
    int lastId;
    internal bool Closed;
    internal async Task Connect(Uri address) { await socket.ConnectAsync(address, CancellationToken.None).ConfigureAwait(false); new Thread(Receive) { IsBackground = true }.Start(); }
    internal async Task<Dictionary<string, object>> Send(string method, object parameters, string session = null) {
      int id = Interlocked.Increment(ref lastId);
      var completion = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
      pending[id] = completion;
      var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new object() } };
      if (session != null) message["sessionId"] = session;
      byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(message));
      await sending.WaitAsync().ConfigureAwait(false);
      try {
        if (Closed) throw new InvalidOperationException("The browser has closed");
        await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
      } catch { pending.TryRemove(id, out completion); throw; } finally { sending.Release(); }
      return await completion.Task.ConfigureAwait(false);
    }
    /// <summary>Sends without waiting; commands still reach the browser in the order they were posted.</summary>
    internal void Post(string method, object parameters, string session) { Send(method, parameters, session).ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted); }
    void Receive() {
      byte[] buffer = new byte[1 << 20];
      try {
        while (true) {
          var stream = new MemoryStream(); WebSocketReceiveResult result;
          do {
            result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
            if (result.MessageType == WebSocketMessageType.Close) throw new WebSocketException("closed");
            stream.Write(buffer, 0, result.Count);
          } while (!result.EndOfMessage);
          var message = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(stream.ToArray()));
          TaskCompletionSource<Dictionary<string, object>> completion;
          if (message.ContainsKey("id")) {
            if (!pending.TryRemove(Convert.ToInt32(message["id"]), out completion)) continue;
            if (message.ContainsKey("error")) completion.TrySetException(new InvalidOperationException(Convert.ToString(((Dictionary<string, object>)message["error"])["message"])));
            else completion.TrySetResult(message.ContainsKey("result") ? (Dictionary<string, object>)message["result"] : new Dictionary<string, object>());
          } else if (message.ContainsKey("sessionId")) {
            Action<string, Dictionary<string, object>> handler;
            if (Sessions.TryGetValue((string)message["sessionId"], out handler)) handler((string)message["method"], message.ContainsKey("params") ? (Dictionary<string, object>)message["params"] : new Dictionary<string, object>());
          }
        }
      } catch (Exception) {
        Closed = true;
        foreach (var item in pending.ToArray()) item.Value.TrySetException(new InvalidOperationException("The browser has closed"));
        foreach (var handler in Sessions.Values.ToArray()) handler("Inspector.targetCrashed", new Dictionary<string, object>());
      }
    }
  }

  public sealed class CoreWebView2Environment {
    static readonly Dictionary<string, Task<CoreWebView2Environment>> started = new Dictionary<string, Task<CoreWebView2Environment>>();
    internal DevToolsConnection Connection;
    /// <summary>Starts headless Chromium for the user data folder, or reuses the one already running for it.</summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null) {
      string folder = Path.GetFullPath(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "browser"));
      lock (started) {
        Task<CoreWebView2Environment> task;
        if (!started.TryGetValue(folder, out task) || task.IsFaulted || task.IsCompleted && task.Result.Connection.Closed) started[folder] = task = Task.Run(() => Start(folder));
        return task;
      }
    }
    static async Task<CoreWebView2Environment> Start(string folder) {
      Directory.CreateDirectory(folder);
      string portFile = Path.Combine(folder, "DevToolsActivePort"); File.Delete(portFile);
      string flags = "--headless --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --hide-scrollbars --remote-debugging-port=0";
      if (Environment.UserName == "root") flags += " --no-sandbox";
      // The shell ends Chromium as soon as this program ends, however it ends.
      var start = new ProcessStartInfo("sh", "-c \"chromium $KIOSKO_FLAGS --user-data-dir=\\\"$KIOSKO_BROWSER\\\" about:blank & c=$!; while kill -0 $KIOSKO_PARENT && kill -0 $c; do sleep 1; done 2>/dev/null; kill $c\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
      start.EnvironmentVariables["KIOSKO_FLAGS"] = flags; start.EnvironmentVariables["KIOSKO_BROWSER"] = folder; start.EnvironmentVariables["KIOSKO_PARENT"] = Process.GetCurrentProcess().Id.ToString();
      var browser = new Process { StartInfo = start };
      browser.ErrorDataReceived += delegate { }; browser.OutputDataReceived += delegate { };
      browser.Start(); browser.BeginErrorReadLine(); browser.BeginOutputReadLine();
      string[] lines = new string[0];
      for (int wait = 0; lines.Length < 2; wait++) {
        if (browser.HasExited || wait > 300) throw new InvalidOperationException("Chromium did not start");
        await Task.Delay(100).ConfigureAwait(false);
        try { if (File.Exists(portFile)) lines = File.ReadAllLines(portFile); } catch (IOException) { }
      }
      var environment = new CoreWebView2Environment { Connection = new DevToolsConnection() };
      await environment.Connection.Connect(new Uri("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim())).ConfigureAwait(false);
      return environment;
    }
    public CoreWebView2WebResourceRequest CreateWebResourceRequest(string uri, string method, Stream postData, string headers) { return new CoreWebView2WebResourceRequest { Uri = uri, Method = method, Headers = headers }; }
    internal async Task<CoreWebView2> CreatePage(int width, int height) {
      var ui = SynchronizationContext.Current;
      var target = await Connection.Send("Target.createTarget", new { url = "about:blank", newWindow = true }).ConfigureAwait(false);
      string targetId = (string)target["targetId"];
      string session = (string)(await Connection.Send("Target.attachToTarget", new { targetId, flatten = true }).ConfigureAwait(false))["sessionId"];
      var page = new CoreWebView2(this, targetId, session, ui);
      Connection.Sessions[session] = page.OnEvent;
      foreach (string domain in new[] { "Page", "Runtime", "Network", "Inspector" }) await page.Send(domain + ".enable", null).ConfigureAwait(false);
      await page.Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", resourceType = "Document", requestStage = "Request" } } }).ConfigureAwait(false);
      await page.Send("Runtime.addBinding", new { name = CoreWebView2.Binding }).ConfigureAwait(false);
      await page.Send("Page.addScriptToEvaluateOnNewDocument", new { source = CoreWebView2.Bridge }).ConfigureAwait(false);
      page.Resize(width, height); page.Post("Page.bringToFront", null);
      return page;
    }
  }

  public sealed class CoreWebView2 {
    internal const string Binding = "__kioskoPostMessage";
    // window.chrome.webview for every document: postMessage goes to the binding, PostWebMessageAsJson comes back through receive.
    internal const string Bridge = "(()=>{const b=window." + Binding + ",l=[];window.chrome=window.chrome||{};window.chrome.webview={postMessage:m=>b(String(m)),addEventListener:(t,f)=>{if(t==='message')l.push(f)},removeEventListener:(t,f)=>{const i=l.indexOf(f);if(i>=0)l.splice(i,1)},receive:d=>{for(const f of l.slice())f({data:d,source:window.chrome.webview})}};})()";
    readonly string target, session;
    readonly SynchronizationContext ui;
    ulong lastNavigation, openNavigation;
    string openRequest, pendingHeaders;
    bool committed;
    internal string Source = "about:blank";
    public CoreWebView2Environment Environment { get; private set; }
    public CoreWebView2Settings Settings { get; private set; }
    public CoreWebView2CookieManager CookieManager { get; private set; }
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting { add { } remove { } }
    internal CoreWebView2(CoreWebView2Environment environment, string target, string session, SynchronizationContext ui) {
      Environment = environment; this.target = target; this.session = session; this.ui = ui;
      Settings = new CoreWebView2Settings(); CookieManager = new CoreWebView2CookieManager(this);
    }
    internal Task<Dictionary<string, object>> Send(string method, object parameters) { return Environment.Connection.Send(method, parameters, session); }
    internal void Post(string method, object parameters) { Environment.Connection.Post(method, parameters, session); }
    void OnUi(Action action) { if (ui != null) ui.Post(delegate { action(); }, null); else action(); }
    internal void Resize(int width, int height) { Post("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, width), height = Math.Max(1, height), deviceScaleFactor = 1, mobile = false }); }
    internal void Close() { Action<string, Dictionary<string, object>> handler; Environment.Connection.Sessions.TryRemove(session, out handler); Environment.Connection.Post("Target.closeTarget", new { targetId = target }, null); }

    public async Task<string> ExecuteScriptAsync(string script) {
      var result = await Send("Runtime.evaluate", new { expression = script, awaitPromise = true, returnByValue = true });
      var value = (Dictionary<string, object>)result["result"];
      return result.ContainsKey("exceptionDetails") || !value.ContainsKey("value") ? "null" : DevToolsConnection.Json.Serialize(value["value"]);
    }
    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) { return Convert.ToString((await Send("Page.addScriptToEvaluateOnNewDocument", new { source = script }))["identifier"]); }
    public async Task<string> CallDevToolsProtocolMethodAsync(string method, string parameters) { return DevToolsConnection.Json.Serialize(await Send(method, DevToolsConnection.Json.DeserializeObject(parameters))); }
    public void PostWebMessageAsJson(string json) { Post("Runtime.evaluate", new { expression = "window.chrome&&window.chrome.webview&&window.chrome.webview.receive(" + json + ")" }); }
    /// <summary>The request's headers go with the next top-level request, the one this navigation makes.</summary>
    public void NavigateWithWebResourceRequest(CoreWebView2WebResourceRequest request) { pendingHeaders = request.Headers ?? ""; Post("Page.navigate", new { url = request.Uri }); }
    public async void NavigateToString(string html) {
      ulong id = ++lastNavigation; Cancel();
      var starting = new CoreWebView2NavigationStartingEventArgs("about:blank", id); if (NavigationStarting != null) NavigationStarting(this, starting);
      if (starting.Cancel) { Complete(id, false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
      bool success = true;
      try { await Send("Page.setDocumentContent", new { frameId = target, html }); } catch (InvalidOperationException) { success = false; }
      Complete(id, success, CoreWebView2WebErrorStatus.Unknown);
    }
    public void Stop() { Post("Page.stopLoading", null); }
    void Cancel() { if (openNavigation != 0) Complete(openNavigation, false, CoreWebView2WebErrorStatus.OperationCanceled); }
    void Complete(ulong id, bool success, CoreWebView2WebErrorStatus status) {
      if (id == openNavigation) { openNavigation = 0; openRequest = null; }
      if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(id, success, status));
    }
    static CoreWebView2WebErrorStatus Status(string error, bool canceled) {
      if (canceled || error == "net::ERR_ABORTED") return CoreWebView2WebErrorStatus.OperationCanceled;
      switch (error) {
        case "net::ERR_CONNECTION_REFUSED": return CoreWebView2WebErrorStatus.CannotConnect;
        case "net::ERR_NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
        case "net::ERR_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
        case "net::ERR_CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
        default: return CoreWebView2WebErrorStatus.Unknown;
      }
    }
    /// <summary>Raised on the connection's thread; everything the kiosk sees is handed to the UI thread.</summary>
    internal void OnEvent(string method, Dictionary<string, object> data) {
      switch (method) {
        case "Fetch.requestPaused": OnUi(() => Paused(data)); break;
        case "Network.loadingFailed": OnUi(delegate { if (openRequest != null && (string)data["requestId"] == openRequest) Complete(openNavigation, false, Status(Convert.ToString(data["errorText"]), data.ContainsKey("canceled") && (bool)data["canceled"])); }); break;
        case "Page.frameNavigated":
          var navigated = (Dictionary<string, object>)data["frame"];
          if (!navigated.ContainsKey("parentId")) OnUi(delegate { Source = (string)navigated["url"]; if ((string)navigated["loaderId"] == openRequest) committed = true; });
          break;
        case "Page.navigatedWithinDocument": if ((string)data["frameId"] == target) OnUi(delegate { Source = (string)data["url"]; }); break;
        case "Page.loadEventFired": OnUi(delegate { if (openNavigation != 0 && committed) Complete(openNavigation, true, CoreWebView2WebErrorStatus.Unknown); }); break;
        case "Runtime.bindingCalled":
          if ((string)data["name"] == Binding) OnUi(delegate { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(Source, (string)data["payload"])); });
          break;
        case "Inspector.targetCrashed": OnUi(delegate { if (ProcessFailed != null) ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs()); }); break;
      }
    }
    void Paused(Dictionary<string, object> data) {
      string request = (string)data["requestId"], network = data.ContainsKey("networkId") ? (string)data["networkId"] : request;
      var details = (Dictionary<string, object>)data["request"];
      if ((string)data["frameId"] != target) { Post("Fetch.continueRequest", new { requestId = request }); return; }
      // A redirect keeps its network request and so its navigation.
      bool redirect = network == openRequest;
      if (!redirect) Cancel();
      ulong id = redirect ? openNavigation : ++lastNavigation;
      var starting = new CoreWebView2NavigationStartingEventArgs((string)details["url"], id);
      if (NavigationStarting != null) NavigationStarting(this, starting);
      if (starting.Cancel) { pendingHeaders = null; Post("Fetch.failRequest", new { requestId = request, errorReason = "Aborted" }); Complete(id, false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
      openNavigation = id; openRequest = network; committed = false;
      var headers = ((Dictionary<string, object>)details["headers"]).ToDictionary(item => item.Key, item => Convert.ToString(item.Value), StringComparer.OrdinalIgnoreCase);
      if (pendingHeaders != null)
        foreach (string line in pendingHeaders.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) { int split = line.IndexOf(':'); if (split > 0) headers[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim(); }
      pendingHeaders = null;
      Post("Fetch.continueRequest", new { requestId = request, headers = headers.Select(item => new { name = item.Key, value = item.Value }).ToArray() });
    }
  }

  public sealed class CoreWebView2CookieManager {
    readonly CoreWebView2 page;
    internal CoreWebView2CookieManager(CoreWebView2 page) { this.page = page; }
    public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) {
      var result = await page.Send("Network.getCookies", new { urls = new[] { uri } });
      return ((System.Collections.ArrayList)result["cookies"]).Cast<Dictionary<string, object>>().Select(item => new CoreWebView2Cookie((string)item["name"], (string)item["value"], (string)item["domain"], (string)item["path"]) { IsSecure = (bool)item["secure"], IsHttpOnly = (bool)item["httpOnly"] }).ToList();
    }
    public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) { return new CoreWebView2Cookie(name, value, domain, path); }
    public void AddOrUpdateCookie(CoreWebView2Cookie cookie) { page.Post("Network.setCookie", new { name = cookie.Name, value = cookie.Value, domain = cookie.Domain, path = cookie.Path, secure = cookie.IsSecure, httpOnly = cookie.IsHttpOnly }); }
    public void DeleteCookie(CoreWebView2Cookie cookie) { page.Post("Network.deleteCookies", new { name = cookie.Name, domain = cookie.Domain, path = cookie.Path }); }
  }

  public sealed class CoreWebView2Cookie {
    internal CoreWebView2Cookie(string name, string value, string domain, string path) { Name = name; Value = value; Domain = domain; Path = path; }
    public string Name { get; private set; }
    public string Value { get; private set; }
    public string Domain { get; private set; }
    public string Path { get; private set; }
    public bool IsSecure { get; set; }
    public bool IsHttpOnly { get; set; }
  }
  public sealed class CoreWebView2Settings { public bool AreDevToolsEnabled { get; set; } public bool AreDefaultContextMenusEnabled { get; set; } public bool AreBrowserAcceleratorKeysEnabled { get; set; } public bool IsStatusBarEnabled { get; set; } }
  public sealed class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } public string Method { get; internal set; } internal string Headers; }
  public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    readonly string message;
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
    public string Source { get; private set; }
    public string TryGetWebMessageAsString() { return message; }
  }
  public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id) { Uri = uri; NavigationId = id; }
    public string Uri { get; private set; }
    public ulong NavigationId { get; private set; }
    public bool Cancel { get; set; }
  }
  public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs {
    internal CoreWebView2NavigationCompletedEventArgs(ulong id, bool success, CoreWebView2WebErrorStatus status) { NavigationId = id; IsSuccess = success; WebErrorStatus = success ? CoreWebView2WebErrorStatus.Unknown : status; }
    public ulong NavigationId { get; private set; }
    public bool IsSuccess { get; private set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
  }
  public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }
  public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
  public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
  public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
}
