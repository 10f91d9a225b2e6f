/*
 * Exercises the launcher's Account object against a Site, a StubServer on a local port with its
 * own data folder, built fresh per test in a using block so the server and temporary folders go
 * away afterwards. Calls that return a string give null when the server accepts and a message when
 * it refuses, so Null reads as accepted and NotNull as refused. Account state such as the login,
 * the remembered credentials and the name carries across calls within a test, so the order of
 * steps matters.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JaldaLix.Stubs;
using Xunit;

namespace JaldaLix.Launcher.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Passed to every async call; none of these tests cancels anything.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task Register_login_remember_and_refusals()
        {
            using var site = new Site();
            var account = site.Account;
            // Registering logs the pilot in at once, so Name is set; a second registration under
            // the same name is refused and leaves Name as it was.
            Assert.Null(await account.RegisterAsync("Nova", "secret-one", 2, false, None));
            Assert.Equal("Nova", account.Name);
            Assert.NotNull(await account.RegisterAsync("Nova", "secret-two", 1, false, None));
            Assert.Equal("Nova", account.Name);

            // Once signed out, no game session can be obtained.
            account.SignOut(false);
            Assert.Null(await account.SessionForGameAsync(None));
            // The second registration was refused, so secret-one is still the password: this login
            // fails, stays logged out and remembers nothing even with remember set.
            Assert.NotNull(await account.LoginAsync("Nova", "secret-two", true, None));
            Assert.False(account.LoggedIn);
            Assert.Null(account.Remembered());

            Assert.Null(await account.LoginAsync("Nova", "secret-one", true, None));
            // A successful login with remember set stores name and password together as a tuple.
            Assert.Equal(("Nova", "secret-one"), account.Remembered());
            Assert.True(account.IsRemembered);
            // The session handed to the game is JSON text containing a sessionToken key.
            Assert.Contains("\"sessionToken\"", await account.SessionForGameAsync(None));

            // SignOut(true) also clears the remembered credentials, and profile lookups then give
            // null.
            account.SignOut(true);
            Assert.Null(account.Remembered());
            Assert.Null(await account.PilotAsync(None));
        }

        [Fact]
        public async Task Password_change_needs_the_current_one_and_replaces_it()
        {
            using var site = new Site();
            var account = site.Account;
            // Before any login the change is refused with the localized not-logged-in message.
            Assert.Equal(Lang.T("You are not logged in."), await account.ChangePasswordAsync("a", "b", None));
            // Registered with remember set, so the remembered credentials can be checked after the
            // change.
            await account.RegisterAsync("Vega", "first-pass", 1, true, None);
            Assert.NotNull(await account.ChangePasswordAsync("wrong-pass", "second-pass", None));
            Assert.Null(await account.ChangePasswordAsync("first-pass", "second-pass", None));
            // A successful change also updates the remembered password, and the game session stays
            // available.
            Assert.Equal(("Vega", "second-pass"), account.Remembered());
            Assert.NotNull(await account.SessionForGameAsync(None));

            account.SignOut(false);
            // After the change the old password is refused and the new one works.
            Assert.NotNull(await account.LoginAsync("Vega", "first-pass", false, None));
            Assert.Null(await account.LoginAsync("Vega", "second-pass", false, None));
        }

        [Fact]
        public async Task Profile_rename_and_avatar()
        {
            using var site = new Site();
            var account = site.Account;
            // Registered with company 3, which the pilot record reports back.
            await account.RegisterAsync("Orion", "orion-pass", 3, false, None);
            var pilot = await account.PilotAsync(None);
            Assert.Equal("Orion", pilot.Name);
            Assert.Equal(3, pilot.Company);

            // The first rename succeeds and shows in a fresh PilotAsync; a second rename straight
            // after is refused.
            Assert.Null(await account.RenameAsync("Rigel", None));
            Assert.Equal("Rigel", (await account.PilotAsync(None)).Name);
            Assert.NotNull(await account.RenameAsync("Deneb", None));

            // The server accepts this byte sequence as a picture, while the plain {1, 2, 3} is
            // refused.
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
            Assert.NotNull(await account.UploadAvatarAsync(new byte[] { 1, 2, 3 }, None));
            Assert.Null(await account.UploadAvatarAsync(png, None));
            // The stored avatar comes back byte for byte, looked up by pilot id.
            Assert.Equal(png, await account.AvatarAsync(pilot.Id, None));
            // Appending 3 << 20 zero bytes, 3,145,728 of them, pushes the upload past the server's
            // size limit and yields the localized too-big message.
            Assert.Equal(Lang.T("The picture is too big."), await account.UploadAvatarAsync(png.Concat(new byte[3 << 20]).ToArray(), None));
            Assert.Null(await account.RemoveAvatarAsync(None));
            Assert.Null(await account.AvatarAsync(pilot.Id, None));
        }

        [Fact]
        public async Task Rankings_order_filter_and_place_the_pilot()
        {
            // Writes pilots.json into the data folder before the server starts, so the ranking
            // already holds three pilots.
            using var site = new Site(data => Json.WriteFile(Path.Combine(data, "pilots.json"), new StubServer.Store
            {
                LastId = 3,
                Pilots = new List<StubServer.Pilot>
                {
                    new StubServer.Pilot { Id = 1, Login = "a", Name = "Ace", Company = 1, Experience = 500, Honor = 10 },
                    new StubServer.Pilot { Id = 2, Login = "b", Name = "Bolt", Company = 2, Experience = 900, Honor = 5 },
                    new StubServer.Pilot { Id = 3, Login = "c", Name = "Comet", Company = 1, Experience = 100, Honor = 50 },
                },
            }));
            var account = site.Account;
            // Without a login the ranking request gives null.
            Assert.Null(await account.RankingAsync("experience", 0, None));
            await account.RegisterAsync("Dusk", "dusk-pass", 1, false, None);

            var all = await account.RankingAsync("experience", 0, None);
            // Ordered by experience, highest first: Bolt 900, Ace 500, Comet 100, then the newly
            // registered pilot; positions count from 1.
            Assert.Equal(new[] { "Bolt", "Ace", "Comet", "Dusk" }, all.Entries.Select(e => e.Name));
            Assert.Equal(new[] { 1, 2, 3, 4 }, all.Entries.Select(e => e.Position));
            // You holds the logged-in pilot's own entry.
            Assert.Equal(4, all.You.Position);

            // The second argument keeps company 1 only: Comet (honor 50), Ace (10), then Dusk,
            // leaving Bolt of company 2 out; Total counts the filtered pilots.
            var honor = await account.RankingAsync("honor", 1, None);
            Assert.Equal(new[] { "Comet", "Ace", "Dusk" }, honor.Entries.Select(e => e.Name));
            Assert.Equal(3, honor.Total);
        }

        [Fact]
        public async Task Events_come_from_the_server()
        {
            // Events are read from events.json seeded into the server's data folder.
            using var site = new Site(data => Json.WriteFile(Path.Combine(data, "events.json"), new EventList
            {
                Events = { new EventInfo { Id = "hunt", Name = "Alien hunt", Running = true } },
            }));
            var events = await site.Account.EventsAsync(None);
            Assert.Equal("Alien hunt", events.Events.Single().Name);
        }
    }
}
