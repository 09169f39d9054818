using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Screen capture and text recognition (Tesseract, Chinese and English) for the chat capture.
internal static class NativeImport {
  public static Bitmap Capture() {
    Rectangle screen = Screen.PrimaryScreen.Bounds;
    Bitmap snapshot = new Bitmap(screen.Width, screen.Height);
    using (Graphics g = Graphics.FromImage(snapshot)) g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
    return snapshot;
  }
  // Returns the recognized text as a JavaScript string literal. The installation's own tesseract is
  // used where it ships one, else the one on PATH.
  public static async Task<string> Recognize(Bitmap snapshot, string root) {
    string image = Path.GetTempFileName();
    try {
      snapshot.Save(image, ImageFormat.Png);
      string bundled = Path.Combine(root, "tesseract", "tesseract.exe");
      var psi = new ProcessStartInfo(File.Exists(bundled) ? bundled : "tesseract", "\"" + image + "\" stdout -l chi_sim+eng") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
      using (Process tesseract = Process.Start(psi)) {
        string text = await tesseract.StandardOutput.ReadToEndAsync();
        tesseract.WaitForExit();
        if (tesseract.ExitCode != 0) throw new Exception("文字识别未完成。");
        return new JavaScriptSerializer().Serialize(text);
      }
    } finally { File.Delete(image); }
  }
}
