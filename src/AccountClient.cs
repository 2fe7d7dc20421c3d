/*
 * Talks to the site's launcher account endpoint over HTTP, hands back each JSON answer as a
 * dictionary, and keeps the session cookies between runs. Get and Post build a request through Url
 * and WebRequestFor. Send then writes any form body, reads the answer and turns HTTP errors and
 * failed or empty answers into exceptions with readable messages. On success it stores the
 * answer's csrf and saves the cookie jar. The jar is encrypted for the current user and written
 * with a binary formatter; the constructor reads it back through a binder that admits only the
 * listed types. J adds small accessors over the parsed JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Dorteria {
    /* ======================================================================
     * The launcher's account — the same site login, read through
     * launcher_account.php. The HTTP session cookie rides in the request on
     * its own, and posts carry the csrf token that the last answer gave back.
     *
     * The cookie jar is kept by the launcher so the session survives across
     * runs, in the current user's profile where the OS lets only them read
     * it.
     * ====================================================================== */
    internal class AccountClient {
        public string Website = "";
        /// <summary>
        /// Send replaces this after every answer that reports ok, and Post sends it as the first
        /// field of the next form.
        /// </summary>
        public string Csrf = "";

        private static string FilePath {
            get {
                return Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                 "Dorteria Launcher"),
                    "account.dat");
            }
        }

        private CookieContainer cookies = new CookieContainer();
        /// <summary>
        /// Guards the cookies field: Save serializes under it, Forget swaps the jar under it, and
        /// WebRequestFor attaches the jar under it.
        /// </summary>
        private readonly object gate = new object();

        /* only the types a cookie jar is made of may come back from the file */
        private sealed class CookieJarBinder : SerializationBinder {
            public override Type BindToType(string assemblyName, string typeName) {
                // Resolves exactly the type named in the stream; a name that doesn't resolve
                // yields null and is refused here.
                Type t = Type.GetType(typeName + ", " + assemblyName, false);
                if (t == null) throw new SerializationException("unexpected type in the cookie jar");
                // Arrays are judged by their element type, so an array of Cookie passes because
                // Cookie sits in System.Net in CookieContainer's assembly.
                Type e = t.IsArray ? t.GetElementType() : t;
                if (e.IsPrimitive || e == typeof(string) || e == typeof(object) || e == typeof(DateTime)
                    || e == typeof(Uri) || e == typeof(System.Collections.Hashtable)
                    || e == typeof(System.Collections.ArrayList) || e == typeof(System.Collections.SortedList)
                    // the jar's paths sit in a synchronized SortedList, compared by culture
                    || e.DeclaringType == typeof(System.Collections.SortedList)
                    || e == typeof(System.Collections.Comparer) || e == typeof(System.Globalization.CompareInfo)
                    || (e.Namespace == "System.Net" && e.Assembly == typeof(CookieContainer).Assembly))
                    return t;
                // Any other type stops the read, and the constructor's catch then starts with an
                // empty jar.
                throw new SerializationException("unexpected type in the cookie jar");
            }
        }

        /* the session as the site's last answer left it, from an earlier run */
        public AccountClient() {
            // Any failure here leaves a fresh empty jar, so a bad file costs only the saved login.
            // That covers a file from another user, corrupt bytes or a refused type.
            try {
                if (File.Exists(FilePath)) {
                    byte[] encrypted = File.ReadAllBytes(FilePath);
                    // Unprotecting with no entropy and CurrentUser scope mirrors the Protect call
                    // in Save.
                    byte[] raw = ProtectedData.Unprotect(encrypted, null,
                                                          DataProtectionScope.CurrentUser);
                    using (MemoryStream ms = new MemoryStream(raw)) {
                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Binder = new CookieJarBinder();
                        cookies = (CookieContainer)formatter.Deserialize(ms);
                    }
                }
            } catch { cookies = new CookieContainer(); }
        }

        /// <summary>
        /// Called after each successful Send. Errors are swallowed, so a failed write leaves the
        /// in-memory session working.
        /// </summary>
        private void Save() {
            try {
                byte[] raw;
                using (MemoryStream ms = new MemoryStream()) {
                    // Only serialization holds the lock, so Forget can't swap the jar mid-write;
                    // the disk write happens outside it.
                    lock (gate) {
                        new BinaryFormatter().Serialize(ms, cookies);
                    }
                    raw = ms.ToArray();
                }
                // Creates the profile folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllBytes(FilePath, ProtectedData.Protect(raw, null,
                                                                   DataProtectionScope.CurrentUser));
            } catch { }
        }

        /* drops the session, in memory and on disk */
        public void Forget() {
            lock (gate) { cookies = new CookieContainer(); }
            try { File.Delete(FilePath); } catch { }
        }

        private string Url(string query) {
            // A base with or without a trailing slash gives the same endpoint address.
            string u = Website.EndsWith("/") ? Website : Website + "/";
            return u + "launcher_account.php" + (string.IsNullOrEmpty(query) ? "" : "?" + query);
        }

        public Dictionary<string, object> Get(string query) {
            return Send(WebRequestFor(Url(query), "GET"), null);
        }

        /* fields carry the csrf the last answer gave back, and the answer's
         * csrf replaces it */
        public Dictionary<string, object> Post(string query, List<KeyValuePair<string, string>> fields) {
            StringBuilder body = new StringBuilder();
            // Csrf always leads the body, escaped, and a null Csrf is sent as empty; for example
            // Csrf "a b" with field name=x gives "csrf=a%20b&name=x".
            body.Append("csrf=").Append(Uri.EscapeDataString(Csrf ?? ""));
            foreach (KeyValuePair<string, string> kv in fields)
                body.Append('&').Append(Uri.EscapeDataString(kv.Key)).Append('=')
                    .Append(Uri.EscapeDataString(kv.Value ?? ""));
            return Send(WebRequestFor(Url(query), "POST"), Encoding.UTF8.GetBytes(body.ToString()));
        }

        private HttpWebRequest WebRequestFor(string url, string method) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.UserAgent = "DorteriaLauncher/1.3.0 (Windows; Dorteria Launcher)";
            req.Accept = "application/json";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            // A redirect answer is not followed; it comes back as a normal response and its body
            // goes to the JSON parser.
            req.AllowAutoRedirect = false;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // The request shares the live jar, so cookies the site sets land in it and are then
            // saved by Send.
            lock (gate) req.CookieContainer = cookies;
            return req;
        }

        private Dictionary<string, object> Send(HttpWebRequest req, byte[] body) {
            if (body != null) {
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = body.Length;
                // ContentLength is set before the stream is opened, and the body is written before
                // GetResponse sends the request.
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            string text;
            try {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = sr.ReadToEnd();
            } catch (WebException ex) {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                // With no HTTP answer at all, such as a timeout or a failed connection, the
                // original WebException goes up unchanged.
                if (resp == null) throw;
                // The error answer is closed too, or it keeps its pooled connection.
                using (resp) {
                    // A 404 gets its own message naming the page the site lacks.
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                        throw new Exception("the website doesn't have the launcher's account page yet (launcher_account.php)");
                    throw new Exception("the website answered " + (int)resp.StatusCode + " " + resp.StatusDescription);
                }
            }
            Dictionary<string, object> d;
            try { d = Json.Parse(text); }
            catch { throw new Exception("the website sent something the launcher can't read"); }
            // An empty object is treated the same as unparseable text.
            if (d.Count == 0) throw new Exception("the website sent something the launcher can't read");
            // Answers without ok true throw with the site's error text if it gave one, before the
            // csrf and jar are touched.
            if (!Json.Bool(d, "ok")) throw new Exception(Json.Str(d, "error") != ""
                ? Json.Str(d, "error") : "the account could not be read right now");
            // Only reached for ok answers, so a failed call keeps the previous csrf.
            Csrf = Json.Str(d, "csrf");
            Save();
            return d;
        }
    }

    /* Small accessors over Json.Parse's output. */
    internal static class J {
        /// <summary>
        /// Never returns null. A missing, null, string or non-enumerable value gives an empty list,
        /// and items that aren't dictionaries are skipped.
        /// </summary>
        public static List<Dictionary<string, object>> List(Dictionary<string, object> d, string key) {
            List<Dictionary<string, object>> l = new List<Dictionary<string, object>>();
            object o;
            if (d == null || !d.TryGetValue(key, out o) || o == null) return l;
            System.Collections.IEnumerable e = o as System.Collections.IEnumerable;
            // Strings are excluded because a string is itself enumerable, as characters.
            if (e == null || o is string) return l;
            foreach (object x in e) {
                Dictionary<string, object> row = x as Dictionary<string, object>;
                if (row != null) l.Add(row);
            }
            return l;
        }

        public static List<object> Values(object v) {
            List<object> l = new List<object>();
            System.Collections.IEnumerable e = v as System.Collections.IEnumerable;
            // Same rule as List: null, non-enumerable values and strings give an empty list rather
            // than their characters.
            if (e == null || v is string) return l;
            foreach (object x in e) l.Add(x);
            return l;
        }

        public static string S(object o) {
            // Formatting uses the invariant culture, so 1.5 becomes "1.5" whatever the user's
            // locale.
            return o == null ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static System.Drawing.Color Color(Dictionary<string, object> d, string key,
                                                 System.Drawing.Color fallback) {
            string s = Json.Str(d, key);
            // Only the "#RRGGBB" form is tried: "#ff8800" is parsed, while "red" or "#f80" falls
            // back. A seven-character value FromHtml rejects, such as "#gggggg", also returns the
            // fallback.
            if (s.Length == 7 && s[0] == '#') {
                try { return System.Drawing.ColorTranslator.FromHtml(s); } catch { }
            }
            return fallback;
        }
    }
}
