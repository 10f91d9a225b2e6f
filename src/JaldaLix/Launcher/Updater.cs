using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JaldaLix.Launcher
{
    /// <summary>Everything the launcher does, in one place: talk to the server, keep the game folder
    /// in step with the manifest, and start the game. Keeping this away from the user interface makes the
    /// download and the patching, the two parts that touch the user's disk, readable on their own.</summary>
    public sealed class Updater : IDisposable
    {
        /// <summary>Where the game lives, next to the launcher.</summary>
        public const string GameFolder = "game";
        public const string GameExe = "BrinoNo.exe";

        private const int Parallel = 8;   // downloads in flight at once
        private const int Attempts = 3;   // tries per file before giving up
        private const long SmallFile = 256 * 1024;          // up to here a file travels in a bundle
        private const long BundleBytes = 8L * 1024 * 1024;  // a bundle never carries more than this
        private const int BundleFiles = 500;                // nor this many files

        private bool _noBundles;   // an older server answers 404, so stop asking for them

        /// <summary>Files the launcher keeps in the game folder that cleanup must not delete.</summary>
        private static readonly string[] Keep = { "server.json", ".files.json", ".update.lock" };

        private readonly HttpClient _http;
        private readonly LauncherConfig _config;

        public string BaseDirectory { get; }
        public string GameDirectory => Path.Combine(BaseDirectory, GameFolder);

        public Updater(LauncherConfig config, string baseDirectory)
        {
            _config = config;
            BaseDirectory = baseDirectory;

            var address = new Uri(config.Server);
            // Loopback addresses may use plain HTTP; every other server must use HTTPS.
            if (address.Scheme != Uri.UriSchemeHttps && !address.IsLoopback)
                throw new UpdateException("The server must use HTTPS: " + config.Server);

            // Hash returns upper-case hex with no dashes, the form Normalize produces, so the pin
            // check is an exact string comparison. An empty pin leaves the decision to the
            // operating system's chain check.
            var pin = Normalize(config.Pin);
            var handler = new HttpClientHandler
            {
                // With a pin the launcher does not ask the operating system for a verdict on the
                // certificate - the root store often has never heard of a self-signed certificate - it
                // compares the certificate itself.
                ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
                    cert != null && (pin.Length > 0
                        ? Hash(cert.GetRawCertData()) == pin
                        : errors == SslPolicyErrors.None),
            };
            // .NET offers two connections to each address, and a manifest plus eight downloads need more.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
            _http = new HttpClient(handler)
            {
                BaseAddress = new Uri(config.Server.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromMinutes(10),
            };
        }

        /// <summary>What a pin looks like written out, with colons, with spaces and in lower case;
        /// this reduces any of those spellings to plain upper-case hex.</summary>
        public static string Normalize(string pin)
        {
            // Null becomes empty. "ab:cd ef" becomes "ABCDEF".
            return (pin ?? "").Replace(":", "").Replace(" ", "").Trim().ToUpperInvariant();
        }

        private static string Hash(byte[] data)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        private static string HashFile(string path)
        {
            using var sha = SHA256.Create();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        // ---- server ----

        public async Task<Manifest> FetchManifestAsync(CancellationToken token)
        {
            using var response = await _http.GetAsync("api/launcher/manifest", token);
            // 503 is how the server signals that it is still preparing files, not a failure.
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                throw new ServerStartingException();
            if (!response.IsSuccessStatusCode)
                throw new UpdateException($"The server answered {(int)response.StatusCode}.");
            using var stream = await response.Content.ReadAsStreamAsync();
            return Json.Read<Manifest>(stream);
        }

        public async Task<BuildVersion> FetchVersionAsync(CancellationToken token)
        {
            using var response = await _http.GetAsync("api/launcher/version", token);
            // Any non-success answer yields null rather than an exception.
            if (!response.IsSuccessStatusCode) return null;
            using var stream = await response.Content.ReadAsStreamAsync();
            return Json.Read<BuildVersion>(stream);
        }

        // ---- launcher update ----

        /// <summary>The running launcher cannot overwrite its own file on Windows, so it is downloaded
        /// next to it, moved aside and the fresh copy moved in.</summary>
        public async Task<bool> UpdateSelfAsync(Manifest manifest, CancellationToken token)
        {
            // A manifest without a launcher hash never triggers a self-update.
            if (manifest.Launcher == null || string.IsNullOrEmpty(manifest.Launcher.Sha256)) return false;
            var self = Process.GetCurrentProcess().MainModule.FileName;
            if (HashFile(self) == manifest.Launcher.Sha256) return false;

            var fresh = self + ".new";
            // Without progress the download goes directly to the ".new" file, with no staging and
            // no byte count.
            await DownloadAsync("api/launcher/launcher", fresh, manifest.Launcher, null, token);

            var old = self + ".old";
            if (File.Exists(old)) File.Delete(old);   // left from the previous update
            // Windows lets a running executable be renamed but not overwritten. This rename is
            // what frees the name for the new copy.
            File.Move(self, old);
            File.Move(fresh, self);
            return true;
        }

        /// <summary>Removes the copy the previous build moved aside. It is still running a moment after
        /// it exits, so this runs at the next start; if its file is still held the delete fails
        /// quietly and the next start tries again.</summary>
        public static void CleanSelfUpdate()
        {
            try
            {
                var old = Process.GetCurrentProcess().MainModule.FileName + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        // ---- game ----

        /// <summary>Brings the game folder in step with the manifest: every file the folder does not
        /// already hold is downloaded, and anything left over is removed. The state file is what makes
        /// this fast in the common case - then a launch that changed nothing costs no hashing at all.</summary>
        public async Task UpdateGameAsync(Manifest manifest, Action<Progress> report, CancellationToken token)
        {
            Directory.CreateDirectory(GameDirectory);
            using var updateLock = Lock();

            var statePath = Path.Combine(GameDirectory, ".files.json");
            // A missing or unreadable state file means every present file gets hashed.
            var state = SafeRead(statePath) ?? new LocalState();
            var progress = new Progress { Stage = "check", TotalFiles = manifest.Files.Count };

            // Decide what needs doing without downloading anything yet.
            var queue = new List<FileEntry>();
            foreach (var file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                progress.Current = file.Path;
                progress.DoneFiles++;
                // Reports every 50 files during the check to keep calls to report down.
                if (progress.DoneFiles % 50 == 0) report(progress);

                var local = Local(file.Path);
                var info = new FileInfo(local);
                // A size that differs from the manifest means a download without hashing. The
                // state entry is left as it is and replaced once the download succeeds.
                if (!info.Exists || info.Length != file.Size)
                {
                    queue.Add(file);
                    continue;
                }
                // Hashing is the expensive part of an update check; a file that still carries the size
                // and the time of the last known copy has not been touched since, so it is not read again.
                if (!state.Files.TryGetValue(file.Path, out var known) || known.Size != info.Length || known.Ticks != info.LastWriteTimeUtc.Ticks)
                {
                    // The fresh hash is stored so the next check can skip this file.
                    known = new LocalFile { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Sha256 = HashFile(local) };
                    state.Files[file.Path] = known;
                }
                if (known.Sha256 != file.Sha256) queue.Add(file);
            }

            progress.Stage = "download";
            // DoneFiles is reused to count downloads.
            progress.DoneFiles = 0;
            progress.TotalFiles = queue.Count;
            progress.TotalBytes = queue.Sum(f => f.Size);
            report(progress);

            // Small files travel in bundles - with many files one request each is what makes updating
            // slow, not the bytes themselves. Large files keep their own request, where there is nothing to gain.
            var batches = new List<List<FileEntry>>();
            long batchBytes = 0;
            foreach (var file in queue.Where(f => f.Size <= SmallFile))
            {
                // A new bundle starts at 500 files or when 8 MiB would be exceeded. Example: 40
                // files of 256 KiB give one bundle of 32 (exactly 8 MiB) and one of 8. Every small
                // file fits, so no bundle is ever empty.
                if (batches.Count == 0 || batches[batches.Count - 1].Count >= BundleFiles || batchBytes + file.Size > BundleBytes)
                {
                    batches.Add(new List<FileEntry>());
                    batchBytes = 0;
                }
                batches[batches.Count - 1].Add(file);
                batchBytes += file.Size;
            }

            // Bundles come first, then large files. The jobs are wrapped as functions so nothing
            // starts until the gate allows it.
            var jobs = batches.Select<List<FileEntry>, Func<Task>>(b => () => DownloadBatchAsync(b))
                .Concat(queue.Where(f => f.Size > SmallFile)
                             .Select<FileEntry, Func<Task>>(f => () => DownloadAndRecord(f)))
                .ToList();

            var gate = new SemaphoreSlim(Parallel);
            // All tasks start at once, but each waits on the gate, so at most Parallel jobs run
            // together. The release sits in finally so a failed job frees its slot.
            var tasks = jobs.Select(async job =>
            {
                await gate.WaitAsync(token);
                try { await job(); }
                finally { gate.Release(); }
            }).ToList();

            async Task DownloadBatchAsync(List<FileEntry> files)
            {
                // Once a server has answered 404, no further bundle request is made and every file
                // goes one at a time.
                var done = _noBundles ? 0 : await DownloadBundleAsync(files, progress, f =>
                {
                    var info = new FileInfo(Local(f.Path));
                    // Jobs run in parallel, so the shared dictionary and counters are changed only
                    // under a lock. DoneBytes uses Interlocked instead. report can be called from
                    // several threads at once.
                    lock (state) state.Files[f.Path] = new LocalFile { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Sha256 = f.Sha256 };
                    lock (progress) { progress.DoneFiles++; progress.Current = f.Path; }
                    report(progress);
                }, token);

                // A server without the bundle route is older than the launcher: finish the rest one
                // file at a time instead of failing the update.
                foreach (var file in files.Skip(done))
                    await DownloadAndRecord(file);
            }

            async Task DownloadAndRecord(FileEntry file)
            {
                var local = Local(file.Path);
                // Each segment is escaped on its own, so the slashes stay separators. "data/my
                // file.pak" becomes "data/my%20file.pak".
                await DownloadAsync("api/launcher/files/" + string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString)), local, file, progress, token);
                var info = new FileInfo(local);
                lock (state) state.Files[file.Path] = new LocalFile { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Sha256 = file.Sha256 };
                lock (progress) { progress.DoneFiles++; progress.Current = file.Path; }
                report(progress);
            }

            try
            {
                // One failing job does not stop the others. WhenAll waits for all of them before
                // the state is written, then rethrows.
                await Task.WhenAll(tasks);
            }
            finally
            {
                // Kept whatever happened, so a connection that dies mid-way costs only what it lost.
                Json.WriteFile(statePath, state);
            }

            // Extra files only after everything wanted is in place, so a failed update never deletes
            // a working copy.
            progress.Stage = "clean";
            report(progress);
            // Case-insensitive, like Windows paths. Keep is matched with the default
            // case-sensitive comparison.
            var wanted = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(GameDirectory, "*", SearchOption.AllDirectories))
            {
                var relative = file.Substring(GameDirectory.Length + 1).Replace('\\', '/');
                // .staging is skipped here because it is removed as a whole below.
                if (wanted.Contains(relative) || Keep.Contains(relative) || relative.StartsWith(".staging/")) continue;
                // A file that cannot be deleted, because it is in use or read-only, stays, and so
                // does its state entry.
                try { File.Delete(file); state.Files.Remove(relative); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            var staging = Path.Combine(GameDirectory, ".staging");
            if (Directory.Exists(staging)) { try { Directory.Delete(staging, true); } catch (IOException) { } }

            // Written again so entries for deleted files are gone from the saved state.
            Json.WriteFile(statePath, state);
            progress.Stage = "done";
            report(progress);
        }

        private static LocalState SafeRead(string path)
        {
            try { return Json.ReadFile<LocalState>(path); }
            catch (Exception) { return null; }
        }

        /// <summary>Turns a manifest path into a full path and refuses anything that stepped outside
        /// the game folder. The manifest comes from the server, and a launcher that trusted a path
        /// would let it write anywhere it likes.</summary>
        private string Local(string relative)
        {
            var full = Path.GetFullPath(Path.Combine(GameDirectory, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The separator is appended so a sibling folder sharing the prefix does not pass. With
            // the game folder at C:\x\game, "../game2/a" resolves to C:\x\game2\a, which fails
            // here. A path that resolves to the game folder itself also fails.
            if (!full.StartsWith(GameDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("Refusing a path outside the game folder: " + relative);
            return full;
        }

        /// <summary>Downloads to a file of its own and only moves it into place once the response is
        /// complete and the hash matches. The game can never start from a half-written exe, and a file
        /// that did not download is still the old one, so the next launch repairs it instead of losing
        /// it.</summary>
        private async Task DownloadAsync(string url, string target, FileEntry entry, Progress progress, CancellationToken token)
        {
            // A self-update passes no progress and writes straight to its target, which is already
            // a scratch file beside the launcher. Game files are written under .staging at the
            // same relative path. This assumes the target came from Local, so it starts with the
            // game folder and a separator.
            var staging = progress == null ? target : Path.Combine(GameDirectory, ".staging", target.Substring(GameDirectory.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(staging));

            for (var attempt = 1; ; attempt++)
            {
                long counted = 0;
                try
                {
                    using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new UpdateException($"{entry.Path}: server answered {(int)response.StatusCode}");

                        // The hash is taken while the file is written, not in a second pass over it.
                        using (var sha = SHA256.Create())
                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                        {
                            var buffer = new byte[64 * 1024];
                            int n;
                            while ((n = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                            {
                                sha.TransformBlock(buffer, 0, n, null, 0);
                                await output.WriteAsync(buffer, 0, n, token);
                                counted += n;
                                if (progress != null) Interlocked.Add(ref progress.DoneBytes, n);
                            }
                            sha.TransformFinalBlock(buffer, 0, 0);
                            var hash = BitConverter.ToString(sha.Hash).Replace("-", "");
                            // Both the byte count and the hash must match the manifest. Hashes are
                            // compared as upper-case hex with exact case.
                            if (counted != entry.Size || hash != entry.Sha256)
                                throw new UpdateException(entry.Path + ": the download does not match the server's checksum");
                        }
                    }
                    if (staging != target)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // File.Move on .NET Framework will not overwrite, so the old copy is
                        // removed first.
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(staging, target);
                    }
                    return;
                }
                catch (Exception ex) when (attempt < Attempts && !token.IsCancellationRequested &&
                                           (ex is IOException || ex is HttpRequestException || ex is UpdateException))
                {
                    // Takes back the bytes of the failed attempt, so DoneBytes does not count the
                    // same file twice.
                    if (progress != null) Interlocked.Add(ref progress.DoneBytes, -counted);
                    await Task.Delay(1000 * attempt, token);
                }
            }
        }

        /// <summary>Takes several small files down in one response. Every file is still written through
        /// its own staging file and only moved into place once its hash has matched, and a retry asks
        /// only for the files not yet finished - a connection dying in the middle of a bundle must not
        /// cost the files already written.</summary>
        /// <returns>How many files from the front of the list were finished. Zero means the server
        /// could not serve a bundle at all, and the caller must fall back to one file at a time.</returns>
        private async Task<int> DownloadBundleAsync(List<FileEntry> files, Progress progress, Action<FileEntry> done, CancellationToken token)
        {
            // Kept across attempts, so a retry asks only for files.Skip(next) and the returned
            // count covers every file finished in all attempts.
            int next = 0;
            var header = new byte[8];
            var buffer = new byte[64 * 1024];
            for (var attempt = 1; ; attempt++)
            {
                long counted = 0;
                try
                {
                    var body = "{\"files\":[" + string.Join(",",
                        files.Skip(next).Select(f => "\"" + Json.Escape(f.Path) + "\"")) + "]}";
                    using (var request = new HttpRequestMessage(HttpMethod.Post, "api/launcher/bundle"))
                    {
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                        {
                            // An older server has no bundle route: one answer for the whole batch, so
                            // it is remembered and the caller falls back to per-file downloads.
                            if (next == 0 && (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.MethodNotAllowed))
                            {
                                _noBundles = true;
                                return 0;
                            }
                            if (!response.IsSuccessStatusCode)
                                throw new UpdateException($"bundle: server answered {(int)response.StatusCode}");

                            using (var input = await response.Content.ReadAsStreamAsync())
                            {
                                while (next < files.Count)
                                {
                                    var file = files[next];
                                    // Each entry is a 2-byte name length, the UTF-8 name, an
                                    // 8-byte content length and then the content. Both numbers are
                                    // read in the machine's byte order, little-endian on Windows.
                                    // Entries must come in the order the names were sent, because
                                    // each one is checked against files[next].
                                    await ReadExactlyAsync(input, header, 2, token);
                                    var nameLength = BitConverter.ToUInt16(header, 0);
                                    var name = new byte[nameLength];
                                    await ReadExactlyAsync(input, name, nameLength, token);
                                    await ReadExactlyAsync(input, header, 8, token);
                                    var length = BitConverter.ToInt64(header, 0);
                                    if (Encoding.UTF8.GetString(name) != file.Path || length != file.Size)
                                        throw new UpdateException(file.Path + ": the bundle does not match the server's file list");

                                    var target = Local(file.Path);
                                    var staging = Path.Combine(GameDirectory, ".staging", target.Substring(GameDirectory.Length + 1));
                                    Directory.CreateDirectory(Path.GetDirectoryName(staging));
                                    using (var sha = SHA256.Create())
                                    using (var output = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                                    {
                                        var left = length;
                                        while (left > 0)
                                        {
                                            // Reads are capped at what is left of this file so
                                            // they never consume the next entry's header.
                                            var n = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, left), token);
                                            if (n == 0) throw new IOException("the bundle ended early");
                                            sha.TransformBlock(buffer, 0, n, null, 0);
                                            await output.WriteAsync(buffer, 0, n, token);
                                            left -= n;
                                            counted += n;
                                            Interlocked.Add(ref progress.DoneBytes, n);
                                        }
                                        sha.TransformFinalBlock(buffer, 0, 0);
                                        if (BitConverter.ToString(sha.Hash).Replace("-", "") != file.Sha256)
                                            throw new UpdateException(file.Path + ": the download does not match the server's checksum");
                                    }
                                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                                    if (File.Exists(target)) File.Delete(target);
                                    File.Move(staging, target);
                                    // Once a file is moved into place its bytes stay counted, so a
                                    // later failure takes back only the file that was cut off.
                                    counted = 0;
                                    done(file);
                                    next++;
                                }
                            }
                        }
                    }
                    // Reached only when every file in the list has been written.
                    return files.Count;
                }
                catch (Exception ex) when (attempt < Attempts && !token.IsCancellationRequested &&
                                           (ex is IOException || ex is HttpRequestException || ex is UpdateException))
                {
                    Interlocked.Add(ref progress.DoneBytes, -counted);
                    await Task.Delay(1000 * attempt, token);
                }
            }
        }

        /// <summary>Fills the buffer completely; a stream is not obliged to return what was asked for.</summary>
        private static async Task ReadExactlyAsync(Stream input, byte[] buffer, int count, CancellationToken token)
        {
            int read = 0;
            while (read < count)
            {
                var n = await input.ReadAsync(buffer, read, count - read, token);
                if (n == 0) throw new IOException("the bundle ended early");
                read += n;
            }
        }

        /// <summary>One update at a time on this folder: the file stays open and locked until the
        /// returned stream is disposed.</summary>
        private IDisposable Lock()
        {
            try
            {
                // FileShare.None makes a second opener fail with IOException. The file is listed
                // in Keep so cleanup leaves it.
                return new FileStream(Path.Combine(GameDirectory, ".update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                throw new UpdateException(Lang.T("Another launcher is updating the game right now."));
            }
        }

        /// <summary>Removes the record of what is in the game folder, so the next update hashes every
        /// file again.</summary>
        public void ForgetLocalState()
        {
            var path = Path.Combine(GameDirectory, ".files.json");
            if (File.Exists(path)) File.Delete(path);
        }

        // ---- login ----

        internal HttpClient Http => _http;

        public Process StartGame(string sessionJson, string arguments = "")
        {
            var exe = Path.Combine(GameDirectory, GameExe);
            if (!File.Exists(exe)) throw new UpdateException(Lang.T("The game is not installed yet."));

            // Rewritten on every start, so the game always follows the launcher's server setting.
            File.WriteAllText(Path.Combine(GameDirectory, "server.json"),
                "{ \"server\": \"" + Json.Escape(_config.Server) + "\", \"pin\": \"" + Json.Escape(Normalize(_config.Pin)) + "\" }");

            // EnvironmentVariables only reach the child when UseShellExecute is false.
            var start = new ProcessStartInfo(exe, arguments)
            {
                WorkingDirectory = GameDirectory,
                UseShellExecute = false,
            };
            // The session never touches the disk: an environment variable from the parent is what a
            // child process inherits when it starts.
            start.EnvironmentVariables[SessionVariable] = sessionJson;
            return Process.Start(start);
        }

        public const string SessionVariable = "BRINONO_SESSION";

        public void Dispose() => _http.Dispose();

        public sealed class Progress
        {
            /// <summary>
            /// A field rather than a property so Interlocked can take it by ref.
            /// </summary>
            public long DoneBytes;
            public long TotalBytes;
            public int DoneFiles;
            public int TotalFiles;
            public string Stage = "";
            public string Current = "";
        }
    }

    public class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }
    }

    /// <summary>The server answers with its own status while it builds the game files, which can take
    /// minutes, and that state must not look like a broken launcher.</summary>
    public sealed class ServerStartingException : UpdateException
    {
        public ServerStartingException() : base("The server is preparing the game files, try again in a minute.") { }
    }
}
