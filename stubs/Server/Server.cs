// Stand-in for the game's launcher server, which can't be had here. It serves what the launcher
// calls, from a data folder: the game files under files/ (hashed as they are served), news.json and
// events.json when present, and pilots.json and avatars/ that it keeps itself. Accounts, sessions,
// profiles, rankings and the Discord link are its own small working versions.
// Usage: JaldaLix.StubServer PORT DATA-FOLDER [-gated]   (-gated: files need a linked Discord member)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JaldaLix.Launcher;

namespace JaldaLix.Stubs
{
    public sealed class StubServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _data;
        private readonly bool _gated;
        private readonly Store _store;
        private readonly Dictionary<string, int> _links = new Dictionary<string, int>();

        public StubServer(int port, string data, bool gated)
        {
            _data = data;
            _gated = gated;
            Directory.CreateDirectory(Path.Combine(data, "files"));
            _store = Json.ReadFile<Store>(Path.Combine(data, "pilots.json")) ?? new Store();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            new StubServer(int.Parse(args[0]), args[1], args.Contains("-gated")).Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop() => _listener.Close();

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.TrimStart('/');
                var method = request.HttpMethod;
                lock (_store) Route(context, method, path);
            }
            catch (Exception e)
            {
                Reply(response, 500, new Failure { Error = e.Message });
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private void Route(HttpListenerContext context, string method, string path)
        {
            var request = context.Request;
            var response = context.Response;
            var me = Caller(request);
            var files = Path.Combine(_data, "files");
            var site = request.Url.GetLeftPart(UriPartial.Authority) + "/";
            var mayDownload = !_gated || (me != null && me.Member);

            if (method == "GET" && path == "api/launcher/manifest")
            {
                var list = GameFiles();
                var launcher = Path.Combine(_data, "launcher.exe");
                Reply(response, 200, new Manifest
                {
                    Version = Version(list),
                    Online = Online(),
                    News = Json.ReadFile<List<NewsItem>>(Path.Combine(_data, "news.json")) ?? new List<NewsItem>(),
                    Files = list,
                    Launcher = File.Exists(launcher) ? Entry(launcher, "launcher") : null,
                    FilesRequireAuth = _gated,
                });
            }
            else if (method == "GET" && path == "api/launcher/version")
                Reply(response, 200, new BuildVersion { Version = Version(GameFiles()), Online = Online() });
            else if (method == "GET" && path == "api/launcher/launcher" && File.Exists(Path.Combine(_data, "launcher.exe")))
                SendFile(response, Path.Combine(_data, "launcher.exe"));
            else if (method == "GET" && path.StartsWith("api/launcher/files/"))
            {
                var file = Inside(files, Uri.UnescapeDataString(path.Substring("api/launcher/files/".Length)));
                if (!mayDownload) Reply(response, 403, new Failure { Error = "Link a member of our Discord first." });
                else if (file == null || !File.Exists(file)) Reply(response, 404, new Failure { Error = "No such file." });
                else SendFile(response, file);
            }
            else if (method == "POST" && path == "api/launcher/bundle")
            {
                var wanted = Read<BundleRequest>(request)?.Files ?? new List<string>();
                var found = wanted.Select(name => Inside(files, name)).ToList();
                if (!mayDownload) { Reply(response, 403, new Failure { Error = "Link a member of our Discord first." }); return; }
                if (found.Any(f => f == null || !File.Exists(f))) { Reply(response, 400, new Failure { Error = "No such file." }); return; }
                // Each entry: 2-byte name length, UTF-8 name, 8-byte content length, content (little-endian).
                response.ContentType = "application/octet-stream";
                var output = response.OutputStream;
                for (var i = 0; i < wanted.Count; i++)
                {
                    var name = Encoding.UTF8.GetBytes(wanted[i]);
                    var content = File.ReadAllBytes(found[i]);
                    output.Write(BitConverter.GetBytes((ushort)name.Length), 0, 2);
                    output.Write(name, 0, name.Length);
                    output.Write(BitConverter.GetBytes((long)content.Length), 0, 8);
                    output.Write(content, 0, content.Length);
                }
            }
            else if (method == "POST" && path == "api/auth/register")
            {
                var form = Read<Credentials>(request);
                if (form == null || form.Username.Trim().Length < 3 || form.Username.Length > 20 || form.Password.Length < 8)
                    Reply(response, 400, new Failure { Error = "A name of 3 to 20 characters and a password of at least 8 are needed." });
                else if (form.Faction < 1 || form.Faction > 3)
                    Reply(response, 400, new Failure { Error = "Choose a company." });
                else if (Find(form.Username) != null)
                    Reply(response, 409, new Failure { Error = "That name is taken." });
                else
                {
                    var pilot = new Pilot
                    {
                        Id = ++_store.LastId, Login = form.Username.Trim(), Name = form.Username.Trim(), Company = form.Faction,
                        Since = DateTime.UtcNow.ToString("yyyy-MM-dd"), Ship = "Phoenix",
                    };
                    SetPassword(pilot, form.Password);
                    _store.Pilots.Add(pilot);
                    Reply(response, 200, NewSession(pilot));
                }
            }
            else if (method == "POST" && path == "api/auth/login")
            {
                var form = Read<Credentials>(request);
                var pilot = form == null ? null : _store.Pilots.FirstOrDefault(p => Same(p.Login, form.Username));
                if (pilot == null || !Matches(pilot, form.Password))
                    Reply(response, 401, new Failure { Error = "Wrong name or password." });
                else Reply(response, 200, NewSession(pilot));
            }
            else if (me == null && (path.StartsWith("api/auth/") || path.StartsWith("api/pilot") || path.StartsWith("api/rankings") || path.StartsWith("api/discord/")))
                Reply(response, 401, new Failure { Error = "You are not logged in." });
            else if (method == "POST" && path == "api/auth/password")
            {
                var form = Read<PasswordChange>(request);
                if (form == null || !Matches(me, form.Current))
                    Reply(response, 403, new Failure { Error = "The current password is wrong." });
                else if (form.Password.Length < 8)
                    Reply(response, 400, new Failure { Error = "The new password needs at least 8 characters." });
                else
                {
                    // Every other session ends with the old password.
                    SetPassword(me, form.Password);
                    me.Sessions.Clear();
                    Reply(response, 200, NewSession(me));
                }
            }
            else if (method == "GET" && path == "api/pilot")
                Reply(response, 200, Profile(me));
            else if (method == "POST" && path == "api/pilot/name")
            {
                var name = (Read<Rename>(request)?.Name ?? "").Trim();
                if (me.RenameAfter != null && DateTime.UtcNow < DateTime.Parse(me.RenameAfter))
                    Reply(response, 409, new Failure { Error = "One change every 7 days." });
                else if (name.Length < 3 || name.Length > 20)
                    Reply(response, 400, new Failure { Error = "A name needs 3 to 20 characters." });
                else if (_store.Pilots.Any(p => p != me && (Same(p.Name, name) || Same(p.Login, name))))
                    Reply(response, 409, new Failure { Error = "That name is taken." });
                else
                {
                    me.Name = name;
                    me.RenameAfter = DateTime.UtcNow.AddDays(7).ToString("yyyy-MM-dd");
                    Save();
                }
            }
            else if (method == "POST" && path == "api/pilot/avatar")
            {
                var bytes = ReadBytes(request);
                if (bytes.Length > 2 << 20) Reply(response, 413, new Failure());
                else if (bytes.Length < 8 || bytes[0] != 0x89 || bytes[1] != (byte)'P' || bytes[2] != (byte)'N' || bytes[3] != (byte)'G')
                    Reply(response, 400, new Failure { Error = "That is not a PNG picture." });
                else
                {
                    Directory.CreateDirectory(Path.Combine(_data, "avatars"));
                    File.WriteAllBytes(Path.Combine(_data, "avatars", me.Id + ".png"), bytes);
                    me.Avatar = DateTime.UtcNow.Ticks;
                    Save();
                }
            }
            else if (method == "DELETE" && path == "api/pilot/avatar")
            {
                File.Delete(Path.Combine(_data, "avatars", me.Id + ".png"));
                me.Avatar = 0;
                Save();
            }
            else if (method == "GET" && path.StartsWith("api/pilot/") && path.EndsWith("/avatar"))
            {
                var file = Path.Combine(_data, "avatars", path.Split('/')[2] + ".png");
                if (File.Exists(file)) SendFile(response, file);
                else Reply(response, 404, new Failure { Error = "No picture." });
            }
            else if (method == "GET" && path == "api/rankings")
            {
                var by = request.QueryString["by"] ?? "points";
                int.TryParse(request.QueryString["company"], out var company);
                var entries = Order(by).Where(p => company == 0 || p.Company == company)
                    .Select((p, i) => new RankingEntry
                    {
                        Position = i + 1, Id = p.Id, Name = p.Name, Company = p.Company, Rank = Rank(p), Level = Level(p.Experience).Level,
                        Value = Value(p, by),
                    }).ToList();
                Reply(response, 200, new Ranking
                {
                    Company = company, By = by, Total = entries.Count,
                    You = entries.FirstOrDefault(e => e.Id == me.Id), Entries = entries.Take(100).ToList(),
                });
            }
            else if (method == "GET" && path == "api/events")
                Reply(response, 200, Json.ReadFile<EventList>(Path.Combine(_data, "events.json")) ?? new EventList());
            else if (method == "GET" && path == "api/discord/status")
                Reply(response, 200, new DiscordStatus
                {
                    Required = _gated, Linked = me.Discord.Length > 0, Member = me.Member, Name = me.Discord, Invite = site + "discord/invite",
                });
            else if (method == "POST" && path == "api/discord/link")
            {
                var state = Token();
                _links[state] = me.Id;
                Reply(response, 200, new LinkStart { Url = site + "discord/authorize?state=" + state });
            }
            else if (method == "GET" && path == "discord/authorize" && _links.TryGetValue(request.QueryString["state"] ?? "", out var id))
            {
                // Stands for Discord's consent page: opening it links the pilot and makes them a member.
                _links.Remove(request.QueryString["state"]);
                var pilot = _store.Pilots.First(p => p.Id == id);
                pilot.Discord = pilot.Name.ToLowerInvariant();
                pilot.Member = true;
                Save();
                Page(response, "Linked with " + pilot.Discord + ". Go back to the launcher.");
            }
            else if (method == "GET" && path == "discord/invite")
                Page(response, "This stands for the invitation to the server's Discord.");
            else Reply(response, 404, new Failure { Error = "Not found." });
        }

        // ---- pilots ----

        private Pilot Caller(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ")) return null;
            var parts = header.Substring(7).Split(new[] { '.' }, 2);
            var pilot = parts.Length == 2 ? _store.Pilots.FirstOrDefault(p => p.Id.ToString() == parts[0] && p.Sessions.Contains(parts[1])) : null;
            if (pilot != null) pilot.Seen = DateTime.UtcNow.Ticks;
            return pilot;
        }

        private Pilot Find(string name) => _store.Pilots.FirstOrDefault(p => Same(p.Login, name) || Same(p.Name, name));

        private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        private static void SetPassword(Pilot pilot, string password)
        {
            pilot.Salt = Token();
            pilot.Hash = Hash(password, pilot.Salt);
        }

        private static bool Matches(Pilot pilot, string password) => pilot.Hash == Hash(password ?? "", pilot.Salt);

        private static string Hash(string password, string salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), 10000))
                return Convert.ToBase64String(kdf.GetBytes(32));
        }

        private Session NewSession(Pilot pilot)
        {
            var token = Token();
            pilot.Sessions.Add(token);
            pilot.Seen = DateTime.UtcNow.Ticks;
            Save();
            return new Session { UserId = pilot.Id, SessionToken = token };
        }

        private static string Token()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private int Online() => _store.Pilots.Count(p => DateTime.UtcNow.Ticks - p.Seen < TimeSpan.FromMinutes(5).Ticks);

        private static double Value(Pilot p, string by) =>
            by == "experience" ? p.Experience : by == "honor" ? p.Honor : by == "aliens" ? p.Aliens : by == "pilots" ? p.Pilots
            : Math.Floor(p.Experience / 100000 + p.Honor / 100 + p.Aliens * 2 + p.Pilots * 10);

        private IEnumerable<Pilot> Order(string by) => _store.Pilots.OrderByDescending(p => Value(p, by)).ThenBy(p => p.Id);

        private int Position(Pilot pilot, string by) => Order(by).ToList().IndexOf(pilot) + 1;

        /// <summary>Ranks 1 to 20 by the share of pilots with fewer rank points.</summary>
        private int Rank(Pilot pilot) =>
            1 + (int)(19.0 * (_store.Pilots.Count - Position(pilot, "points")) / Math.Max(1, _store.Pilots.Count - 1));

        /// <summary>Level 1 starts at 0 EP, level 2 at 10,000, and each level after needs twice the one before.</summary>
        private static (int Level, long From, long To) Level(double experience)
        {
            long from = 0, to = 10000;
            var level = 1;
            for (; experience >= to && level < 32; level++) { from = to; to *= 2; }
            return (level, from, level < 32 ? to : 0);
        }

        private PilotProfile Profile(Pilot p)
        {
            var (level, from, to) = Level(p.Experience);
            var rank = Rank(p);
            return new PilotProfile
            {
                Id = p.Id, Name = p.Name, Login = p.Login, Company = p.Company, Rank = rank, RankName = "Rank " + rank,
                Level = level, LevelFrom = from, LevelTo = to, Experience = p.Experience, Honor = p.Honor, Aliens = p.Aliens,
                Pilots = p.Pilots, Deaths = p.Deaths, Credits = p.Credits, Uridium = p.Uridium, RankPoints = Value(p, "points"),
                Ship = p.Ship, Since = p.Since, Online = true, Avatar = p.Avatar, Discord = p.Discord, RenameAfter = p.RenameAfter ?? "",
                Total = _store.Pilots.Count,
                Positions = new Positions
                {
                    Points = Position(p, "points"), Experience = Position(p, "experience"), Honor = Position(p, "honor"),
                    Aliens = Position(p, "aliens"), Pilots = Position(p, "pilots"),
                },
            };
        }

        private void Save() => Json.WriteFile(Path.Combine(_data, "pilots.json"), _store);

        // ---- files ----

        private List<FileEntry> GameFiles()
        {
            var root = Path.Combine(_data, "files");
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Entry(f, f.Substring(root.Length + 1).Replace('\\', '/'))).ToList();
        }

        private static FileEntry Entry(string file, string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
                return new FileEntry { Path = path, Size = stream.Length, Sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") };
        }

        /// <summary>The game's version: the first 12 hex digits of a hash over every file's path and hash.</summary>
        private static string Version(List<FileEntry> files)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", files.Select(f => f.Path + " " + f.Sha256)))))
                    .Replace("-", "").Substring(0, 12);
        }

        /// <summary>The file under root that a relative path names; null when it would leave root.</summary>
        private static string Inside(string root, string relative)
        {
            var full = Path.GetFullPath(Path.Combine(root, relative));
            return full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar) ? full : null;
        }

        // ---- http ----

        private static T Read<T>(HttpListenerRequest request) where T : class
        {
            try { return Json.Read<T>(new MemoryStream(ReadBytes(request))); }
            catch (SerializationException) { return null; }
        }

        private static byte[] ReadBytes(HttpListenerRequest request)
        {
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        private static void Reply<T>(HttpListenerResponse response, int status, T value)
        {
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            var settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
            using (var buffer = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T), settings).WriteObject(buffer, value);
                response.OutputStream.Write(buffer.ToArray(), 0, (int)buffer.Length);
            }
        }

        private static void SendFile(HttpListenerResponse response, string file)
        {
            var bytes = File.ReadAllBytes(file);
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static void Page(HttpListenerResponse response, string text)
        {
            var bytes = Encoding.UTF8.GetBytes("<!doctype html><title>Discord</title><p>" + WebUtility.HtmlEncode(text) + "</p>");
            response.ContentType = "text/html; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // ---- data ----

        [DataContract]
        public sealed class Store
        {
            [DataMember(Name = "lastId")] public int LastId;
            [DataMember(Name = "pilots")] public List<Pilot> Pilots = new List<Pilot>();
        }

        /// <summary>A pilot as the stand-in keeps it; the game would change the numbers.</summary>
        [DataContract]
        public sealed class Pilot
        {
            [DataMember(Name = "id")] public int Id;
            [DataMember(Name = "login")] public string Login = "";
            [DataMember(Name = "name")] public string Name = "";
            [DataMember(Name = "salt")] public string Salt = "";
            [DataMember(Name = "hash")] public string Hash = "";
            [DataMember(Name = "sessions")] public List<string> Sessions = new List<string>();
            [DataMember(Name = "seen")] public long Seen;
            [DataMember(Name = "company")] public int Company;
            [DataMember(Name = "since")] public string Since = "";
            [DataMember(Name = "renameAfter")] public string RenameAfter;
            [DataMember(Name = "ship")] public string Ship = "";
            [DataMember(Name = "experience")] public double Experience;
            [DataMember(Name = "honor")] public double Honor;
            [DataMember(Name = "aliens")] public int Aliens;
            [DataMember(Name = "pilots")] public int Pilots;
            [DataMember(Name = "deaths")] public int Deaths;
            [DataMember(Name = "credits")] public long Credits;
            [DataMember(Name = "uridium")] public long Uridium;
            [DataMember(Name = "avatar")] public long Avatar;
            [DataMember(Name = "discord")] public string Discord = "";
            [DataMember(Name = "member")] public bool Member;
        }

        [DataContract]
        private sealed class Credentials
        {
            [DataMember(Name = "username")] public string Username = "";
            [DataMember(Name = "password")] public string Password = "";
            [DataMember(Name = "faction")] public int Faction;
        }

        [DataContract]
        private sealed class PasswordChange
        {
            [DataMember(Name = "current")] public string Current = "";
            [DataMember(Name = "password")] public string Password = "";
        }

        [DataContract]
        private sealed class Rename
        {
            [DataMember(Name = "name")] public string Name = "";
        }

        [DataContract]
        private sealed class BundleRequest
        {
            [DataMember(Name = "files")] public List<string> Files = new List<string>();
        }

        [DataContract]
        private sealed class Session
        {
            [DataMember(Name = "userId")] public int UserId;
            [DataMember(Name = "sessionToken")] public string SessionToken = "";
        }

        [DataContract]
        private sealed class LinkStart
        {
            [DataMember(Name = "url")] public string Url = "";
        }

        [DataContract]
        private sealed class Failure
        {
            [DataMember(Name = "error", EmitDefaultValue = false)] public string Error;
        }
    }
}
