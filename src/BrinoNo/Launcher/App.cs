/*
 * Lets only one launcher run at a time by holding a named mutex from startup, fixes the culture to
 * en-US for every thread, and switches WPF to software rendering when the ntdll lookup shows the
 * process runs under Wine.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace BrinoNo.Launcher
{
    public partial class App : Application
    {
        private static Mutex _single;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        // Wine exports wine_get_version from ntdll; real Windows does not.
        public static readonly bool IsWine = DetectWine();
        private static bool DetectWine()
        {
            try { var ntdll = GetModuleHandle("ntdll.dll"); return ntdll != IntPtr.Zero && GetProcAddress(ntdll, "wine_get_version") != IntPtr.Zero; }
            catch (Exception) { return false; }
        }

        public static void ReleaseSingleInstance()
        {
            // Errors from releasing are swallowed and the field is cleared, so calling this twice
            // is harmless.
            try { _single?.ReleaseMutex(); _single?.Dispose(); } catch (Exception) { }
            _single = null;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The first instance owns the mutex on the UI thread, and ReleaseMutex must come from
            // the owning thread, so ReleaseSingleInstance belongs on that thread too.
            _single = new Mutex(true, "BrinoNoLauncher2", out var firstInstance);
            if (!firstInstance)
            {
                MessageBox.Show("The BrinoNo launcher is already running.", "BrinoNo", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
            var c = CultureInfo.GetCultureInfo("en-US");
            // Setting both the default and the current thread makes number formatting ignore the
            // user's locale on new threads as well as this one.
            CultureInfo.DefaultThreadCurrentCulture = c;
            Thread.CurrentThread.CurrentCulture = c;
            // This runs before base.OnStartup, so it is in place before the StartupUri window is
            // created.
            if (IsWine) RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            base.OnStartup(e);
        }
    }
}
