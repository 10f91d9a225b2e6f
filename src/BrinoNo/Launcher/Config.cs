/*
 * Builds the launcher settings from built-in defaults, overriding each field from launcher.json
 * only when the stored value passes its check, and offers helpers to validate addresses, find the
 * client executable and split off the server host. It also keeps a remembered name and password in
 * account.dat, encrypted with Windows DPAPI for the current user plus fixed entropy; Remembered
 * decrypts it and Forget deletes it. Every I/O, parse or crypto error is swallowed, so Load falls
 * back to defaults and Remembered to null.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace BrinoNo.Launcher
{
    // launcher.json lives next to the executable: copy the whole folder to move the install.
    public sealed class Config
    {
        /// <summary>
        /// Protect and Unprotect must use the same entropy; changing it makes an existing
        /// account.dat unreadable, and Remembered then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrinoNo launcher 2");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// The executable's folder, not the working directory, so settings are found however the
        /// launcher is started.
        /// </summary>
        public static string Dir => AppDomain.CurrentDomain.BaseDirectory;

        // The shipped defaults point at the public gateway.
        public string Server = "game.host.example:18081";
        public string Backpage = "https://backpage.host.example";
        public int ChatPort = 19339;
        public string Game = "";
        public string Language = "en";
        public string GameArgs = "";
        public bool Update = true;

        public static Config Load()
        {
            var c = new Config();
            try
            {
                var p = Path.Combine(Dir, "launcher.json");
                if (File.Exists(p) && Json.DeserializeObject(File.ReadAllText(p)) is System.Collections.Generic.Dictionary<string, object> d)
                {
                    // An invalid or placeholder value leaves the default in place rather than
                    // failing the load.
                    if (ValidServer(d.Str("server"))) c.Server = d.Str("server").Trim();
                    if (ValidBackpage(d.Str("backpage"))) c.Backpage = d.Str("backpage").Trim().TrimEnd('/');
                    // Missing, non-numeric or non-positive values keep the default port.
                    if (d.Long("chatPort") > 0) c.ChatPort = (int)d.Long("chatPort");
                    // A game path is kept only if its file name is nope_client.exe in any case:
                    // "C:\Games\NOPE_CLIENT.EXE" stays, "C:\Games\other.exe" becomes "".
                    c.Game = string.Equals(Path.GetFileName(d.Str("game").Trim()), "nope_client.exe", StringComparison.OrdinalIgnoreCase) ? d.Str("game").Trim() : "";
                    if (d.Str("language").Length > 0) c.Language = d.Str("language");
                    c.GameArgs = d.Str("gameArgs");
                    // Without an explicit "update" key, updates are on only when no game path was
                    // configured.
                    c.Update = d.ContainsKey("update") ? d.Bool("update") : c.Game.Length == 0;
                }
            }
            catch (Exception) { }
            return c;
        }

        public static bool ValidServer(string v)
        {
            v = (v ?? "").Trim();
            int i = v.LastIndexOf(':');
            if (i <= 0 || v.Contains("://") || v.Contains("/") || v.Contains(" ")) return false;
            int port;
            if (!int.TryParse(v.Substring(i + 1), out port) || port < 1 || port > 65535) return false;
            return !Placeholder(v.Substring(0, i));
        }

        public static bool ValidBackpage(string v)
        {
            v = (v ?? "").Trim();
            Uri u;
            // Only absolute http or https URLs pass, and their host must not look like a
            // placeholder.
            if (!Uri.TryCreate(v, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http")) return false;
            return !Placeholder(u.Host);
        }

        private static bool Placeholder(string host)
        {
            // Lowercasing first catches "EXAMPLE" as well; an empty host counts as a placeholder.
            host = host.ToLowerInvariant();
            return host.Length == 0 || host.Contains("example") || host.Contains("your.domain") ||
                   host.Contains("yourdomain") || host.EndsWith(".invalid") || host.EndsWith(".test") ||
                   host.Contains("<") || host.Contains("{");
        }

        public string GameExe()
        {
            // Candidates are tried in order: the configured path, then the executable beside the
            // launcher, then in its game subfolder; relative paths are resolved against Dir, the
            // first existing file wins, and null means none was found.
            foreach (var cand in new[] { Game, Path.Combine(Dir, "nope_client.exe"), Path.Combine(Dir, "game", "nope_client.exe") })
            {
                if (string.IsNullOrEmpty(cand)) continue;
                var p = Path.IsPathRooted(cand) ? cand : Path.Combine(Dir, cand);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        public string ServerHost => Server.Contains(":") ? Server.Substring(0, Server.LastIndexOf(':')) : Server;

        // Keep your account (used by login) in the install directory
        private static string AccountFile => Path.Combine(Dir, "account.dat");

        // Store account name and password, protected by Windows data protection
        public static void Remember(string name, string password)
        {
            try
            {
                // Remembered splits at the first newline, so a name containing a newline would be
                // cut; the password may contain one.
                var plain = Encoding.UTF8.GetBytes(name + "\n" + password);
                File.WriteAllBytes(AccountFile, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception) { }
        }

        // Retrieve your account (used by login)
        public static (string name, string password)? Remembered()
        {
            try
            {
                if (!File.Exists(AccountFile)) return null;
                var text = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(AccountFile), Entropy, DataProtectionScope.CurrentUser));
                int sep = text.IndexOf('\n');
                // A file with no newline, or an empty name before it, counts as nothing
                // remembered.
                return sep <= 0 ? ((string, string)?)null : (text.Substring(0, sep), text.Substring(sep + 1));
            }
            catch (Exception) { return null; }
        }

        public static void Forget()
        {
            try { File.Delete(AccountFile); } catch (Exception) { }
        }
    }
}
