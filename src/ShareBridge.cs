using System.Collections.Specialized;
using System.IO;
using System.Windows.Forms;

// Forwards a downloaded file: it goes on the clipboard as a file list, to be pasted into the chosen channel.
internal static class ShareBridge {
  public static void Share(IWin32Window owner, string channel, string file) {
    Clipboard.SetFileDropList(new StringCollection { file });
    string target = channel == "wechat" ? "微信" : channel == "qq" ? "QQ" : "邮件";
    MessageBox.Show(owner, Path.GetFileName(file) + " 已复制，请粘贴到" + target + "中发送。", "转发资料");
  }
}
