/*
 * Draws an animated star backdrop and runs an optional scripted test drive of the launcher window.
 * Starfield advances its stars and shooting star on each WPF rendering frame, then redraws
 * everything in OnRender from the fields the frame handler updated. Test reads a
 * semicolon-separated step list from the command line and runs one step at a time on the UI
 * thread, chaining each step to the next with a timer. Failures are appended to a log, and the
 * drive moves on to the next step.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace BrinoNo.Launcher
{
    // --- atmosphere widgets ------------------------------------------------------

    public sealed class Starfield : FrameworkElement
    {
        // static brushes: frozen and shared across all instances.
        static readonly Brush StarBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xE1, 0xEB, 0xFF)));
        static readonly Brush BlueBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x78, 0xBE, 0xFF)));
        static Brush Frozen(Brush b) { b.Freeze(); return b; }
        struct Star { public double X, Y, Size, Speed, Phase, Layer; }
        /// <summary>
        /// The first 160 stars are back layer, the next 70 mid and the last 30 near. Positions are
        /// fractions of the element's size, so a resize needs no rescaling.
        /// </summary>
        readonly Star[] _stars = new Star[260];
        /// <summary>
        /// With a fixed seed, every instance starts with the same star layout.
        /// </summary>
        readonly Random _rnd = new Random(7);
        TimeSpan _last;
        double _t, _mx, _my;
        double _shootT = -1, _nextShoot = 4, _shootX, _shootY;

        public Starfield()
        {
            IsHitTestVisible = false;
            for (int i = 0; i < _stars.Length; i++)
            {
                double layer = i < 160 ? 0 : i < 230 ? 1 : 2;                  // back/mid/near
                _stars[i] = new Star { X = _rnd.NextDouble(), Y = _rnd.NextDouble(),
                    Layer = layer, Size = 0.6 + layer * 0.55 + _rnd.NextDouble() * 0.5,
                    Speed = 0.004 + layer * 0.006 + _rnd.NextDouble() * 0.003,
                    Phase = _rnd.NextDouble() * Math.PI * 2 };
            }
            // subscribed while the element is in a live tree only, so a closed
            // window stops receiving frames.
            Loaded += (s, e) => CompositionTarget.Rendering += OnFrame;
            Unloaded += (s, e) => CompositionTarget.Rendering -= OnFrame;
        }
        void OnFrame(object sender, EventArgs e)
        {
            var rt = ((RenderingEventArgs)e).RenderingTime;
            // Skips repeat calls that carry the same rendering time, so the stars don't advance
            // twice within one frame.
            if (rt == _last) return;
            // The first frame moves nothing. The 0.05 s cap stops a stall or hidden window from
            // making the stars jump.
            double dt = _last == TimeSpan.Zero ? 0 : Math.Min(0.05, (rt - _last).TotalSeconds);
            _last = rt; _t += dt;
            var win = Window.GetWindow(this);
            if (win != null && win.IsActive)
            {
                // parallax: nearer layers shift more; damped follow.
                var p = Mouse.GetPosition(this);
                if (ActualWidth > 0)
                {
                    // Eases the offset toward the cursor's position, measured from the centre in
                    // the range -0.5 to 0.5. At 60 fps, dt*2 is about 0.033, so the offset closes
                    // roughly 3% of the gap each frame.
                    _mx += (p.X / ActualWidth - 0.5 - _mx) * Math.Min(1, dt * 2);
                    _my += (p.Y / ActualHeight - 0.5 - _my) * Math.Min(1, dt * 2);
                }
            }
            for (int i = 0; i < _stars.Length; i++)
            {
                _stars[i].X -= _stars[i].Speed * dt;                           // slow drift
                // Wraps a star just past the left edge back in just past the right edge, at a new
                // height, so the field never thins out.
                if (_stars[i].X < -0.02) { _stars[i].X = 1.02; _stars[i].Y = _rnd.NextDouble(); }
            }
            _nextShoot -= dt;
            // Starts a streak only when none is running, with its head in the right 35–95% of the
            // width and the top 40% of the height. The first streak comes after 4 s.
            if (_nextShoot <= 0 && _shootT < 0) { _shootT = 0; _shootX = 0.35 + _rnd.NextDouble() * 0.6; _shootY = _rnd.NextDouble() * .4; }
            // Each streak lasts 0.9 s, then the next is scheduled 5 to 12 s later.
            if (_shootT >= 0) { _shootT += dt; if (_shootT > 0.9) { _shootT = -1; _nextShoot = 5 + _rnd.NextDouble() * 7; } }
            InvalidateVisual();
        }
        protected override void OnRender(DrawingContext dc)
        {
            double W = ActualWidth, H = ActualHeight;
            if (W <= 0 || H <= 0) return;
            foreach (var s in _stars)
            {
                double depth = 6 + s.Layer * 14;                               // px of parallax
                // The mouse offset is scaled by depth, which is 6, 20 or 34 px by layer. With _mx
                // at 0.5, a near star shifts 17 px left and a back star 3 px.
                double x = s.X * W - _mx * depth, y = s.Y * H - _my * depth;
                double tw = 0.55 + 0.45 * Math.Sin(_t * (1.2 + s.Layer) + s.Phase);
                // tw spans 0.1 to 1, so peak opacity is 0.55 for back stars and 0.85 for near
                // ones.
                dc.PushOpacity(0.25 + 0.6 * tw * (0.5 + s.Layer * 0.25));
                // Phase lies in [0, 2π), so about 36% of near stars are drawn blue.
                dc.DrawEllipse(s.Layer == 2 && s.Phase > 4 ? BlueBrush : StarBrush, null,
                    new Point(x, y), s.Size, s.Size);
                dc.Pop();
            }
            if (_shootT >= 0)
            {
                double k = _shootT / 0.9;
                // Over its life the head moves 0.35 of the width left and 0.22 of the height down,
                // and the tail trails up and to the right.
                Point p0 = new Point((_shootX - k * 0.35) * W, (_shootY + k * 0.22) * H),
                      p1 = new Point(p0.X + 0.09 * W, p0.Y - 0.056 * H);
                // Brush coordinates are relative to the line's bounding box, so the lower-left
                // head end is bright and the tail end is transparent.
                var pen = new LinearGradientBrush(Color.FromArgb(0, 255, 255, 255), Color.FromArgb(220, 200, 230, 255),
                    new Point(1, 0), new Point(0, 1));
                // sin(kπ) fades the streak in and back out over its 0.9 s.
                dc.PushOpacity(Math.Sin(k * Math.PI));
                dc.DrawLine(new Pen(pen, 1.6), p1, p0);
                dc.Pop();
            }
        }
    }

    // --- unattended test drive (hidden: --test <steps>, semicolon-delimited) ------

    static class Test
    {
        public static void Init(MainWindow w)
        {
            var args = Environment.GetCommandLineArgs();
            bool updated = Array.IndexOf(args, "--updated") >= 0;
            // --test-updated is honoured only when --updated is also present. Otherwise the steps
            // come from the argument after --test.
            int i = Array.IndexOf(args, updated && Array.IndexOf(args, "--test-updated") >= 0 ? "--test-updated" : "--test");
            if (i < 0 || i + 1 >= args.Length) return;
            var steps = args[i + 1].Split(';');
            // off-screen, unfocused: the drive must not block a live session
            w.ShowActivated = false; w.WindowStartupLocation = WindowStartupLocation.Manual; w.Left = -4000; w.Top = 40;
            w.Loaded += (s, e) => Run(w, steps, 0);
        }
        static void Run(MainWindow w, string[] steps, int k)
        {
            if (k >= steps.Length) return;
            var parts = steps[k].Trim();
            int colon = parts.IndexOf(':');
            // A step is "cmd" or "cmd:arg". Unknown commands do nothing and just wait the default
            // 0.2 s.
            string cmd = colon < 0 ? parts : parts.Substring(0, colon), arg = colon < 0 ? "" : parts.Substring(colon + 1);
            double wait = 0.2;
            try
            {
                switch (cmd)
                {
                    case "wait": wait = double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "tab": w.TestTab(arg == "register"); break;
                    case "fill":                                               // fill:loginOrUser,pass[,email[,code[,keep]]]
                        var f = arg.Split(',');
                        // An empty third field becomes null. For example, "fill:bob,pw,,1234"
                        // gives email null, code "1234" and keep 0.
                        w.TestFill(f[0], f.Length > 1 ? f[1] : "", f.Length > 2 && f[2].Length > 0 ? f[2] : null, f.Length > 3 ? f[3] : null, f.Length > 4 ? int.Parse(f[4]) : 0);
                        break;
                    case "submit": w.TestSubmit(); break;
                    case "play": w.TestPlay(); break;
                    case "logout": w.TestLogout(); break;
                    case "pilot": w.TestPilot(); break;
                    case "size": var sz = arg.Split(','); w.Width = double.Parse(sz[0], System.Globalization.CultureInfo.InvariantCulture); w.Height = double.Parse(sz[1], System.Globalization.CultureInfo.InvariantCulture); break;
                    case "mods": w.ShowMods(arg != "off"); break;
                    case "lasers": w.SetModernLasers(arg == "modern"); break;
                    case "shot": Shot(w, arg); break;
                    case "verify":                                            // file.txt (headless-ish self-test)
                        var updater = new Updater(Config.Load().Backpage, Config.Dir);
                        // Running the async test on a pool thread means its continuations don't
                        // need the dispatcher that .Result is blocking.
                        var txt = Task.Run(() => updater.SelfTestAsync()).Result;
                        File.WriteAllText(arg, txt);
                        break;
                    // Returns before the timer is set, so no further step runs.
                    case "quit": Application.Current.Shutdown(); return;
                }
            }
            catch (Exception ex) { File.AppendAllText(Path.Combine(Config.Dir, "test.log"), $"{parts}: {ex}\n"); }
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(wait) };
            t.Tick += (s, e) => { t.Stop(); Run(w, steps, k + 1); };
            t.Start();
        }
        static void Shot(Window w, string file)
        {
            var root = (FrameworkElement)w.Content;
            var dpi = VisualTreeHelper.GetDpi(w);                              // shots regardless of foreground state
            // The bitmap is in device pixels. An 800×600 layout at 150% scaling gives a 1200×900
            // image at 144 dpi. Only the window's content is captured, not its frame.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(root.ActualWidth * dpi.DpiScaleX),
                (int)(root.ActualHeight * dpi.DpiScaleY), 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            bmp.Render(root);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var fs = File.Create(file)) enc.Save(fs);
        }
    }
}
