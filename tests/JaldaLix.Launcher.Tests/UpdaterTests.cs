/*
 * Drives the Updater against a Site: fetching the manifest, syncing the game folder to it,
 * starting the game, gating downloads on a Discord link, reporting unreachable servers and
 * refusing plain http to other hosts. The Update helper runs one full sync and reports how many
 * files the download stage queued, which lets the tests see that only new or changed files are
 * fetched and stray ones removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JaldaLix.Launcher.Tests
{
    public class UpdaterTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>Updates the game folder and gives the number of files it had to download.</summary>
        private static async Task<int> Update(Site site)
        {
            // Keeps TotalFiles from the first download-stage report only; queued.Value throws if
            // no such report arrives.
            int? queued = null;
            var manifest = await site.Updater.FetchManifestAsync(None);
            await site.Updater.UpdateGameAsync(manifest, p => { if (p.Stage == "download") queued ??= p.TotalFiles; }, None);
            return queued.Value;
        }

        [Fact]
        public async Task Game_folder_follows_the_manifest()
        {
            using var site = new Site(data =>
            {
                Directory.CreateDirectory(Path.Combine(data, "files", "maps"));
                File.WriteAllText(Path.Combine(data, "files", "maps", "one.map"), "first map");
                File.WriteAllBytes(Path.Combine(data, "files", "big.pak"), new byte[300 * 1024]);
            });
            var game = site.Updater.GameDirectory;
            // Three files: the game executable Site copied, one.map and big.pak; a second run
            // finds nothing to fetch.
            Assert.Equal(3, await Update(site));
            Assert.Equal("first map", File.ReadAllText(Path.Combine(game, "maps", "one.map")));
            Assert.Equal(300 * 1024, new FileInfo(Path.Combine(game, "big.pak")).Length);
            Assert.Equal(0, await Update(site));

            // Editing one.map locally, adding a stray file and adding two.map on the server gives
            // two downloads, the restored one.map and the new two.map, and deletes the stray file.
            File.WriteAllText(Path.Combine(game, "maps", "one.map"), "other map");
            File.WriteAllText(Path.Combine(game, "stray.txt"), "left over");
            File.WriteAllText(Path.Combine(site.Files, "maps", "two.map"), "second map");
            Assert.Equal(2, await Update(site));
            Assert.Equal("first map", File.ReadAllText(Path.Combine(game, "maps", "one.map")));
            Assert.Equal("second map", File.ReadAllText(Path.Combine(game, "maps", "two.map")));
            Assert.False(File.Exists(Path.Combine(game, "stray.txt")));
        }

        [Fact]
        public async Task Game_starts_with_the_session_and_server()
        {
            using var site = new Site(data => Json.WriteFile(Path.Combine(data, "news.json"),
                new List<NewsItem> { new NewsItem { Title = "Server opens" } }));
            // Starting the game before it is installed throws.
            Assert.Throws<UpdateException>(() => site.Updater.StartGame("{}"));
            var manifest = await site.Updater.FetchManifestAsync(None);
            Assert.Equal("Server opens", manifest.News.Single().Title);
            Assert.False(await site.Updater.UpdateSelfAsync(manifest, None));
            await Update(site);
            // The test game writes launched.txt with its arguments, the session and the server
            // address; the test waits up to 30 seconds for it to exit.
            using (var game = site.Updater.StartGame("{\"userId\":7}", "-lang de"))
                Assert.True(game.WaitForExit(30000));
            var launched = File.ReadAllText(Path.Combine(site.Updater.BaseDirectory, "launched.txt"));
            Assert.Contains("args: -lang de", launched);
            Assert.Contains("session: {\"userId\":7}", launched);
            Assert.Contains("\"server\": \"" + site.Config.Server + "\"", launched);
        }

        [Fact]
        public async Task Gated_files_open_once_Discord_is_linked()
        {
            using var site = new Site(gated: true);
            await site.Account.RegisterAsync("Mira", "mira-pass", 2, false, None);
            // With gating on, the manifest marks files as needing auth, and an update throws until
            // Discord is linked.
            Assert.True((await site.Updater.FetchManifestAsync(None)).FilesRequireAuth);
            await Assert.ThrowsAsync<UpdateException>(() => Update(site));
            Assert.False((await site.Account.DiscordStatusAsync(None)).Member);

            // Requesting the link URL with a plain HttpClient plays the user's browser visit,
            // after which the status reports membership.
            using (var browser = new HttpClient()) await browser.GetStringAsync(await site.Account.DiscordLinkUrlAsync(None));
            Assert.True((await site.Account.DiscordStatusAsync(None)).Member);
            // Only one file is served here, the game executable Site copied in.
            Assert.Equal(1, await Update(site));
        }

        [Fact]
        public async Task An_unreachable_server_is_told_in_plain_words()
        {
            // Nothing listens on loopback port 1, so connections are refused.
            using var away = new Updater(new LauncherConfig { Server = "http://127.0.0.1:1" }, Path.GetTempPath());
            var account = new Account(away);
            // Account turns the failure into a localized message or a null result, while the
            // Updater's manifest fetch lets HttpRequestException through.
            Assert.Equal(Lang.T("The server is not reachable right now."), await account.LoginAsync("Nova", "secret-one", false, None));
            Assert.False(account.LoggedIn);
            Assert.Null(await account.EventsAsync(None));
            await Assert.ThrowsAsync<HttpRequestException>(() => away.FetchManifestAsync(None));

            // A server that takes the connection and never answers runs into the client's timeout.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                // The listener never answers, so the Updater's Http client, its timeout cut to one
                // second through reflection on the non-public property, gives up and Account
                // returns null for both calls.
                using var slow = new Updater(new LauncherConfig { Server = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port }, Path.GetTempPath());
                ((HttpClient)typeof(Updater).GetProperty("Http", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(slow)).Timeout = TimeSpan.FromSeconds(1);
                var waiting = new Account(slow);
                Assert.Null(await waiting.DiscordStatusAsync(None));
                Assert.Null(await waiting.DiscordLinkUrlAsync(None));
            }
            finally { silent.Stop(); }
        }

        [Fact]
        public void Only_loopback_may_use_plain_http()
        {
            // A plain http address that is not loopback is refused in the constructor.
            Assert.Throws<UpdateException>(() => new Updater(new LauncherConfig { Server = "http://example.com" }, Path.GetTempPath()));
            // Normalize upper-cases the text and drops colons and spaces, turning "ab:cd ef:01"
            // into "ABCDEF01".
            Assert.Equal("ABCDEF01", Updater.Normalize("ab:cd ef:01"));
        }
    }
}
