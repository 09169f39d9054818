/*
 * Exercises the program's parts. The startup probe runs Program.exe under mono against a node stub
 * server on a free loopback port. The other tests call StartupStatus, CredentialVault,
 * NativeImport and ShareBridge directly. Temp gives each test its own new folder under the system
 * temp path, and Root is where the repository's src, stubs and tesseract paths are resolved from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public class ProgramTests {
  /// <summary>
  /// Four levels up from the test binaries' folder.
  /// </summary>
  static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
  static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

  // Program.exe --startup-probe against the stub server: exit code, report, what the server printed.
  static (int exit, Dictionary<string, object> report, string log) Probe(string serverVersion) {
    // Port 0 lets the system choose a free port. The listener is stopped at once so that the node
    // server can bind that port.
    var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
    var node = new ProcessStartInfo("node", $"\"{Root}/stubs/agency-server.cjs\"") { UseShellExecute = false, RedirectStandardOutput = true };
    node.EnvironmentVariables["PORT"] = port.ToString(); node.EnvironmentVariables["VERSION"] = serverVersion;
    using (Process server = Process.Start(node)) {
      // Blocks until the server prints its first line, before the probe is started. That line is
      // kept as the start of the returned log.
      string log = server.StandardOutput.ReadLine();
      string report = Path.Combine(Temp(), "report.json");
      var probe = Process.Start(new ProcessStartInfo("mono", $"\"{Root}/src/bin/Debug/net48/Program.exe\" --startup-probe http://127.0.0.1:{port}/ \"{report}\"") { UseShellExecute = false });
      Assert.True(probe.WaitForExit(60000));
      server.Kill();
      // The server is killed first, so ReadToEnd returns the rest of its output rather than
      // waiting for more.
      return (probe.ExitCode, new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report)), log + server.StandardOutput.ReadToEnd());
    }
  }

  [Fact]
  public void StartupProbePassesOnlyAgainstAMatchingServer() {
    var (exit, report, log) = Probe("0.8.23");
    Assert.Equal(0, exit); Assert.Equal(true, report["ok"]);
    // The server log shows the client asked for the root with surface=client and sent its own
    // version in a header.
    Assert.Matches(new Regex(@"GET /\?surface=client X-LBZ-Client-Version: 0\.8\.23"), log);
    (exit, report, _) = Probe("0.9.0");
    // A server reporting another version makes the probe exit with 1 and write ok as false.
    Assert.Equal(1, exit); Assert.Equal(false, report["ok"]);
  }

  [Fact]
  public void StartupStatusWantsVersionModeAndEditionExactly() {
    Assert.True(StartupStatus.Validate("{\"version\":\"0.8.23\",\"mode\":\"agency\",\"edition\":\"cloud\"}", "0.8.23", "agency", "cloud"));
    Assert.False(StartupStatus.Validate("{\"version\":\"0.8.23\",\"mode\":\"test\",\"edition\":\"cloud\"}", "0.8.23", "agency", "cloud"));
    // A reply without edition fails, as does one that is not JSON at all and so lands in
    // Validate's catch.
    Assert.False(StartupStatus.Validate("{\"version\":\"0.8.23\",\"mode\":\"agency\"}", "0.8.23", "agency", "cloud"));
    Assert.False(StartupStatus.Validate("<html>ok</html>", "0.8.23", "agency", "cloud"));
  }

  [Fact]
  public void CredentialVaultKeepsOneEncryptedLoginPerServer() {
    string folder = Temp(); var vault = new CredentialVault(folder);
    Assert.Equal("true", vault.Handle("credentials:save:{\"user\":\"alice\",\"password\":\"s3cret-pw\"}", "https://a.example"));
    // A second vault on the same folder reads the file back, so the login lives on disk and not in
    // the instance.
    Assert.Equal("{\"user\":\"alice\",\"password\":\"s3cret-pw\"}", new CredentialVault(folder).Handle("credentials:get", "https://a.example"));
    Assert.Equal("null", vault.Handle("credentials:get", "https://b.example"));
    foreach (string file in Directory.GetFiles(folder)) Assert.DoesNotContain("s3cret-pw", File.ReadAllText(file));
    Assert.Equal("true", vault.Handle("credentials:forget", "https://a.example"));
    Assert.Equal("null", vault.Handle("credentials:get", "https://a.example"));
    // Any message other than get, forget or save: throws.
    Assert.Throws<Exception>(() => vault.Handle("credentials:list", "https://a.example"));
  }

  [Fact]
  public void CapturedScreenTextIsRecognized() {
    using (var form = new Form { StartPosition = FormStartPosition.Manual, Location = Point.Empty, Size = new Size(1000, 200), BackColor = Color.White }) {
      form.Controls.Add(new Label { Text = "客户明天上午十点到 Office", Font = new Font("WenQuanYi Zen Hei", 36), ForeColor = Color.Black, AutoSize = true, Location = new Point(20, 50) });
      // Pumps messages for about a second so that the label is painted before the screen is
      // captured.
      form.Show(); for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
      using (Bitmap snapshot = NativeImport.Capture()) {
        string text = new JavaScriptSerializer().Deserialize<string>(Task.Run(() => NativeImport.Recognize(snapshot, Root)).Result);
        // All whitespace is dropped before comparing, so the check does not depend on how the
        // recognizer spaces the characters.
        Assert.Contains("客户明天上午十点到Office", Regex.Replace(text, @"\s", ""));
      }
    }
  }

  [Fact]
  public void ShareBridgePutsTheFileOnTheClipboard() {
    string file = Path.Combine(Temp(), "team-report.csv"); File.WriteAllText(file, "staff,cases\n");
    var closer = new Timer { Interval = 500 };
    // MessageBox.Show blocks the test thread, but its modal loop still runs this timer, which
    // closes the box by its caption.
    closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(open => open.Text == "转发资料").ToList().ForEach(open => open.Close());
    using (var owner = new Form()) { closer.Start(); ShareBridge.Share(owner, "qq", file); closer.Stop(); }
    Assert.Equal(new[] { file }, Clipboard.GetFileDropList().Cast<string>().ToArray());
  }
}
