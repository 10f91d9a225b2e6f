/*
 * Fetches a file manifest and its detached signature from the update server, verifies the
 * signature, and then brings the folder under _root in line with the manifest. RunAsync runs the
 * steps in order: it verifies, then hashes local files in parallel, then downloads what differs
 * (at most six at a time), then deletes files the previous installed.json listed but the new
 * manifest drops, then swaps launcher binaries in from .new files, and finally writes the hash
 * cache and installed.json. Both the check and download phases fill one shared cache dictionary
 * keyed by relative path, and it is saved when downloads end, fail or are cancelled. Both phases
 * share one stopwatch that throttles progress reports to about one per 100 ms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BrinoNo.Launcher
{
    // The self updater of BrinoNo. It asks the update server for a signed
    // manifest (every versioned file with its SHA256), downloads only files that
    // are new or changed (objects are named by their own hash), installs updates
    // into the game folder and finally rewrites installed.json there.
    public sealed class Updater
    {
        // Public half (SEC1 uncompressed P-256 point) of the key that signs every
        // update manifest. The launcher ships with this point and refuses any
        // manifest that does not verify against it. Do not change this value
        // without re-signing every deployed manifest.
        private const string SignPubX = "CZJwg8YUsH1sfri9XXFug2XHHnCthGPqVU+nlr0cBBo=";
        private const string SignPubY = "ABXfjdjfkxZ2ybF6NocBD+40euGLq6NIM0J5Mz9T4hA=";

        /// <summary>
        /// Lifts the serializer's default length limit so that a large manifest still deserializes.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Server base URL with its trailing slashes removed, so the "/api/..." and "/update/obj/"
        /// suffixes join with a single slash.
        /// </summary>
        private readonly string _base;
        /// <summary>
        /// Folder that every manifest path is resolved against; installed.json, the hash cache and
        /// the .old files also live here.
        /// </summary>
        private readonly string _root;
        private readonly HttpClient _http;

        public Updater(string backpage, string root)
        {
            _base = backpage.TrimEnd('/');
            _root = root;
            // An infinite timeout replaces HttpClient's default 100 seconds, so long downloads are
            // bounded only by the cancellation token.
            _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("BrinoNoLauncher/2.1");
        }

        // VerifyManifest checks the detached ECDSA P-256 signature over the raw
        // manifest JSON bytes with the built in key. The CNG path is tried first;
        // when it fails (or is unavailable) the pure managed verifier is tried as
        // well. A forged manifest still fails because it does not carry a valid
        // signature from the signing key on either path.
        private static bool VerifyManifest(byte[] manifestBytes, string sigB64)
        {
            // RunAsync passes a null sig when the signature request did not succeed, so that case
            // is rejected here.
            if (manifestBytes == null || manifestBytes.Length == 0 || string.IsNullOrEmpty(sigB64))
                return false;

            byte[] sig;
            try
            {
                // Malformed base64 is reported as a failed verification rather than an exception.
                sig = Convert.FromBase64String(sigB64);
            }
            catch (Exception)
            {
                return false;
            }

            // VerifyCng returns bool?, so both false and null (platform could not check) fall
            // through to the managed verifier.
            if (VerifyCng(manifestBytes, sig) == true)
                return true;

            return VerifyManaged(manifestBytes, sig);
        }

        // Pure managed verifier over the manifest with the built in key.
        internal static bool VerifyManaged(byte[] data, byte[] sig)
        {
            try
            {
                // The key coordinates are decoded on each call, and any exception from the
                // verifier counts as a failed check.
                return P256Verifier.Verify(data,
                    sig,
                    Convert.FromBase64String(SignPubX),
                    Convert.FromBase64String(SignPubY));
            }
            catch (Exception)
            {
                return false;
            }
        }

        // CNG verifier. Returns null when the platform could not perform the
        // check, so the caller can fall back to the managed verifier.
        internal static bool? VerifyCng(byte[] manifestBytes, byte[] sig)
        {
            try
            {
                using (var ecdsa = ECDsa.Create())
                {
                    // Only the public point and the named curve are imported, which is enough for
                    // VerifyData.
                    ecdsa.ImportParameters(new ECParameters
                    {
                        Curve = ECCurve.NamedCurves.nistP256,
                        Q = new ECPoint
                        {
                            X = Convert.FromBase64String(SignPubX),
                            Y = Convert.FromBase64String(SignPubY)
                        }
                    });
                    return ecdsa.VerifyData(manifestBytes, sig, HashAlgorithmName.SHA256);
                }
            }
            catch (Exception)
            {
                // Null, not false, tells VerifyManifest that the check could not be performed at
                // all.
                return null;
            }
        }

        // Self test of the verifiers against the current manifest from the update
        // server, including tampered data and signature. Returns diagnostics.
        public async Task<string> SelfTestAsync()
        {
            byte[] m;
            // Same two resources as RunAsync, but without a cancellation token or a status check;
            // a malformed signature throws at the decode below instead of returning false.
            using (var resp = await _http.GetAsync(_base + "/api/update/manifest").ConfigureAwait(false))
                m = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            string b;
            using (var resp = await _http.GetAsync(_base + "/api/update/manifest.sig").ConfigureAwait(false))
                b = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
            byte[] s = Convert.FromBase64String(b);
            byte[] tm = (byte[])m.Clone();
            // Flips the lowest bit of the middle byte of the manifest, so both verifiers should
            // report false for tm.
            tm[tm.Length / 2] ^= 1;
            byte[] ts = (byte[])s.Clone();
            // Flips one bit of byte 10 of the signature; this needs a signature of at least 11
            // bytes.
            ts[10] ^= 1;
            // Only the managed verification of the untampered pair is timed.
            var w = System.Diagnostics.Stopwatch.StartNew();
            bool managed = VerifyManaged(m, s);
            long ms = w.ElapsedMilliseconds;
            // A null CNG result prints as an empty value, because a nullable with no value formats
            // as an empty string.
            return "cng=" + VerifyCng(m, s) + " managed=" + managed + " (" + ms + " ms)"
                + " managedTamperedData=" + VerifyManaged(tm, s)
                + " managedTamperedSig=" + VerifyManaged(m, ts)
                + " cngTamperedData=" + VerifyCng(tm, s)
                + " wine=" + App.IsWine;
        }

        private string InstalledFile { get { return Path.Combine(_root, "installed.json"); } }
        private string CacheFile { get { return Path.Combine(_root, "update-cache.dat"); } }

        /// <summary>
        /// Returns "" when installed.json is missing, unreadable or not a JSON object, so callers
        /// can treat "" as not installed.
        /// </summary>
        public string InstalledVersion()
        {
            try
            {
                if (File.Exists(InstalledFile))
                {
                    var d = Json.DeserializeObject(File.ReadAllText(InstalledFile)) as Dictionary<string, object>;
                    if (d != null) return JsonExtensions.Str(d, "version");
                }
            }
            catch (Exception) { }
            return "";
        }

        // Removes *.old files left behind by a launcher self update.
        public static void CleanOld(string root)
        {
            try
            {
                // Each delete is guarded on its own, so one locked file does not stop the rest;
                // the outer catch covers a missing or unreadable folder.
                foreach (var p in Directory.GetFiles(root, "*.old"))
                    try { File.Delete(p); } catch (Exception) { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Path is relative with backslash separators and Sha256 is lowercase hex, matching what
        /// Hex produces.
        /// </summary>
        public sealed class FileEntry { public string Path; public long Size; public string Sha256; }

        /// <summary>
        /// Phase takes the values "check", "download" and "install" in RunAsync.
        /// </summary>
        public sealed class Progress
        {
            public string Phase = "";
            public string Version = "";
            public int Files;
            public int FilesDone;
            public long Bytes;
            public long BytesDone;
            public double BytesPerSecond;
        }

        /// <summary>
        /// Ok is set only at the very end of RunAsync; every early return leaves it false with
        /// Message explaining why.
        /// </summary>
        public sealed class Result
        {
            public bool Ok;
            public string Message = "";
            public string Version = "";
            public int Downloaded;
            public long DownloadedBytes;
            public bool RestartLauncher;
        }

        /// <summary>
        /// Cancellation is not turned into a Result: OperationCanceledException propagates to the
        /// caller from any phase.
        /// </summary>
        public async Task<Result> RunAsync(IProgress<Progress> progress, CancellationToken ct)
        {
            var res = new Result();
            // The local p instance is never reported itself; it carries the version and total byte
            // count into the reports built below.
            var p = new Progress { Phase = "check" };

            // 1. manifest
            string manifest;
            byte[] manifestBytes;
            string sig;
            try
            {
                // The status code of the manifest response is not checked; an error body goes
                // through signature verification like any other bytes.
                using (var resp = await _http.GetAsync(_base + "/api/update/manifest", ct).ConfigureAwait(false))
                    manifestBytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                using (var sigResp = await _http.GetAsync(_base + "/api/update/manifest.sig", ct).ConfigureAwait(false))
                    sig = sigResp.IsSuccessStatusCode
                        ? (await sigResp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim()
                        : null;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                res.Message = "The update server is not reachable. Please check your connection.";
                return res;
            }
            // The signature covers the raw bytes, so verification happens before any decoding or
            // parsing.
            if (!VerifyManifest(manifestBytes, sig))
            {
                res.Message = "The update could not be verified (invalid signature). For your safety the game was not changed.";
                return res;
            }
            manifest = Encoding.UTF8.GetString(manifestBytes);
            var m = Json.DeserializeObject(manifest) as Dictionary<string, object>;
            // A verified body without a "files" key is read a second time for a "message" field,
            // which then becomes the user-facing text.
            if (m == null || !m.ContainsKey("files"))
            {
                var err = Json.DeserializeObject(manifest) as Dictionary<string, object>;
                var msg = err != null ? JsonExtensions.Str(err, "message") : null;
                res.Message = !string.IsNullOrEmpty(msg) ? msg : "The update server sent an invalid answer.";
                return res;
            }
            var version = JsonExtensions.Str(m, "version");
            res.Version = p.Version = version;

            var files = new List<FileEntry>();
            foreach (var fo in JsonExtensions.Arr(m, "files").OfType<Dictionary<string, object>>())
            {
                // Manifest paths use forward slashes; they are converted so they match Windows
                // paths and the cache keys.
                var rel = JsonExtensions.Str(fo, "path").Replace('/', '\\');
                // never allow a path outside the launcher root
                if (rel.Length == 0 || Path.IsPathRooted(rel) || rel.Split('\\').Any(x => x == ".." || x == "." || x.Length == 0))
                    continue;
                // The hash is lowercased so that it compares directly against Hex output.
                files.Add(new FileEntry { Path = rel, Size = JsonExtensions.Long(fo, "size"), Sha256 = JsonExtensions.Str(fo, "sha256").ToLowerInvariant() });
            }
            // This also triggers when the manifest had entries but every one was rejected by the
            // path check above.
            if (files.Count == 0) { res.Message = "The update server sent an empty version."; return res; }

            // 2. compare local files (cached hashing)
            var cache = LoadCache();
            // Holds only entries confirmed in this run; it is concurrent because the parallel loop
            // and the download tasks write to it, and it is case-insensitive like Windows paths.
            var newCache = new ConcurrentDictionary<string, Tuple<long, long, string>>(StringComparer.OrdinalIgnoreCase);
            var need = new ConcurrentBag<FileEntry>();
            p.Files = files.Count;
            // Totals are taken over all manifest entries, not just those that turn out to differ.
            p.Bytes = files.Sum(f => f.Size);
            int checkedCount = 0;
            long checkedBytes = 0;
            // This stopwatch is both the report throttle and the lock object for both phases.
            var lastReport = Stopwatch.StartNew();

            // Parallel.ForEach blocks, so it runs on a pool thread to keep the caller free; the
            // degree is half the cores but at least two, for example 8 cores give 4 workers and 2
            // cores give 2.
            await Task.Run(() => Parallel.ForEach(files, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2),
                CancellationToken = ct
            }, f =>
            {
                var local = Path.Combine(_root, f.Path);
                var fi = new FileInfo(local);
                bool ok = false;
                // A missing file or one of the wrong size is queued without being hashed.
                if (fi.Exists && fi.Length == f.Size)
                {
                    long ticks = fi.LastWriteTimeUtc.Ticks;
                    Tuple<long, long, string> c;
                    // A cached hash is reused only when both the size and the last-write ticks
                    // still match; otherwise the file is read and hashed again.
                    string hash = cache.TryGetValue(f.Path, out c) && c.Item1 == fi.Length && c.Item2 == ticks
                        ? c.Item3
                        : HashFile(local);
                    // An unreadable file makes HashFile return null, so it gets no cache entry
                    // and, since null never equals the manifest hash, it is downloaded.
                    if (hash != null) newCache[f.Path] = Tuple.Create(fi.Length, ticks, hash);
                    ok = hash == f.Sha256;
                }
                if (!ok) need.Add(f);
                Interlocked.Increment(ref checkedCount);
                Interlocked.Add(ref checkedBytes, f.Size);
                // The unlocked check avoids taking the lock on most items; the recheck inside the
                // lock lets only one thread report per 100 ms window, and the others just end this
                // item's body early.
                if (lastReport.ElapsedMilliseconds > 100 && progress != null)
                {
                    lock (lastReport)
                    {
                        if (lastReport.ElapsedMilliseconds <= 100) return;
                        lastReport.Restart();
                    }
                    progress.Report(new Progress
                    {
                        Phase = "check",
                        Version = version,
                        Files = files.Count,
                        FilesDone = checkedCount,
                        Bytes = p.Bytes,
                        BytesDone = Interlocked.Read(ref checkedBytes)
                    });
                }
            }), ct).ConfigureAwait(false);

            // 3. download
            var self = Process.GetCurrentProcess().MainModule.FileName;
            // Sorting gives a deterministic download order that does not depend on the order the
            // parallel check finished.
            var todo = need.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
            var selfFiles = new List<FileEntry>();
            long total = todo.Sum(f => f.Size);
            long done = 0;
            int filesDone = 0;
            var speed = Stopwatch.StartNew();
            // Holds the first error message; tasks that acquire the gate after it is set return
            // without downloading.
            string failure = null;

            if (todo.Count > 0)
            {
                // Every task is created at once, and the semaphore limits how many download at the
                // same time to six.
                using (var gate = new SemaphoreSlim(6))
                {
                    var tasks = todo.Select(async f =>
                    {
                        await gate.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            if (failure != null) return;
                            string target = Path.Combine(_root, f.Path);
                            bool isLauncherFile = IsLauncherFile(f.Path, self);
                            // A launcher binary may be in use, so it is written next to its final
                            // name as .new and swapped in during install.
                            string dest = isLauncherFile ? target + ".new" : target;
                            var err = await DownloadAsync(f, dest, n =>
                            {
                                // done can also decrease, because DownloadAsync reports a failed
                                // attempt's bytes back as a negative count.
                                long now = Interlocked.Add(ref done, n);
                                if (lastReport.ElapsedMilliseconds > 100 && progress != null)
                                {
                                    lock (lastReport)
                                    {
                                        if (lastReport.ElapsedMilliseconds <= 100) return;
                                        lastReport.Restart();
                                    }
                                    // The elapsed time is floored at 0.25 s so early rates are not
                                    // inflated; 1,000,000 bytes after 0.1 s report 4,000,000 B/s
                                    // instead of 10,000,000.
                                    double r = Math.Max(0.25, speed.Elapsed.TotalSeconds);
                                    progress.Report(new Progress
                                    {
                                        Phase = "download",
                                        Version = version,
                                        Files = todo.Count,
                                        FilesDone = filesDone,
                                        Bytes = total,
                                        BytesDone = now,
                                        BytesPerSecond = now / r
                                    });
                                }
                            }, ct).ConfigureAwait(false);
                            if (err != null) { failure = err; return; }
                            if (isLauncherFile)
                            {
                                // selfFiles is a plain List shared by concurrent tasks, hence the
                                // lock.
                                lock (selfFiles) selfFiles.Add(f);
                            }
                            else
                            {
                                var fi = new FileInfo(target);
                                // The file's actual size and write time are cached with the hash
                                // that was just verified, so the next run does not rehash it.
                                newCache[f.Path] = Tuple.Create(fi.Length, fi.LastWriteTimeUtc.Ticks, f.Sha256);
                            }
                            Interlocked.Increment(ref filesDone);
                        }
                        finally { gate.Release(); }
                    }).ToList();
                    try { await Task.WhenAll(tasks).ConfigureAwait(false); }
                    catch (OperationCanceledException) { SaveCache(newCache, cache); throw; }
                }
            }

            if (failure != null)
            {
                // The old cache is passed as keep, so entries that were not rechecked survive;
                // entries from this run override them.
                SaveCache(newCache, cache);
                res.Message = failure;
                return res;
            }

            // 4. install
            progress?.Report(new Progress { Phase = "install", Version = version, Files = todo.Count, FilesDone = todo.Count, Bytes = total, BytesDone = total });
            // Removal only applies to files the previous installed.json listed; files never
            // recorded there are left untouched.
            var keep = new HashSet<string>(files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var rel in InstalledPaths())
            {
                if (keep.Contains(rel)) continue;
                try { File.Delete(Path.Combine(_root, rel)); } catch (Exception) { }
                Tuple<long, long, string> junk;
                newCache.TryRemove(rel, out junk);
            }
            // The running file is renamed aside to .old rather than overwritten; the .old copy is
            // removed later by CleanOld.
            foreach (var f in selfFiles)
            {
                string target = Path.Combine(_root, f.Path);
                try
                {
                    if (File.Exists(target + ".old")) File.Delete(target + ".old");
                    if (File.Exists(target)) File.Move(target, target + ".old");
                    File.Move(target + ".new", target);
                    var fi = new FileInfo(target);
                    newCache[f.Path] = Tuple.Create(fi.Length, fi.LastWriteTimeUtc.Ticks, f.Sha256);
                    res.RestartLauncher = true;
                }
                catch (Exception ex)
                {
                    // Stops at the first swap that fails and leaves installed.json unchanged, so
                    // the next run sees the old version and checks again.
                    res.Message = "The launcher could not replace " + f.Path + ": " + ex.Message;
                    SaveCache(newCache, cache);
                    return res;
                }
            }
            // keep is null here, so only entries confirmed in this run are written, and stale
            // entries for dropped files disappear.
            SaveCache(newCache, null);
            // Records the version, UTC time in "u" format and forward-slash paths;
            // InstalledVersion and InstalledPaths read this on the next run.
            File.WriteAllText(InstalledFile, Json.Serialize(new
            {
                version = version,
                installed = DateTime.UtcNow.ToString("u"),
                files = files.Select(f => f.Path.Replace('\\', '/')).ToArray()
            }));

            res.Ok = true;
            res.Downloaded = todo.Count;
            res.DownloadedBytes = total;
            return res;
        }

        private static bool IsLauncherFile(string rel, string selfExe)
        {
            // Files of the root folder that the launcher replaces the way Windows
            // allows: new content next to its name, then swapping it in.
            if (rel.IndexOf('\\') >= 0) return false;
            // For example "Game.dll" at the top level is a launcher file, while "bin\Game.dll" is
            // not, because of the separator check above.
            string ext = Path.GetExtension(rel).ToLowerInvariant();
            return ext == ".exe" || ext == ".dll" || ext == ".config"
                || string.Equals(rel, Path.GetFileName(selfExe), StringComparison.OrdinalIgnoreCase);
        }

        // Downloads one file into target and verifies its hash. Returns null on
        // success or an error message. onBytes reports counted bytes; when an
        // attempt fails, its partial bytes are reported back as a negative count.
        private async Task<string> DownloadAsync(FileEntry f, string target, Action<long> onBytes, CancellationToken ct)
        {
            // For launcher files target already ends in .new, so the partial file becomes
            // name.new.part.
            string part = target + ".part";
            // Creates any missing parent folders for nested manifest paths.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            int attempt;
            // Up to three attempts, with waits of 800 ms and then 1600 ms between them.
            for (attempt = 1; attempt <= 3; attempt++)
            {
                // Per-attempt byte count, used to undo this attempt's progress if it fails.
                long counted = 0;
                try
                {
                    // Each block is hashed and written as it arrives.
                    using (var sha = SHA256.Create())
                    using (var resp = await _http.GetAsync(_base + "/update/obj/" + f.Sha256,
                        HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode) throw new IOException("HTTP " + (int)resp.StatusCode);
                        using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            var buf = new byte[65536];
                            int n;
                            while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                            {
                                // The hash is computed incrementally, so the file is never read a
                                // second time for verification.
                                sha.TransformBlock(buf, 0, n, null, 0);
                                await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                                counted += n;
                                onBytes(n);
                            }
                        }
                        // TransformFinalBlock runs after the file streams are closed, and sha.Hash
                        // is valid only after this call.
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // Both hash and byte count must match the manifest; a short or altered
                        // body throws and is retried.
                        if (Hex(sha.Hash) != f.Sha256 || counted != f.Size)
                            throw new IOException("the file arrived damaged");
                    }
                    // The existing target is replaced only after the .part file has passed both
                    // checks.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(part, target);
                    return null;
                }
                catch (OperationCanceledException) { TryDelete(part); throw; }
                catch (Exception ex)
                {
                    // Subtracting this attempt's bytes keeps the download total equal to the bytes
                    // that actually completed.
                    onBytes(-counted);
                    TryDelete(part);
                    // On the last attempt, access denied, or an IOException while the target is
                    // locked, is shown as the file being in use; anything else is shown as a
                    // generic failure.
                    if (attempt == 3)
                        return (ex is UnauthorizedAccessException || (ex is IOException && File.Exists(target) && IsLocked(target)))
                            ? Path.GetFileName(f.Path) + " is in use. Please close the game and try again."
                            : "The download of " + Path.GetFileName(f.Path) + " failed (" + ex.Message + "). Please try again.";
                    await Task.Delay(800 * attempt, ct).ConfigureAwait(false);
                }
            }
            return "The download failed.";
        }

        private static bool IsLocked(string file)
        {
            // An exclusive open fails when any other handle holds the file, and that is taken as
            // locked.
            try { using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false; }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch (Exception) { } }

        private static string HashFile(string file)
        {
            try
            {
                // FileShare.ReadWrite lets the file be hashed even while another process has it
                // open for writing; any error gives null.
                using (var sha = SHA256.Create())
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
                    return Hex(sha.ComputeHash(fs));
            }
            catch (Exception) { return null; }
        }

        private static string Hex(byte[] b)
        {
            // Lowercase two-digit hex per byte, so a 32-byte SHA256 gives the 64 characters the
            // manifest uses.
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty list when installed.json is missing or unreadable, so the install step
        /// then deletes nothing.
        /// </summary>
        private IEnumerable<string> InstalledPaths()
        {
            try
            {
                if (File.Exists(InstalledFile))
                {
                    var d = Json.DeserializeObject(File.ReadAllText(InstalledFile)) as Dictionary<string, object>;
                    // Converted to backslashes so the paths match the case-insensitive keep set
                    // built from the manifest.
                    if (d != null) return JsonExtensions.Arr(d, "files").OfType<string>().Select(x => x.Replace('/', '\\')).ToList();
                }
            }
            catch (Exception) { }
            return new string[0];
        }

        /// <summary>
        /// Each line has the form path|size|ticks|hash, for example
        /// "data\a.pak|1024|5000|&lt;hash&gt;"; lines that do not split into four parts or have a
        /// non-numeric size or ticks value are skipped.
        /// </summary>
        private Dictionary<string, Tuple<long, long, string>> LoadCache()
        {
            var map = new Dictionary<string, Tuple<long, long, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(CacheFile))
                {
                    foreach (var line in File.ReadAllLines(CacheFile))
                    {
                        var parts = line.Split('|');
                        long size, ticks;
                        if (parts.Length == 4 && long.TryParse(parts[1], out size) && long.TryParse(parts[2], out ticks))
                            map[parts[0]] = Tuple.Create(size, ticks, parts[3]);
                    }
                }
            }
            catch (Exception) { }
            return map;
        }

        /// <summary>
        /// Entries from keep are copied first and then overwritten by now; a write failure is
        /// ignored, and the next run simply rehashes.
        /// </summary>
        private void SaveCache(ConcurrentDictionary<string, Tuple<long, long, string>> now, Dictionary<string, Tuple<long, long, string>> keep)
        {
            try
            {
                var all = new Dictionary<string, Tuple<long, long, string>>(StringComparer.OrdinalIgnoreCase);
                if (keep != null) foreach (var kv in keep) all[kv.Key] = kv.Value;
                foreach (var kv in now) all[kv.Key] = kv.Value;
                File.WriteAllLines(CacheFile, all.Select(kv => kv.Key + "|" + kv.Value.Item1 + "|" + kv.Value.Item2 + "|" + kv.Value.Item3));
            }
            catch (Exception) { }
        }
    }
}
