/*
 * Builds each install or repair event by stamping it with ids, version, device and host details,
 * then posts it as JSON signed with HMAC-SHA256 over method, path, timestamp and body. If the post
 * fails, the event is appended to a capped pending file under the user's application data. Report
 * counts its running calls so WaitForPending can hold the process open until they finish or time
 * runs out. The clock offset learned from a rejected request lives in a static field, so every
 * later Post in the process reuses it. Language lookups and saves use the same per-user registry
 * key as the installation id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace AlmeNix {
  // Telemetry back to Pelrenor Platform. Cannot fail an install or repair: every error
  // is logged and swallowed. Events that cannot be sent are kept for the app to send.
  internal static class PlatformEvents {
    /// <summary>
    /// Cap on kept events: Save drops the oldest beyond it, so 52 entries become the newest 50.
    /// </summary>
    const int PendingMax = 50;
    const string EventsPath = "/api/desktop/events";
    static readonly object fileLock = new object();
    /// <summary>
    /// Count of Report calls still running, changed only through Interlocked and read by
    /// WaitForPending.
    /// </summary>
    static int inFlight;
    static long skew; // Platform minus local clock, seconds

    static string DataDir(Config cfg) {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), cfg.ProductName);
    }

    // Generated once and kept in the registry. installed is true once the product is on disk;
    // then the id and version are also written to installation.json.
    static string InstallationId(Config cfg, bool installed) {
      string id;
      // CreateSubKey opens the key or makes it, so the first call creates the id and later calls
      // reuse it.
      using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\" + cfg.ProductName)) {
        id = k.GetValue("InstallationId") as string;
        if (string.IsNullOrEmpty(id)) { id = Guid.NewGuid().ToString(); k.SetValue("InstallationId", id); }
      }
      if (installed) {
        var rec = new Dictionary<string, object> { { "installation_id", id }, { "reported_version", cfg.Version } };
        Directory.CreateDirectory(DataDir(cfg));
        // The whole file is rewritten on every installed report, so it holds the version of the
        // latest call.
        File.WriteAllText(Path.Combine(DataDir(cfg), "installation.json"), new JavaScriptSerializer().Serialize(rec));
      }
      return id;
    }

    // The company's host, as saved in company.json.
    static string CompanyHost(Config cfg) { return CompanyValue(cfg, "host"); }

    static string CompanyValue(Config cfg, string key) {
      try {
        string f = Path.Combine(DataDir(cfg), "company.json");
        if (!File.Exists(f)) return null;
        // A missing file, unreadable JSON or a non-string value all yield null instead of an
        // exception.
        var o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
        return o != null && o.ContainsKey(key) ? o[key] as string : null;
      } catch { return null; }
    }

    // Order: the company's locale, then the saved choice, then the machine's language,
    // restricted to Arabic and English.
    public static string Language(Config cfg) {
      string locale = CompanyValue(cfg, "locale");
      if (locale == "ar" || locale == "en") return locale;
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\" + cfg.ProductName)) {
        // OpenSubKey returns null when the key was never created, so no saved choice is read then.
        string v = k == null ? null : k.GetValue("Language") as string;
        if (v == "ar" || v == "en") return v;
      }
      // Any other UI culture, such as fr, falls back to en.
      return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? "ar" : "en";
    }

    public static void SaveLanguage(Config cfg, string lang) {
      // Other values are ignored, so Language never reads back an unsupported code.
      if (lang != "ar" && lang != "en") return;
      try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\" + cfg.ProductName)) k.SetValue("Language", lang); }
      catch { }
      // Each store swallows its own failure, so one can succeed without the other.
      try { Directory.CreateDirectory(DataDir(cfg)); File.WriteAllText(Path.Combine(DataDir(cfg), "language.json"), "{\"language\":\"" + lang + "\"}"); }
      catch { }
    }

    public static void Report(Config cfg, Dictionary<string, object> e, bool installed) {
      Interlocked.Increment(ref inFlight);
      try {
        // Fields are written into the caller's dictionary, replacing any same-named keys it
        // already held.
        e["event_id"] = Guid.NewGuid().ToString();
        e["installation_id"] = InstallationId(cfg, installed);
        e["app_version"] = cfg.Version;
        e["platform"] = "windows";
        e["os_version"] = Environment.OSVersion.Version.ToString();
        e["device_name"] = Environment.MachineName;
        e["company_host"] = CompanyHost(cfg);
        e["occurred_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Post returns false when no key is configured, as well as on failed sends, and both cases
        // queue the event.
        if (!Post(cfg, e)) Save(cfg, e);
      } catch (Exception x) {
        // Errors from the registry, files or Save land here: only the message is logged, and the
        // event is neither sent nor kept.
        Program.Log("event: " + x.Message);
      } finally {
        // Kept in finally so WaitForPending never waits on a call that threw.
        Interlocked.Decrement(ref inFlight);
      }
    }

    static bool Post(Config cfg, Dictionary<string, object> e) {
      if (string.IsNullOrEmpty(cfg.EventsKey)) return false;
      // Adds TLS 1.2 to the protocols already enabled; an exception here does not stop the post.
      try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
      string json = new JavaScriptSerializer().Serialize(e);
      // At most two attempts; the second runs only after a 401 has changed skew.
      for (int attempt = 0; attempt < 2; attempt++) {
        try {
          byte[] body = Encoding.UTF8.GetBytes(json);
          // Unix seconds plus skew: a local 1000 with skew 30 sends 1030. It is computed fresh on
          // each attempt, so a retry uses the corrected clock.
          long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + skew;
          HttpWebRequest r = (HttpWebRequest)WebRequest.Create(cfg.PlatformUrl + EventsPath);
          r.Method = "POST";
          r.ContentType = "application/json";
          r.Accept = "application/json";
          r.UserAgent = cfg.ProductName.Replace(" ", "") + "-Setup/" + cfg.Version;
          r.Headers["X-Pelrenor-Service"] = "desktop";
          r.Headers["X-Pelrenor-Timestamp"] = ts.ToString(CultureInfo.InvariantCulture);
          // The signed text puts method, path, timestamp and body on four lines, and the body is
          // the same json string that is sent.
          r.Headers["X-Pelrenor-Signature"] = Sign(cfg.EventsKey, "POST\n" + EventsPath + "\n" + ts.ToString(CultureInfo.InvariantCulture) + "\n" + json);
          r.Timeout = 8000;
          r.ReadWriteTimeout = 8000;
          r.ContentLength = body.Length;
          using (Stream s = r.GetRequestStream()) s.Write(body, 0, body.Length);
          // Any status that does not throw counts as delivered.
          using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) {
            Program.Log("event " + e["event"] + ": " + (int)resp.StatusCode);
            return true;
          }
        } catch (WebException x) {
          HttpWebResponse resp = x.Response as HttpWebResponse;
          // Zero means no HTTP response came back, so the WebException status name is logged
          // instead.
          int code = resp == null ? 0 : (int)resp.StatusCode;
          Program.Log("event " + e["event"] + ": " + (code == 0 ? x.Status.ToString() : code.ToString()));
          if (code == 401 && attempt == 0) {
            DateTime serverNow;
            if (DateTime.TryParse(resp.Headers["Date"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out serverNow)) {
              long drift = (long)(serverNow - DateTime.UtcNow).TotalSeconds;
              // A retry happens only when the new offset differs from the current one by more than
              // 60 seconds. With skew 0 and a server 90 seconds ahead, skew becomes 90. Otherwise
              // the 401 falls through and the event is kept.
              if (Math.Abs(drift - skew) > 60) { skew = drift; continue; }
            }
          }
          // A 422 cannot improve on retry, so it counts as done; anything else is kept.
          return code == 422;
        }
      }
      return false;
    }

    static string Sign(string key, string message) {
      using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(key))) {
        byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(message));
        StringBuilder sb = new StringBuilder(b.Length * 2);
        // Lowercase hex, two characters per byte, giving 64 characters for the 32-byte hash.
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
      }
    }

    static void Save(Config cfg, Dictionary<string, object> e) {
      // The lock keeps read, append and rewrite together for threads in this process.
      lock (fileLock) {
        JavaScriptSerializer j = new JavaScriptSerializer();
        string f = Path.Combine(DataDir(cfg), "pending-events.json");
        List<object> q = new List<object>();
        // A corrupt or unreadable file is treated as empty, then overwritten with the new list.
        try { if (File.Exists(f)) q.AddRange(j.Deserialize<List<object>>(File.ReadAllText(f))); } catch { }
        q.Add(e);
        if (q.Count > PendingMax) q.RemoveRange(0, q.Count - PendingMax);
        Directory.CreateDirectory(DataDir(cfg));
        File.WriteAllText(f, j.Serialize(q));
        Program.Log("event " + e["event"] + " kept for the app to send");
      }
    }

    public static void WaitForPending(TimeSpan most) {
      // Polls every 100 ms and returns at once if nothing is running, or once most has passed even
      // with calls still open.
      DateTime end = DateTime.Now + most;
      while (Thread.VolatileRead(ref inFlight) > 0 && DateTime.Now < end) Thread.Sleep(100);
    }
  }
}
