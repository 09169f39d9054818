// Stand-in for the WebView2 runtime (Windows only): the members AgencyWindow calls, on Debian's headless Chromium
// over the DevTools protocol. The page is shown as a picture; clicks and typed characters are passed on to it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Json = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core {
  public enum CoreWebView2WebResourceContext { All }
  public enum CoreWebView2DownloadState { InProgress, Completed }
  public class CoreWebView2ControllerOptions { public bool IsInPrivateModeEnabled; }
  /// <summary>
  /// The stub never reads these settings, so setting them changes nothing here. In WebView2,
  /// setting them false turns off DevTools, password autosave and autofill.
  /// </summary>
  public class CoreWebView2Settings { public bool AreDevToolsEnabled, IsPasswordAutosaveEnabled, IsGeneralAutofillEnabled; }
  public class CoreWebView2Environment {
    internal string UserDataFolder;
    public string BrowserVersionString;
    /// <summary>
    /// The browser folder argument is ignored, and the executable named chromium is started
    /// instead. BrowserVersionString stays null until Connect fills it, whereas WebView2 has it as
    /// soon as the environment is created.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new CoreWebView2ControllerOptions();
  }
  public class CoreWebView2HttpRequestHeaders { internal Json All; public void SetHeader(string name, string value) { All[name] = value; } }
  public class CoreWebView2WebResourceRequest { public string Uri; public CoreWebView2HttpRequestHeaders Headers; }
  public class CoreWebView2WebResourceRequestedEventArgs { public CoreWebView2WebResourceRequest Request; }
  public class CoreWebView2NavigationStartingEventArgs { public string Uri; public bool Cancel; }
  public class CoreWebView2NavigationCompletedEventArgs { public bool IsSuccess; }
  /// <summary>
  /// Handled is never read here. In WebView2, setting it true stops the new window from opening.
  /// </summary>
  public class CoreWebView2NewWindowRequestedEventArgs { public bool Handled; }
  public class CoreWebView2DownloadOperation { internal string Downloaded; public CoreWebView2DownloadState State; public event EventHandler<object> StateChanged; internal void Complete() { State = CoreWebView2DownloadState.Completed; StateChanged?.Invoke(this, null); } }
  public class CoreWebView2DownloadStartingEventArgs { public string ResultFilePath; public CoreWebView2DownloadOperation DownloadOperation; }
  public class CoreWebView2WebMessageReceivedEventArgs { internal string Message; public string Source; public string TryGetWebMessageAsString() => Message; }

  // One page target of Chromium. Replies complete the Send that asked; events are raised on the UI thread.
  public class CoreWebView2 {
    private readonly ClientWebSocket socket = new();
    private readonly SemaphoreSlim sending = new(1);
    private readonly Dictionary<int, TaskCompletionSource<Json>> pending = new();
    private readonly Dictionary<string, CoreWebView2DownloadStartingEventArgs> downloads = new();
    private readonly List<Regex> filters = new();
    private readonly SynchronizationContext ui = SynchronizationContext.Current;
    private int lastId;
    private string url = "about:blank", downloadFolder;
    private bool failed;
    internal Action Changed;
    public CoreWebView2Settings Settings = new();
    public CoreWebView2Environment Environment;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));

    internal async Task Connect(string debuggerUrl) {
      await socket.ConnectAsync(new Uri(debuggerUrl), CancellationToken.None);
      _ = Task.Run(Receive);
      downloadFolder = Directory.CreateDirectory(Path.Combine(Environment.UserDataFolder, "downloads")).FullName;
      await Send("Page.enable"); await Send("Runtime.enable");
      await Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } });
      await Send("Runtime.addBinding", new { name = "webviewPostMessage" });
      // Every message is turned into text with String, so an object arrives in its string form
      // rather than as JSON. TryGetWebMessageAsString here never throws, while WebView2's throws
      // for a message that was not a string.
      await Send("Page.addScriptToEvaluateOnNewDocument", new { source = "(window.chrome ??= {}).webview = { postMessage: m => webviewPostMessage(String(m)) };" });
      // Page.setDownloadBehavior, since the Browser domain's setting does not reach an incognito page.
      await Send("Page.setDownloadBehavior", new { behavior = "allow", downloadPath = downloadFolder });
      Environment.BrowserVersionString = (string)(await Send("Browser.getVersion"))["product"];
    }
    internal async Task<Json> Send(string method, object parameters = null) {
      var reply = new TaskCompletionSource<Json>(); byte[] message;
      lock (pending) { pending[++lastId] = reply; message = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { id = lastId, method, @params = parameters ?? new object() })); }
      await sending.WaitAsync();
      try { await socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None); } finally { sending.Release(); }
      return await reply.Task;
    }
    internal void Post(string method, object parameters) => Send(method, parameters).ContinueWith(t => t.Exception);
    private async Task Receive() {
      var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
      var buffer = new byte[1 << 16]; var message = new MemoryStream();
      try {
        while (true) {
          var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
          if (part.MessageType == WebSocketMessageType.Close) break;
          message.Write(buffer, 0, part.Count); if (!part.EndOfMessage) continue;
          var m = (Json)json.DeserializeObject(Encoding.UTF8.GetString(message.ToArray())); message.SetLength(0);
          if (!m.TryGetValue("id", out object id)) { ui.Post(_ => OnEvent((string)m["method"], (Json)m["params"]), null); continue; }
          TaskCompletionSource<Json> reply; lock (pending) { reply = pending[(int)id]; pending.Remove((int)id); }
          if (m.ContainsKey("error")) reply.SetException(new Exception(json.Serialize(m["error"]))); else reply.SetResult((Json)m["result"]);
        }
      } catch { }
      lock (pending) foreach (var reply in pending.Values) reply.TrySetException(new Exception("Chromium 已断开"));
    }
    private void OnEvent(string method, Json p) {
      if (method == "Fetch.requestPaused") {
        var request = (Json)p["request"]; string uri = (string)request["url"];
        if ((string)p["resourceType"] == "Document") {
          var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
          NavigationStarting?.Invoke(this, starting);
          if (starting.Cancel) { Post("Fetch.failRequest", new { requestId = p["requestId"], errorReason = "Aborted" }); return; }
        }
        var headers = new CoreWebView2HttpRequestHeaders { All = (Json)request["headers"] };
        if (filters.Any(f => f.IsMatch(uri))) WebResourceRequested?.Invoke(this, new() { Request = new() { Uri = uri, Headers = headers } });
        Post("Fetch.continueRequest", new { requestId = p["requestId"], headers = headers.All.Select(h => new { name = h.Key, value = h.Value }).ToArray() });
      }
      else if (method == "Page.frameNavigated") {
        var frame = (Json)p["frame"];
        if (!frame.ContainsKey("parentId")) { url = (string)frame["url"]; failed = frame.ContainsKey("unreachableUrl"); }
      }
      else if (method == "Page.loadEventFired") { NavigationCompleted?.Invoke(this, new() { IsSuccess = !failed }); Changed?.Invoke(); }
      else if (method == "Page.windowOpen") NewWindowRequested?.Invoke(this, new());
      else if (method == "Runtime.bindingCalled" && (string)p["name"] == "webviewPostMessage") WebMessageReceived?.Invoke(this, new() { Source = url, Message = (string)p["payload"] });
      else if (method == "Page.downloadWillBegin") {
        string name = (string)p["suggestedFilename"], home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var starting = downloads[(string)p["guid"]] = new() { ResultFilePath = Path.Combine(home, "Downloads", name), DownloadOperation = new() { Downloaded = Path.Combine(downloadFolder, name) } };
        DownloadStarting?.Invoke(this, starting);
      }
      else if (method == "Page.downloadProgress" && (string)p["state"] == "completed" && downloads.TryGetValue((string)p["guid"], out var download)) {
        Directory.CreateDirectory(Path.GetDirectoryName(download.ResultFilePath)); File.Delete(download.ResultFilePath);
        File.Move(download.DownloadOperation.Downloaded, download.ResultFilePath);
        download.DownloadOperation.Complete();
      }
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    private Process browser;
    public CoreWebView2 CoreWebView2 { get; private set; }
    /// <summary>
    /// CoreWebView2 is null until EnsureCoreWebView2Async has finished, so setting Source earlier
    /// throws here, whereas the WinForms WebView2 starts its own initialization. There is no getter
    /// either.
    /// </summary>
    public Uri Source { set { CoreWebView2.Post("Page.navigate", new { url = value.AbsoluteUri }); } }
    public WebView2() { SetStyle(ControlStyles.Selectable, true); BackgroundImageLayout = ImageLayout.None; }
    // Starts Chromium as WebView2 starts its browser, with the extra arguments in its environment variable.
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions options) {
      Directory.CreateDirectory(environment.UserDataFolder);
      var devtools = new TaskCompletionSource<string>();
      string arguments = "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 --user-data-dir=\"" + environment.UserDataFolder + "\""
        + (options.IsInPrivateModeEnabled ? " --incognito " : " ") + System.Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") + " about:blank";
      browser = new() { StartInfo = new("chromium", arguments) { UseShellExecute = false, RedirectStandardError = true } };
      browser.ErrorDataReceived += (s, e) => {
        Match m = Regex.Match(e.Data ?? "", @"DevTools listening on ws://([^/]+)/");
        if (m.Success) devtools.TrySetResult(m.Groups[1].Value); else if (e.Data == null) devtools.TrySetException(new Exception("Chromium 未能启动"));
      };
      browser.Start(); browser.BeginErrorReadLine();
      string host = await devtools.Task, targets;
      using (WebClient client = new WebClient { Proxy = null }) targets = await client.DownloadStringTaskAsync("http://" + host + "/json/list");
      var page = ((object[])new JavaScriptSerializer().DeserializeObject(targets)).Cast<Json>().First(t => (string)t["type"] == "page");
      await (CoreWebView2 = new CoreWebView2 { Environment = environment }).Connect((string)page["webSocketDebuggerUrl"]);
      CoreWebView2.Changed = Repaint; OnResize(EventArgs.Empty);
    }
    public async Task<string> ExecuteScriptAsync(string script) {
      var result = (Json)(await CoreWebView2.Send("Runtime.evaluate", new { expression = script, returnByValue = true }))["result"]; Repaint();
      return result.TryGetValue("value", out object value) ? new JavaScriptSerializer().Serialize(value) : "null";
    }
    // The page as a picture, taken a moment after a change so that what the page does next is in it.
    private async void Repaint() {
      try {
        await Task.Delay(300);
        var shot = await CoreWebView2.Send("Page.captureScreenshot");
        Image old = BackgroundImage; BackgroundImage = new Bitmap(new MemoryStream(Convert.FromBase64String((string)shot["data"]))); old?.Dispose();
      } catch { }
    }
    protected override void OnResize(EventArgs e) {
      base.OnResize(e);
      if (CoreWebView2 != null) { CoreWebView2.Post("Emulation.setDeviceMetricsOverride", new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false }); Repaint(); }
    }
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); Mouse("mousePressed", e); }
    protected override void OnMouseUp(MouseEventArgs e) => Mouse("mouseReleased", e);
    /// <summary>
    /// Only the left button with a click count of one is sent, and mouse moves and the wheel are
    /// not passed on at all.
    /// </summary>
    private void Mouse(string type, MouseEventArgs e) { CoreWebView2?.Post("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = "left", clickCount = 1 }); Repaint(); }
    /// <summary>
    /// Control characters such as Backspace, Enter and Tab are dropped, and keys without a
    /// character never arrive. Only printable text reaches the page, where WebView2 gives it every
    /// key.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e) { if (!char.IsControl(e.KeyChar)) { CoreWebView2?.Post("Input.insertText", new { text = e.KeyChar.ToString() }); Repaint(); } }
    protected override void Dispose(bool disposing) {
      try { if (browser != null && !browser.HasExited) { browser.Kill(); browser.WaitForExit(5000); } } catch { }
      base.Dispose(disposing);
    }
  }
}
