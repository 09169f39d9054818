using System.Collections.Generic;
using System.Web.Script.Serialization;

// Checks the server's api/status reply: it must name exactly this client's version, mode and edition.
internal static class StartupStatus {
  public static bool Validate(string status, string version, string mode, string edition) {
    Dictionary<string, object> reply;
    try { reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(status); } catch { return false; }
    bool Holds(string key, string expected) => reply.TryGetValue(key, out object value) && value as string == expected;
    return reply != null && Holds("version", version) && Holds("mode", mode) && Holds("edition", edition);
  }
}
