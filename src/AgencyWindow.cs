/*
 * Hosts a web app in a WinForms window through WebView2. Start picks the server address in one of
 * three ways: a loopback URL given on the command line, a local test server that it may launch
 * itself, or an HTTPS address the user types in. It then checks the server's status endpoint and
 * loads the page in an in-private WebView2 that is kept to that address. Native handlers answer
 * the page's messages (credentials, clipboard text and images, screen capture with recognition)
 * and pass a finished download to a share channel queued beforehand. The `address` field that
 * Start sets is the prefix every later filter and origin check compares against.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class AgencyWindow : Form {
  [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
  private const bool DemoEdition = false;
  private const bool Provider = false;
  private const bool LocalEdition = false;
  private Panel loading;
  private Label loadingText;
  private ProgressBar loadingBar;
  private Button retry;
  private string providerKey = "";
  private CredentialVault credentials;
  [STAThread]
  static void Main(string[] args) {
    // DPI awareness must be set before any window exists, or Windows bitmap-scales the form.
    SetProcessDPIAware();
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    string startupProbeUrl = null, startupProbeReport = null;
    // Probe mode needs exactly three arguments. The report path is made absolute because the
    // probe's vault and WebView folders are derived from its directory.
    if (args.Length == 3 && args[0] == "--startup-probe") { startupProbeUrl = args[1]; startupProbeReport = Path.GetFullPath(args[2]); }
    // A named mutex in the Local namespace allows one instance per session. WaitOne(0) does not
    // block, so a second launch shows a message and returns without ever owning the mutex or
    // reaching ReleaseMutex.
    using (Mutex mutex = new Mutex(false, @"Local\PelvoTiaCloudEdition")) {
      if (!mutex.WaitOne(0, false)) { MessageBox.Show("此版本已经打开，请切换到已有窗口。"); return; }
      try { Application.Run(new AgencyWindow(false, startupProbeUrl, startupProbeReport)); }
      finally { mutex.ReleaseMutex(); }
    }
  }
  private string probeUrl, probeReport;
  private bool probeDone;
  private string shareChannel = "";
  private void CompleteProbe(bool success, string detail) {
    // The failure path, the probe navigation handler and the timeout can all end up here. The flag
    // makes sure only the first caller writes the report and sets the exit code (0 for success, 1
    // for failure).
    if (probeDone) return; probeDone = true;
    File.WriteAllText(probeReport, new JavaScriptSerializer().Serialize(new { ok = success, detail = detail, version = "0.8.23", providerRole = "client" }));
    Environment.ExitCode = success ? 0 : 1; Close();
  }
  private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
  private WebView2 web;
  private Process demoService;
  private string address;
  private bool demo;
  /// <summary>
  /// `testing` selects the local test server path. A non-null `testUrl` turns on probe mode, and
  /// `reportFile` is where its JSON result goes.
  /// </summary>
  public AgencyWindow(bool testing, string testUrl, string reportFile) {
    probeUrl = testUrl; probeReport = reportFile;
    // The probe window stays invisible and off the taskbar but is still shown, so the Shown event
    // still runs Start.
    if (probeUrl != null) { Opacity = 0; ShowInTaskbar = false; }
    demo = testing;
    Text = "zentelor";
    Size = new Size(1440, 950);
    MinimumSize = new Size(850, 650);
    StartPosition = FormStartPosition.CenterScreen;
    Font = new Font("Microsoft YaHei", 10);
    BackColor = Color.FromArgb(248, 245, 243);
    if (File.Exists(Path.Combine(root, "app.ico"))) Icon = new Icon(Path.Combine(root, "app.ico"));
    loading = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
    loadingText = new Label { Text = "briviza · 正在启动…", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = 160, Font = new Font("Microsoft YaHei", 18) };
    loadingBar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Dock = DockStyle.Top, Height = 6 };
    retry = new Button { Text = "重新尝试", Dock = DockStyle.Top, Height = 45, Visible = false };
    // Retry runs Start again from scratch. Start disposes any WebView left over from the previous
    // attempt.
    retry.Click += async (s, e) => {
      retry.Visible = false; loadingBar.Visible = true;
      try { await Start(); } catch (Exception ex) { loadingText.Text = ex.Message; retry.Visible = true; loadingBar.Visible = false; }
    };
    // Top-docked controls are laid out from the last added to the first, so the text ends up on
    // top, then the bar, then the button.
    loading.Controls.Add(retry); loading.Controls.Add(loadingBar); loading.Controls.Add(loadingText);
    Controls.Add(loading);
    // Start runs after the window is shown, so the loading panel is visible during the async work.
    // In probe mode a failure writes the report and closes instead of offering retry.
    Shown += async (s, e) => {
      try { await Start(); }
      catch (Exception ex) {
        if (probeUrl != null) CompleteProbe(false, ex.ToString());
        else { loadingText.Text = "启动未完成：" + ex.Message; loadingBar.Visible = false; retry.Visible = true; }
      }
    };
    FormClosed += (s, e) => { if (web != null) web.Dispose(); };
  }
  private async Task Start() {
    if (probeUrl != null) {
      Uri probeUri;
      if (!Uri.TryCreate(probeUrl, UriKind.Absolute, out probeUri) || !probeUri.IsLoopback || probeUri.Scheme != "http") throw new Exception("启动诊断仅允许本机隔离测试服务");
      address = probeUrl.TrimEnd('/') + "/";
      if (!await ServerReady()) throw new Exception("隔离测试服务未就绪");
    }
    else if (demo) {
      // The port is fixed. If a server already answers there, it is reused and nothing is
      // launched.
      address = "http://127.0.0.1:17940/";
      bool ready = await ServerReady();
      if (!ready) {
        // The script path is quoted so a base directory containing spaces stays one argument.
        var psi = new ProcessStartInfo(Path.Combine(root, "runtime.exe"), "\"" + Path.Combine(root, "demo.cjs") + "\"");
        psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WorkingDirectory = root;
        string runtimeData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvoTiaAgencyDemo", "server-state");
        Directory.CreateDirectory(runtimeData);
        // EnvironmentVariables only takes effect because UseShellExecute is false.
        psi.EnvironmentVariables["LBZ_DATA"] = runtimeData;
        psi.EnvironmentVariables["PORT"] = "17940";
        string licenseKey = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvoTiaProvider", "signing", "license-private.pem");
        // The key path is passed only when that file exists.
        if (File.Exists(licenseKey)) psi.EnvironmentVariables["LBZ_LICENSE_PRIVATE_KEY"] = licenseKey;
        demoService = Process.Start(psi);
        // This polls up to 60 times with a 200 ms pause, which is about 12 seconds plus request
        // time.
        for (int i = 0; i < 60 && !ready; i++) { ready = await ServerReady(); if (!ready) await Task.Delay(200); }
      }
      if (!ready) throw new Exception("测试服务器没有响应，请检查17940端口是否被其他程序占用。");
    }
    else {
      using (Form dialog = new Form { Text = "连接机构服务器", Size = new Size(530, 240), StartPosition = FormStartPosition.CenterScreen }) {
        Label label = new Label { Text = "填写机构服务器 HTTPS 地址", Location = new Point(25, 20), AutoSize = true };
        string serverStore = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvoTiaCloud", "server-url.txt");
        // The box is prefilled with the address saved by the last successful entry.
        TextBox box = new TextBox { Location = new Point(25, 55), Width = 455, Text = File.Exists(serverStore) ? File.ReadAllText(serverStore) : "https://app.agency-cloud.example" };
        Button ok = new Button { Text = "连接", Location = new Point(370, 105), Width = 110, DialogResult = DialogResult.OK };
        dialog.Controls.AddRange(new Control[] { label, box, ok });
        dialog.AcceptButton = ok;
        // Cancelling closes the form and returns with `address` unset, so no WebView is created.
        if (dialog.ShowDialog() != DialogResult.OK) { Close(); return; }
        Uri serverUri;
        if (!Uri.TryCreate(box.Text.Trim(), UriKind.Absolute, out serverUri) || serverUri.Scheme != "https" || serverUri.UserInfo != "") throw new Exception("请输入正确的HTTPS服务器地址。");
        address = serverUri.GetLeftPart(UriPartial.Authority) + "/";
        Directory.CreateDirectory(Path.GetDirectoryName(serverStore));
        File.WriteAllText(serverStore, address);
      }
    }
    // In probe mode the vault sits beside the report, so probe runs never touch the per-user
    // folder.
    credentials = new CredentialVault(probeUrl == null
      ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvoTiaCloud", "login-vault")
      : Path.Combine(Path.GetDirectoryName(probeReport), "probe-credentials"));
    loadingText.Text = "正在加载登录界面…";
    // On retry the old WebView is removed and disposed before its replacement is added.
    if (web != null) { Controls.Remove(web); web.Dispose(); }
    web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
    Controls.Add(web);
    var environment = await CoreWebView2Environment.CreateAsync(null, probeUrl == null
      ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelvoTiaCloud", "client-webview")
      : Path.Combine(Path.GetDirectoryName(probeReport), "probe-client-webview"));
    var controllerOptions = environment.CreateCoreWebView2ControllerOptions();
    controllerOptions.IsInPrivateModeEnabled = true; await web.EnsureCoreWebView2Async(environment, controllerOptions);
    // The filter covers every request under the server prefix. The handler rechecks the prefix
    // ordinally and adds the version header only to those requests.
    web.CoreWebView2.AddWebResourceRequestedFilter(address + "*", CoreWebView2WebResourceContext.All);
    web.CoreWebView2.WebResourceRequested += (sender, e) => {
      if (e.Request.Uri.StartsWith(address, StringComparison.Ordinal)) e.Request.Headers.SetHeader("X-LBZ-Client-Version", "0.8.23");
    };
    web.CoreWebView2.NavigationCompleted += (sender, e) => {
      // A successful load swaps the loading panel for the page. A failed one brings back the panel
      // with retry.
      if (e.IsSuccess) { web.Visible = true; web.BringToFront(); loading.Visible = false; }
      else {
        loading.Visible = true; loadingText.Text = "页面加载未完成，请重试。";
        retry.Visible = true; loadingBar.Visible = false;
      }
    };
    web.CoreWebView2.Settings.AreDevToolsEnabled = false;
    web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
    web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
    // New windows are silently suppressed.
    web.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; };
    web.CoreWebView2.NavigationStarting += (s, e) => { if (!e.Uri.StartsWith(address, StringComparison.Ordinal) && e.Uri != "about:blank") e.Cancel = true; };
    web.CoreWebView2.DownloadStarting += (s, e) => {
      // Every download goes to the desktop and keeps only its file name.
      e.ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetFileName(e.ResultFilePath));
      // The queued channel is taken and cleared at download start, so it applies to this download
      // only. The closure clears its own copy so a later Completed state cannot share twice.
      var operation = e.DownloadOperation; string channel = shareChannel; shareChannel = "";
      string file = e.ResultFilePath;
      operation.StateChanged += (sender, ignored) => { if (operation.State == CoreWebView2DownloadState.Completed && channel != "") { string c = channel; channel = ""; try { ShareBridge.Share(this, c, file); } catch (Exception ex) { MessageBox.Show(ex.Message, "转发资料"); } } };
    };
    web.CoreWebView2.WebMessageReceived += async (sender, e) => {
      // Messages whose source lies outside the server prefix are ignored.
      if (!e.Source.StartsWith(address, StringComparison.Ordinal)) return;
      try {
        string received = e.TryGetWebMessageAsString();
        JavaScriptSerializer json = new JavaScriptSerializer();
        // The limit is raised because base64 PNGs of clipboard images can be large.
        json.MaxJsonLength = 40000000;
        // The reply is spliced into the script unquoted, as a JavaScript expression.
        if (received.StartsWith("credentials:")) { string reply = credentials.Handle(received, new Uri(address).GetLeftPart(UriPartial.Authority)); await web.ExecuteScriptAsync("window.receiveCredentials(" + reply + ")"); return; }
        if (received.StartsWith("installClientUpdate:")) { MessageBox.Show("当前云端客户端不自动下载更新。请从服务商取得经过核验的安装包后再升级。", "软件更新"); return; }
        // "queueShare:" is 11 characters long. Any channel other than the three listed is ignored
        // and leaves the previous choice in place.
        if (received.StartsWith("queueShare:")) { string c = received.Substring(11); if (c == "wechat" || c == "qq" || c == "email") shareChannel = c; return; }
        if (received == "pasteWeChat") {
          if (!Clipboard.ContainsText()) throw new Exception("请先复制微信文字。");
          // Serializing the clipboard text as a JSON string escapes quotes and newlines before it
          // goes into the script.
          await web.ExecuteScriptAsync("window.handleWeChatText(" + json.Serialize(Clipboard.GetText()) + ")");
          return;
        }
        if (received == "pasteWeChatPhoto") {
          if (!Clipboard.ContainsImage()) throw new Exception("请先在微信中复制照片。");
          using (Image image = Clipboard.GetImage()) using (MemoryStream ms = new MemoryStream()) { image.Save(ms, System.Drawing.Imaging.ImageFormat.Png); await web.ExecuteScriptAsync("window.handleWeChatPhoto(" + json.Serialize(Convert.ToBase64String(ms.ToArray())) + ")"); }
          return;
        }
        // The window hides for 300 ms so it is not in the capture, and it is shown again before
        // the null check so it returns even when nothing was captured. The recognized text goes
        // into the script unquoted.
        if (received == "captureWeChat") { Hide(); await Task.Delay(300); Bitmap snapshot = NativeImport.Capture(); Show(); Activate(); if (snapshot != null) using (snapshot) { string text = await NativeImport.Recognize(snapshot, root); using (MemoryStream ms = new MemoryStream()) { snapshot.Save(ms, System.Drawing.Imaging.ImageFormat.Png); await web.ExecuteScriptAsync("window.handleChatOCR(" + text + "," + json.Serialize(Convert.ToBase64String(ms.ToArray())) + ")"); } } }
      } catch (Exception ex) { Show(); MessageBox.Show(ex.Message, "资料识别"); }
    };
    if (probeUrl != null) {
      // Probe mode adds a second completion handler. It passes only if navigation succeeded and
      // the script returns the JSON text "true", meaning the login element and both functions
      // exist.
      web.CoreWebView2.NavigationCompleted += async (s, e) => {
        try { string result = await web.ExecuteScriptAsync("Boolean(document.getElementById('login') && typeof renderAllocation === 'function' && typeof renderTeamReport === 'function')"); CompleteProbe(e.IsSuccess && result == "true", "WebView2 " + web.CoreWebView2.Environment.BrowserVersionString + "; navigation=" + e.IsSuccess + "; scripts=" + result); }
        catch (Exception ex) { CompleteProbe(false, ex.ToString()); }
      };
      // The delay continues on a thread-pool thread, so BeginInvoke moves CompleteProbe onto the
      // UI thread. The probeDone and IsDisposed checks skip it once the probe has ended.
      Task.Delay(20000).ContinueWith(_ => { if (!probeDone && !IsDisposed) BeginInvoke(new Action(() => CompleteProbe(false, "启动诊断超时"))); });
    }
    // Setting Source starts navigation, which fires the completion handlers above.
    web.Source = new Uri(address + "?surface=client");
  }
  /// <summary>
  /// This fetches address + "api/status" with no proxy, so loopback servers are reached directly,
  /// and any exception counts as not ready. The body is validated against the expected version, the
  /// role "test" or "agency", and "cloud". In probe mode `demo` is false, so "agency" is expected.
  /// </summary>
  private async Task<bool> ServerReady() {
    string status;
    try {
      using (WebClient client = new WebClient { Proxy = null, Encoding = Encoding.UTF8 }) {
        status = await client.DownloadStringTaskAsync(address + "api/status");
      }
    } catch { return false; }
    return StartupStatus.Validate(status, "0.8.23", demo ? "test" : "agency", "cloud");
  }
}
