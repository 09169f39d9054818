using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// Saved logins, one file per server origin, encrypted for the current user; Handle answers the page's
// credentials: messages with a JavaScript literal.
internal class CredentialVault {
  private readonly string folder;
  public CredentialVault(string folder) { this.folder = folder; }
  public string Handle(string message, string origin) {
    string file;
    using (SHA256 sha = SHA256.Create()) file = Path.Combine(folder, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(origin))).Replace("-", "") + ".dat");
    if (message == "credentials:get") return File.Exists(file) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)) : "null";
    if (message == "credentials:forget") { File.Delete(file); return "true"; }
    if (!message.StartsWith("credentials:save:")) throw new Exception("无法处理登录保存请求。");
    // The login is serialized anew from its two fields, so what get splices into script is always plain JSON.
    JavaScriptSerializer json = new JavaScriptSerializer();
    var login = json.Deserialize<Dictionary<string, object>>(message.Substring(17));
    string saved = json.Serialize(new { user = login["user"] as string, password = login["password"] as string });
    Directory.CreateDirectory(folder);
    File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(saved), null, DataProtectionScope.CurrentUser));
    return "true";
  }
}
