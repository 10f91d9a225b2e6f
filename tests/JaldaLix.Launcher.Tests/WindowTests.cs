using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace JaldaLix.Launcher.Tests
{
    public class WindowTests
    {
        // Mono's WinForms hands awaited work back to the first thread that ran a window, so
        // every window of these tests runs on that one thread.
        private static readonly BlockingCollection<Action> Windows = new BlockingCollection<Action>();

        static WindowTests()
        {
            var thread = new Thread(() => { foreach (var run in Windows.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>Runs the launcher window as Program does, with the walk started once it shows.</summary>
        private static void Run(Site site, Func<LauncherForm, Task> walk)
        {
            Exception error = null;
            var closed = new ManualResetEventSlim();
            Windows.Add(() =>
            {
                var form = new LauncherForm(site.Updater) { ConfigServer = site.Config.Server };
                form.Shown += async (_, _) =>
                {
                    try { await walk(form); }
                    catch (Exception e) { error = e; form.Close(); }
                };
                try { Application.Run(form); }
                finally { closed.Set(); }
            });
            Assert.True(closed.Wait(TimeSpan.FromMinutes(3)), "the window did not close");
            Assert.Null(error);
        }

        /// <summary>Calls one of the window's own private methods.</summary>
        private static void Call(LauncherForm form, string method, params object[] args) =>
            typeof(LauncherForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);

        private static string[] Shots(string dir) =>
            Directory.GetFiles(dir, "*.png").Select(Path.GetFileName).OrderBy(n => n).ToArray();

        [Fact]
        public void Tour_registers_signs_in_and_plays()
        {
            using var site = new Site();
            var dir = Path.Combine(site.Root, "tour");
            Run(site, form => form.TourAsync(dir));
            Assert.Equal(new[] { "01-login.png", "02-register-mismatch.png", "03-register-filled.png", "04-registered.png",
                "05-login-filled.png", "06-logged-in.png" }, Shots(dir));
            var launched = Path.Combine(site.Updater.BaseDirectory, "launched.txt");
            // The file can show before the game has written it, so the wait is for its last line.
            for (int i = 0; i < 300 && !(File.Exists(launched) && File.ReadAllText(launched).Contains("server:")); i++) Thread.Sleep(100);
            Assert.Contains("-screenshot", File.ReadAllText(launched));
            Assert.Contains("\"sessionToken\"", File.ReadAllText(launched));
        }

        [Fact]
        public async Task Pages_show_every_page_of_a_signed_in_pilot()
        {
            using var site = new Site();
            Assert.Null(await site.Account.RegisterAsync("Lyra", "lyra-pass", 1, false, CancellationToken.None));
            Environment.SetEnvironmentVariable("BRINONO_LOGIN", "Lyra\nlyra-pass");
            var dir = Path.Combine(site.Root, "pages");
            try { Run(site, form => form.PagesAsync(dir)); }
            finally { Environment.SetEnvironmentVariable("BRINONO_LOGIN", null); }
            Assert.Equal(new[] { "01-home.png", "02-pilot.png", "03-pilot-rename.png", "04-rankings.png", "05-events.png",
                "06-security.png", "07-menu.png", "08-language.png" }, Shots(dir));

            // A paint that fails every time is logged once and never takes the window down.
            Run(site, form =>
            {
                ((IDisposable)typeof(LauncherForm).GetField("_background", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Dispose();
                using (var canvas = new Bitmap(10, 10))
                using (var g = Graphics.FromImage(canvas))
                    for (int i = 0; i < 2; i++)
                        Call(form, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 10, 10)));
                form.Close();
                return Task.CompletedTask;
            });
            Assert.Single(File.ReadAllLines(Path.Combine(site.Updater.BaseDirectory, "launcher.log")), line => line.Contains(" paint: "));
        }

        [Fact]
        public async Task Signing_out_from_security_leaves_only_the_login_fields()
        {
            using var site = new Site();
            Assert.Null(await site.Account.RegisterAsync("Orin", "orin-pass", 1, true, CancellationToken.None));
            TextBox[] security = null;
            Run(site, async form =>
            {
                TextBox[] Showing() => form.Controls.OfType<TextBox>().Where(b => b.Visible).ToArray();
                // The remembered pilot signs in by itself, which hides the login fields. The first
                // wait lets OnShown lay them out before they are looked at.
                int tries = 0;
                do await Task.Delay(100); while (++tries < 300 && Showing().Any());
                Call(form, "ShowPage", "security");
                security = Showing();
                security[0].Text = "typed";
                Call(form, "SignOut");
                Assert.Equal(2, Showing().Length);
                form.Close();
            });
            Assert.Equal(3, security.Length);
            Assert.All(security, box => Assert.False(box.Visible));
            Assert.Equal("", security[0].Text);
        }
    }
}
