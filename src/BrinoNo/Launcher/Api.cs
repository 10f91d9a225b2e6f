/*
 * Sends JSON requests to the account backend and folds every reply into one Result holding a
 * success flag, a message for the user, the reply's data object and the elapsed milliseconds. Each
 * public endpoint method is a thin call into SendAsync; the authenticated ones send UserId and
 * Session as headers, so SetSession has to run after a successful login or PilotAsync, TicketAsync
 * and LogoutAsync go out with user 0 and an empty session. JsonExtensions reads fields from the
 * serializer's loose dictionaries and returns defaults instead of throwing on missing or mistyped
 * keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BrinoNo.Launcher
{
    // The account bridge is HTTPS JSON on the backpage.
    public sealed class Api
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly HttpClient _http;
        private readonly string _base;

        public int UserId { get; private set; }
        public string Session { get; private set; } = "";

        public Api(string baseUrl)
        {
            // OR-ing adds TLS 1.2 to the protocols already enabled rather than replacing them, and
            // the setting is process-wide, so it affects every connection the launcher opens.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            _base = baseUrl.TrimEnd('/');
            // A hung request ends as a TaskCanceledException after 12 seconds, which SendAsync
            // reports as an unreachable server.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("BrinoNoLauncher/2.0");
        }

        /// <summary>
        /// A null session is stored as "" so Session stays non-null for the header in SendAsync.
        /// </summary>
        public void SetSession(int userId, string session) { UserId = userId; Session = session ?? ""; }
        public void ClearSession() { UserId = 0; Session = ""; }

        /// <summary>
        /// On every path where Ok is false, Message is non-empty; Data starts empty and is only
        /// replaced by a non-null dictionary, so callers can read it without a null check.
        /// </summary>
        public sealed class Result
        {
            public bool Ok;
            public string Message = "";
            public Dictionary<string, object> Data = new Dictionary<string, object>();
            public long Ms;
        }

        private async Task<Result> SendAsync(HttpMethod method, string path, object body, bool auth)
        {
            var r = new Result();
            var sw = Stopwatch.StartNew();
            try
            {
                using (var req = new HttpRequestMessage(method, _base + path))
                {
                    if (auth)
                    {
                        req.Headers.Add("X-Nope-User", UserId.ToString());
                        req.Headers.Add("X-Nope-Session", Session);
                    }
                    // A null body sends no content at all; LogoutAsync passes an empty object
                    // instead, which serializes to "{}".
                    if (body != null) req.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        r.Ms = sw.ElapsedMilliseconds;
                        // The 401 check comes before parsing, so an expired session gets this
                        // message whatever the body contains.
                        if (resp.StatusCode == HttpStatusCode.Unauthorized) { r.Message = "Your login has expired. Please log in again."; return r; }
                        // A reply that is valid JSON but not an object, such as an array, gives
                        // null here; parse errors of the exception types listed in the catch are
                        // reported as an unreachable server.
                        var obj = Json.DeserializeObject(text) as Dictionary<string, object>;
                        if (obj == null) { r.Message = "The server sent an invalid answer."; return r; }
                        // Only a real boolean counts: "ok": true succeeds, while "ok": "true" or
                        // "ok": 1 is treated as failure.
                        r.Ok = obj.TryGetValue("ok", out var ok) && ok is bool b && b;
                        if (obj.TryGetValue("message", out var m) && m is string ms) r.Message = ms;
                        if (obj.TryGetValue("data", out var d) && d is Dictionary<string, object> dd)
                        {
                            r.Data = dd;
                            // The top-level message wins; data.message is used only when the
                            // top-level one is missing or empty.
                            if (r.Message.Length == 0 && dd.TryGetValue("message", out var dm) && dm is string dms) r.Message = dms;
                        }
                        // Any status other than 401 is not inspected; success depends only on the
                        // "ok" field.
                        if (!r.Ok && r.Message.Length == 0) r.Message = "Something went wrong.";
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is WebException || e is ArgumentException || e is InvalidOperationException)
            { r.Ms = sw.ElapsedMilliseconds; r.Message = "The server is not reachable. Please check your connection."; }
            return r;
        }

        public Task<Result> StatusAsync() => SendAsync(HttpMethod.Get, "/api/status", null, false);
        public Task<Result> LoginAsync(string name, string password) =>
            SendAsync(HttpMethod.Post, "/api/auth/login", new { name, password }, false);
        public Task<Result> RegisterAsync(string name, string password, string email, int faction) =>
            SendAsync(HttpMethod.Post, "/api/auth/register", new { name, password, email, faction }, false);
        public Task<Result> PilotAsync() => SendAsync(HttpMethod.Get, "/api/auth/pilot", null, true);
        public Task<Result> TicketAsync(string version) => SendAsync(HttpMethod.Post, "/api/auth/ticket", new { version }, true);
        public Task<Result> LogoutAsync() => SendAsync(HttpMethod.Post, "/api/auth/logout", new { }, true);
    }

    // Tiny accessors over the serializer's loose dictionaries.
    public static class JsonExtensions
    {
        /// <summary>
        /// A null dictionary yields null, so chains such as d.Obj("a").Str("b") return "" when "a"
        /// is missing.
        /// </summary>
        public static object Get(this Dictionary<string, object> d, string k)
        {
            object v; return d != null && d.TryGetValue(k, out v) ? v : null;
        }
        /// <summary>
        /// Non-string values are converted with ToString, so a numeric 5 reads as "5"; a missing
        /// key gives "".
        /// </summary>
        public static string Str(this Dictionary<string, object> d, string k) => Get(d, k) as string ?? Get(d, k)?.ToString() ?? "";
        public static long Long(this Dictionary<string, object> d, string k)
        {
            var v = Get(d, k);
            // Numbers and numeric strings convert; anything that fails, such as "abc", returns 0.
            try { return v == null ? 0 : Convert.ToInt64(v); } catch { return 0; }
        }
        public static bool Bool(this Dictionary<string, object> d, string k) => Get(d, k) is bool b && b;
        public static Dictionary<string, object> Obj(this Dictionary<string, object> d, string k) => Get(d, k) as Dictionary<string, object>;
        public static object[] Arr(this Dictionary<string, object> d, string k)
        {
            var v = Get(d, k);
            // The serializer returns JSON arrays as ArrayList; any other value or a missing key
            // gives an empty array that callers can iterate.
            if (v is ArrayList a) return a.ToArray();
            if (v is object[] o) return o;
            return new object[0];
        }
    }
}
