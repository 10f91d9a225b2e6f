/*
 * Builds a self-contained environment per test: a temporary root holding the server's data folder
 * and the launcher folder, a StubServer on a port found free, and a LauncherConfig, Updater and
 * Account pointed at it. Dispose releases the Updater, stops the server and removes the folder.
 * The assembly attribute turns off parallel runs, so tests that change static state such as Lang
 * do not overlap.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using JaldaLix.Launcher;
using JaldaLix.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldaLix.Launcher.Tests
{
    /// <summary>A stand-in server on a free port with its own data folder, and a launcher folder
    /// whose Updater and Account talk to it.</summary>
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps every Site in its own folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "jaldalix-" + Guid.NewGuid().ToString("N"));
        public string Data => Path.Combine(Root, "data");
        public string Files => Path.Combine(Data, "files");
        public string Launcher => Path.Combine(Root, "launcher");
        public readonly LauncherConfig Config;
        public readonly Updater Updater;
        public readonly Account Account;
        private readonly StubServer _server;

        public Site(Action<string> seed = null, bool gated = false)
        {
            Directory.CreateDirectory(Files);
            Directory.CreateDirectory(Launcher);
            // The game executable found next to the test binaries is put among the served game
            // files.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Updater.GameExe), Path.Combine(Files, Updater.GameExe));
            // The seed callback writes extra data before the server starts.
            seed?.Invoke(Data);
            // Binding port 0 lets the OS choose a free port; the listener is stopped again so the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // gated is handed to the server; UpdaterTests uses it to make file downloads need a
            // linked account.
            _server = new StubServer(port, Data, gated);
            _server.Start();
            Config = new LauncherConfig { Server = "http://127.0.0.1:" + port };
            Updater = new Updater(Config, Launcher);
            Account = new Account(Updater);
        }

        public void Dispose()
        {
            Updater.Dispose();
            _server.Stop();
            // An IOException while deleting, such as from a file still in use, is ignored so
            // cleanup does not fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
