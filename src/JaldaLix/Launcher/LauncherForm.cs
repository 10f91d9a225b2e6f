/*
 * Runs a frameless, fully custom-painted launcher window that signs a pilot in or registers one,
 * keeps the game up to date from the server's manifest, optionally requires a linked Discord
 * membership before downloading, and starts the game as a child process. When the window is first
 * shown, an update run (RunAsync) starts, and a saved login is tried at the same time. A
 * successful login goes through AfterLoginAsync, which either starts another update run or plays.
 * Play re-checks the server build, fetches a session, starts the game and waits for it to exit.
 * Shared flags (_busy, _ready, _authBusy, _discordWaiting) keep these async paths from
 * overlapping. A 100 ms timer refreshes page data, runs the periodic version check and repaints.
 * Mouse input is resolved to string control ids by HitTest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JaldaLix.Launcher
{
    /// <summary>
    /// The launcher window, painted to the BrinoNo mockup (1000×620, frameless).
    ///
    /// Everything inside the window is drawn here so it matches the artwork exactly. The native
    /// controls that remain - the username, password and repeated-password boxes - are sized and
    /// placed over their fields, with no border and an identical fill, so they are invisible in
    /// use. Only the focus change shows, because a text field has to.
    ///
    /// Dragging anywhere outside a control moves the window.
    /// </summary>
    public sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Client size and the size of the prebuilt background bitmap; every layout constant below
        /// is an absolute pixel position that assumes exactly these dimensions.
        /// </summary>
        private const int W = 1000;
        private const int H = 620;
        private const int Pad = 28; // content inset from the window edge

        // ---- wiring -------------------------------------------------------------

        private readonly Updater _updater;
        /// <summary>
        /// Built from the updater in the constructor; its LoggedIn flag decides between the
        /// logged-out form and the logged-in shell in layout, hit testing and Submit.
        /// </summary>
        private readonly Account _account;
        /// <summary>
        /// Its token goes to every network wait and delay in this form; each handler treats
        /// OperationCanceledException as a quiet exit rather than as an error to show.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public string ConfigServer { get; set; } = "";

        // ---- the logged-out form ----------------------------------------------------------

        private readonly TextBox _nameBox, _passwordBox, _repeatBox;
        /// <summary>
        /// Selects the register layout (extra repeat box, company choice, register button) instead
        /// of the login layout in LayoutFields, HitTest and Submit.
        /// </summary>
        private bool _registerMode;
        /// <summary>
        /// Held true while a login, register, version pre-check or session fetch is in flight; it
        /// disables the text boxes and makes Submit, Play and several controls refuse input, so
        /// none of these can start twice.
        /// </summary>
        private bool _authBusy;
        /// <summary>
        /// Zero means no company chosen yet, and Submit refuses to register in that state.
        /// </summary>
        private int _company;
        /// <summary>
        /// Message under the form; LoginAsync overwrites it with whatever the login or register
        /// call returns, so a null result clears it.
        /// </summary>
        private string _authError;

        /// <summary>
        /// Composited once in the constructor so painting can blit it instead of rescaling the
        /// photo and redrawing the gradients every frame.
        /// </summary>
        private readonly Bitmap _background;

        // ---- update state -------------------------------------------------------

        private Manifest _manifest;
        /// <summary>
        /// Replaced by the updater's progress callback during a download and reset to null at the
        /// start of each update run.
        /// </summary>
        private Updater.Progress _progress;
        /// <summary>
        /// Set only by a failed update run or a failed game start; while it is set and no run is
        /// active, the play control stays usable so the user can retry.
        /// </summary>
        private string _error;
        /// <summary>
        /// True only after UpdateGameAsync has completed in the latest run; every new run clears it
        /// first, and Play refuses to start without it.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Re-entry guard for RunAsync; version checks and GameEnded also look at it before
        /// starting another run.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Extra command-line text appended after the language switch when the game starts.
        /// </summary>
        private string GameArguments { get; set; } = "";
        /// <summary>
        /// Control ids from HitTest for the control under the cursor and the one under the last
        /// mouse-down; a null _pressed means the press began on empty space, which is what allows a
        /// drag to move the window.
        /// </summary>
        private string _hover, _pressed;
        /// <summary>
        /// Passed to both the login and register calls; it starts on.
        /// </summary>
        private bool _remember = true;

        private float _newsScroll, _newsHeight;

        // ---- drag ---------------------------------------------------------------

        private Point _dragFrom;

        private long _speedBytes;
        private double _bytesPerSecond;
        // ---- the "working on it" line ----------------------------------------------------

        private string _statusText = Lang.T("Connecting to the server ...");
        private DateTime _speedStart = DateTime.UtcNow;

        // ---- Discord --------------------------------------------------------------------

        private DiscordStatus _discord;
        /// <summary>
        /// True for the whole ConnectDiscord attempt, including the polling loop, which greys out
        /// the button and blocks a second attempt.
        /// </summary>
        private bool _discordWaiting;
        private string _discordNote;
        private bool _discordNoteError;

        // ---- up to date ---------------------------------------------------------

        // Re-reads the server's version on a timer.
        private DateTime _versionChecked = DateTime.UtcNow;
        /// <summary>
        /// Stops overlapping CheckVersion calls, because the timer can fire again before a slow
        /// version request returns.
        /// </summary>
        private bool _versionBusy;

        // ---- the game -------------------------------------------------------------------

        // The game runs as a child of the launcher.
        private Process _game;

        private bool _paintFailed;

        // ---- the language list -------------------------------------------------------

        private bool _langOpen;
        private bool _menuOpen;

        // Re-fetched on a timer while the page is open.
        private Ranking _ranking;
        private string _rankingKey;
        private bool _rankingLoading;

        private int _rankCompany;

        private const int RankRowH = 30;
        private const int RankFirstRow = 192;
        private float _rankScroll;

        private List<Rectangle> _rankByRects;
        private List<Rectangle> _rankCompanyRects;

        private string _rankBy = "points";
        private DateTime _rankingAt = DateTime.MinValue;

        // ---- the pilot page ---------------------------------------------------------------

        private string _page = "home";
        private PilotProfile _profile;
        private DateTime _profileAt = DateTime.MinValue;
        private bool _profileLoading;

        private string _seenNews;

        private List<Rectangle> _navRects;
        private string _pagesDir;

        // ---- the events -------------------------------------------------------------------

        private EventList _events;
        private DateTime _eventsAt = DateTime.MinValue;
        private bool _eventsLoading;

        // ---- the security boxes ------------------------------------------------------------

        private TextBox _secCurrent, _secNew, _secRepeat;
        private bool _secBusy;
        private bool _secOk;
        private string _secMessage;

        // ---- the pilot card and the rename box ---------------------------------------------

        private const int RightX = 324; // the button column
        private const int RightW = 648;

        private RectangleF _renameIcon;
        private bool _renaming;
        private bool _renameBusy;
        private TextBox _renameBox;

        private Bitmap _avatar;
        private long _avatarVersion;
        private bool _avatarBusy, _avatarLoading;

        private string _pilotNote;
        private bool _pilotNoteOk;

        // ---- paint ------------------------------------------------------------------------

        private readonly Font _title = Art.Heavy(22f);
        private readonly Font _h3 = Art.Heavy(16f);
        private readonly Font _label = Art.Heavy(12f);

        private readonly Font _play = Art.Heavy(30f);

        private readonly Font _button = Art.Heavy(13f);
        private readonly Font _body = Ui(15f);
        private readonly Font _bodySmall = Ui(14f);
        private readonly Font _small = Ui(13f);
        private readonly Font _value = Ui(15f, FontStyle.Bold);
        private readonly Font _tiny = Ui(12f);

        private readonly Font _submit = Art.Heavy(19f);

        /// <summary>
        /// Sizes are given in pixels rather than points, so text lines up with the fixed pixel
        /// layout; if the named face cannot be created, the generic sans-serif family is used at
        /// the same size and style.
        /// </summary>
        private static Font Ui(float px, FontStyle style = FontStyle.Regular)
        {
            try { return new Font("Segoe UI", px, style, GraphicsUnit.Pixel); }
            catch (ArgumentException) { return new Font(FontFamily.GenericSansSerif, px, style, GraphicsUnit.Pixel); }
        }

        // ---- page layout, on the artwork's pixels --------------------------------------------

        private const int NavX = 226;
        private const int NavY = 30;
        private const int NavH = 36;
        private const int BarTop = 548;

        /// <summary>
        /// When set, Play runs automatically once an update run finishes while logged in, or once a
        /// login completes while the game is already ready.
        /// </summary>
        public bool AutoPlay { get; set; }

        /// <summary>
        /// The most recently started update run; each new RunAsync call replaces it.
        /// </summary>
        public Task Work { get; private set; }

        /// <summary>
        /// Write-only; it must be set before the window is shown, because OnShown's LayoutFields
        /// call reads the mode.
        /// </summary>
        public bool StartInRegister { set { _registerMode = value; } }

        // Replaces Process.Start for the Discord link when set (see TourAsync).
        private Func<string, Task> OpenBrowser { get; set; }

        /// <summary>
        /// Scripted walkthrough that drives the real form and saves numbered screenshots into dir:
        /// the login screen, a deliberately mismatched registration, a real registration with a
        /// random pilot, the Discord link (if the manifest gates downloads), a fresh login, and
        /// finally a game start with screenshot arguments that closes the launcher. Each step waits
        /// on the same flags the UI uses, so the shots show settled states.
        /// </summary>
        public async Task TourAsync(string dir)
        {
            Directory.CreateDirectory(dir);
            int number = 0;
            Task Settle(Func<bool> ready) => SettleAsync(ready);
            Task Idle() => SettleAsync(() => !_authBusy);
            async Task Shot(string name)
            {
                // Pre-increment, so the first file is "01-login.png" and later files count up with
                // two-digit padding.
                await Shoot(Path.Combine(dir, string.Format("{0:00}-{1}.png", ++number, name)));
            }

            await Settle(() => !_busy);
            await Shot("login");

            // Random.Next excludes its upper bound, so the name ends in a number from 100 to 998,
            // e.g. "Nova417".
            string pilot = "Nova" + new Random().Next(100, 999);
            // A GUID's 16 bytes encode to 24 Base64 characters, of which the first 16 are kept as
            // the password.
            string password = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 16);

            _registerMode = true;
            _authError = null;
            LayoutFields();
            _nameBox.Text = pilot;
            _passwordBox.Text = password;
            _repeatBox.Text = password + "x";
            // A company is set so that, once the repeat matches, the only check left in Submit is
            // the server call; the mismatch is reported first anyway, because Submit compares
            // passwords before checking the company.
            _company = 2;
            Submit(); // the repeat differs on purpose - nothing should be sent off
            await Shot("register-mismatch");

            _repeatBox.Text = password;
            _authError = null;
            await Shot("register-filled");
            Submit();
            // Submit only starts LoginAsync without awaiting it, so the tour waits here until
            // _authBusy drops back to false.
            await Idle();
            await Shot("registered");

            if (NeedsDiscord)
            {
                string discordPage = null;
                // Instead of launching a browser, the link page is downloaded over HTTP so it can
                // be saved next to the screenshots; ConnectDiscord awaits this hook in place of
                // Process.Start.
                OpenBrowser = async url =>
                {
                    using (var browser = new HttpClient()) discordPage = await browser.GetStringAsync(url);
                };
                ConnectDiscord();
                await Shot("discord-waiting");
                // Returns once the polling loop in ConnectDiscord ends, whether linked, out of
                // attempts or cancelled.
                await Settle(() => !_discordWaiting);
                if (discordPage != null)
                    File.WriteAllText(Path.Combine(dir, string.Format("{0:00}-discord-page.html", number + 1)), discordPage);
                // Advances past the index used for the HTML file, so the next screenshot does not
                // reuse that number.
                number++;
                await Shot("discord-linked");
            }

            _account.SignOut(true);
            // Cleared so that the next login reads the Discord status again instead of reusing
            // this one.
            _discord = null;
            _registerMode = false;
            LayoutFields();
            _nameBox.Text = pilot;
            _passwordBox.Text = password;
            await Shot("login-filled");
            Submit();
            await Idle();
            // AfterLoginAsync sets the page to "home" after the login call returns, so this waits
            // for the full post-login path to finish.
            await Settle(() => _page == "home");
            await Shot("logged-in");

            // Makes Play close the launcher right after the game process starts, instead of
            // minimising and waiting for it to exit.
            CloseAfterPlay = true;
            // The map screenshot takes the next number in the sequence, so it sorts after the
            // launcher shots.
            GameArguments = "-screenshot \"" + Path.Combine(dir, string.Format("{0:00}-map.png", number + 1)) + "\" -shotDelay 8 -screen-width 1600 -screen-height 900 -screen-fullscreen 0";
            Play();
        }

        /// <summary>
        /// Creates the three overlay text boxes in tab order, sets up the borderless fixed-size
        /// window, prebuilds the background and starts the repaint timer. Network work does not
        /// start until OnShown.
        /// </summary>
        public LauncherForm(Updater updater)
        {
            _updater = updater;
            _account = new Account(updater);

            KeyPreview = true; // Enter submits the form from any field

            _nameBox = Field(1, false);
            _passwordBox = Field(2, true);
            _repeatBox = Field(3, true);
            // Overrides the 128-character limit that Field applies to every box.
            _nameBox.MaxLength = 20;

            Text = "BrinoNo";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(W, H);
            DoubleBuffered = true;
            // Full user painting with double buffering keeps the 100 ms full-window repaints from
            // flickering.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            try
            {
                // If the executable's icon cannot be read, the default window icon is kept.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (ArgumentException)
            {
            }

            _background = BuildBackground();

            // Every 100 ms the timer refreshes the data for the open page, runs the version check
            // when VersionInterval has passed, and repaints the whole window; progress, status and
            // hover changes reach the screen through this repaint.
            var ticker = new System.Windows.Forms.Timer { Interval = 100 };

            ticker.Tick += (_, _) =>
            {
                if (_page == "pilot") RefreshProfile(false);
                else if (_page == "rankings") RefreshRanking(false);
                else if (_page == "events") RefreshEvents(false);
                // CheckVersion resets _versionChecked as its first step, so the interval restarts
                // even when the check is skipped.
                if (DateTime.UtcNow - _versionChecked > VersionInterval)
                    CheckVersion();
                Invalidate();
            };
            ticker.Start();
        }

        /// <summary>
        /// Scales the photo to cover the window, then darkens it with three gradients: a
        /// left-to-right wash, a band across the top 140 pixels, and a dock shading the bottom 110
        /// pixels.
        /// </summary>
        private static Bitmap BuildBackground()
        {
            Bitmap source = Art.Image("space.jpg");
            var bmp = new Bitmap(W, H);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // Cover-scaled the way CSS background-size:cover does it.
                float scale = Math.Max((float)W / source.Width, (float)H / source.Height);
                // Example: for a 1920×1080 photo the scale is max(0.521, 0.574) = 0.574, giving
                // 1102×620; drawn at x = −51, the image overflows and is cropped evenly on both
                // sides instead of leaving bars.
                float w = source.Width * scale, h = source.Height * scale;
                g.DrawImage(source, (W - w) / 2f, (H - h) / 2f, w, h);

                // Alpha fades from 205 on the left edge to 90 on the right, so the left side of
                // the photo is darkened more than the right.
                using (var wash = new LinearGradientBrush(new Rectangle(0, 0, W, H),
                    Color.FromArgb(205, 6, 9, 16), Color.FromArgb(90, 6, 9, 16), LinearGradientMode.Horizontal))
                    g.FillRectangle(wash, 0, 0, W, H);

                // Fades from alpha 150 at the top edge to fully transparent 140 pixels down.
                using (var top = new LinearGradientBrush(new Rectangle(0, 0, W, 140),
                    Color.FromArgb(150, 4, 6, 12), Color.FromArgb(0, 4, 6, 12), LinearGradientMode.Vertical))
                    g.FillRectangle(top, 0, 0, W, 140);

                // Starts transparent at y 510 and reaches alpha 220 at the bottom edge, darkening
                // the area behind the bottom bar that starts at BarTop.
                using (var dock = new LinearGradientBrush(new Rectangle(0, 510, W, 110),
                    Color.FromArgb(0, 4, 6, 12), Color.FromArgb(220, 4, 6, 12), LinearGradientMode.Vertical))
                    g.FillRectangle(dock, 0, 510, W, 110);
            }
            return bmp;
        }

        /// <summary>
        /// Creates one borderless overlay box in the field colour and adds it to the form; the
        /// Enter handler makes each box submit the form.
        /// </summary>
        private TextBox Field(int tabIndex, bool password)
        {
            var box = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = FieldColor,
                ForeColor = Ink,
                Font = Ui(16f),
                TabIndex = tabIndex,
                UseSystemPasswordChar = password,
            };
            box.MaxLength = 128;
            box.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true; // there is no default button to beep at
                Submit();
            };
            // The focus styling of a field is painted by the form, not the box, so focus changes
            // have to trigger a repaint.
            box.GotFocus += (_, _) => Invalidate();
            box.LostFocus += (_, _) => Invalidate();
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Starts the first update run before any login, so the manifest is fetched while the saved
        /// credentials are tried; if downloads are gated, that run stops at the access check, and
        /// AfterLoginAsync starts a new run once access is confirmed.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Work is the update-run task; LayoutFields then places the text boxes over the
            // painted fields.
            Work = RunAsync(false);
            LayoutFields();

            // The property pattern matches only when saved credentials exist; the login reuses
            // them with remember set to true.
            if (_account.Remembered() is { } saved)
            {
                string name = saved.Name, password = saved.Password;
                _nameBox.Text = name;
                _ = LoginAsync(() => _account.LoginAsync(name, password, true, _cts.Token));
            }
            else
            {
                _nameBox.Focus();
            }
        }

        /// <summary>
        /// Positions the overlay boxes over the painted field rectangles for the current mode. All
        /// boxes are hidden when logged in, the repeat box shows only in register mode, and all are
        /// disabled while an auth call runs. Call it after any change to _registerMode, login state
        /// or _authBusy.
        /// </summary>
        private void LayoutFields()
        {
            bool show = !_account.LoggedIn;

            void Place(TextBox box, Rectangle field, bool visible)
            {
                box.Visible = show && visible;
                // Insets 12 pixels on each side and centres the box vertically, nudged 1 pixel
                // down; e.g. a 44-pixel field and a 22-pixel box give y = field.Y + 12.
                box.Bounds = new Rectangle(
                    field.X + 12,
                    field.Y + (field.Height - box.PreferredHeight) / 2 + 1,
                    field.Width - 24, box.PreferredHeight);
                box.Enabled = !_authBusy;
            }

            // The name and password boxes move between the login and register rectangles, so the
            // same controls serve both modes.
            Place(_nameBox, _registerMode ? RegName : LoginName, true);
            Place(_passwordBox, _registerMode ? RegPassword : LoginPassword, true);
            Place(_repeatBox, RegRepeat, _registerMode);

            Invalidate();
        }

        /// <summary>
        /// Handles Enter and the submit control. When logged in, it plays if the game is ready.
        /// Otherwise it validates in order (empty fields, then for registration a password
        /// mismatch, then a missing company) and starts LoginAsync with the matching account call.
        /// </summary>
        private void Submit()
        {
            if (_authBusy) return;

            if (_account.LoggedIn)
            {
                if (_ready) Play();
                return;
            }

            // The name is trimmed before the emptiness check; the password is used exactly as
            // typed.
            string name = _nameBox.Text.Trim();
            string password = _passwordBox.Text;
            if (name.Length == 0 || password.Length == 0)
            {
                _authError = Lang.T("Enter your pilot name and password.");
                Invalidate();
                return;
            }

            if (!_registerMode)
            {
                _ = LoginAsync(() => _account.LoginAsync(name, password, _remember, _cts.Token));
                return;
            }

            // The repeat box is compared only in register mode; login ignores it.
            if (password != _repeatBox.Text)
            {
                _authError = Lang.T("The passwords do not match.");
                Invalidate();
                return;
            }
            if (_company == 0)
            {
                _authError = Lang.T("Choose your company.");
                Invalidate();
                return;
            }

            _ = LoginAsync(() => _account.RegisterAsync(name, password, _company, _remember, _cts.Token));
        }

        /// <summary>
        /// Runs one login or register call with the form locked. The call's result becomes
        /// _authError. On success the password boxes are cleared and the post-login steps run
        /// before the fields are laid out again; on failure focus goes back to the name box if it
        /// is empty, else to the password box.
        /// </summary>
        private async Task LoginAsync(Func<Task<string>> call)
        {
            _authBusy = true;
            _authError = null;
            LayoutFields();
            try
            {
                _authError = await call();
            }
            catch (OperationCanceledException)
            {
                return; // disposing
            }
            finally
            {
                // Cleared before the LayoutFields call below, so the boxes are enabled again when
                // it runs.
                _authBusy = false;
            }

            if (_account.LoggedIn)
            {
                // Both password boxes are emptied once the account reports a login, so no typed
                // password stays in the hidden controls.
                _passwordBox.Text = _repeatBox.Text = "";
                await AfterLoginAsync();
            }
            LayoutFields();
            // Runs only after a failure; a logged-in form hides the boxes, so there is nothing to
            // focus.
            if (!_account.LoggedIn) (_nameBox.Text.Length == 0 ? _nameBox : _passwordBox).Focus();
        }

        // ---- Discord gate -----------------------------------------------------------

        // Set when the manifest asks for a Discord member behind every download.
        private bool Gated { get { return _manifest?.FilesRequireAuth ?? false; } }

        /// <summary>
        /// Without the gate, access is always granted; with it, a missing Discord status counts as
        /// not a member.
        /// </summary>
        private bool HasAccess
        {
            get { return !Gated || (_account.LoggedIn && (_discord?.Member ?? false)); }
        }

        /// <summary>
        /// Unlike !HasAccess, this is false while logged out, so the Discord prompt appears only
        /// after login; a null or false membership both count as needing the link.
        /// </summary>
        private bool NeedsDiscord
        {
            get { return Gated && _account.LoggedIn && _discord?.Member != true; }
        }

        /// <summary>
        /// Reads the Discord status when gated, returns to the home page, forces a profile refresh,
        /// then either starts an update run (access granted, not ready, none running) or plays if
        /// AutoPlay is on and the game is ready.
        /// </summary>
        private async Task AfterLoginAsync()
        {
            if (Gated)
                _discord = await _account.DiscordStatusAsync(_cts.Token);

            _page = "home";
            RefreshProfile(true);

            // If a run is still active it is left alone; that run checks HasAccess itself after
            // fetching the manifest.
            if (HasAccess && !_ready && !_busy)
                Work = RunAsync(false);
            else if (AutoPlay && _ready && HasAccess)
                Play();
            Invalidate();
        }

        /// <summary>
        /// Asks the server for a link URL, opens it in a browser (or in the OpenBrowser hook), then
        /// polls the membership status. Once membership is confirmed, it starts an update run if
        /// none is active and the game is not ready; otherwise it leaves an error note.
        /// </summary>
        private async void ConnectDiscord()
        {
            if (_discordWaiting) return;

            _discordWaiting = true;
            _discordNote = Lang.T("Opening Discord in your browser ...");
            _discordNoteError = false;
            Invalidate();
            try
            {
                string url = await _account.DiscordLinkUrlAsync(_cts.Token);
                if (url == null)
                {
                    _discordNote = Lang.T("The server could not start the link. Please try again.");
                    _discordNoteError = true;
                    return;
                }

                // The hook is awaited in place of the shell launch, so a caller can observe the
                // URL without a browser.
                if (OpenBrowser != null)
                {
                    await OpenBrowser(url);
                }
                else
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    catch (Win32Exception)
                    {
                        _discordNote = Lang.T("No browser could be opened.");
                        _discordNoteError = true;
                        return;
                    }
                }
                _discordNote = Lang.T("Confirm on Discord in your browser, then come back here.");

                // Asks again every two seconds, for up to five minutes.
                for (int i = 0; i < 150; i++)
                {
                    await Task.Delay(2000, _cts.Token);
                    DiscordStatus status = await _account.DiscordStatusAsync(_cts.Token);
                    // A failed status read still uses up one of the 150 attempts, and it leaves
                    // _discord unchanged.
                    if (status == null) continue;
                    _discord = status;
                    if (status.Member) break;
                }

                // If every status read failed, _discord still holds whatever it had before the
                // loop.
                if (_discord?.Member ?? false)
                {
                    _discordNote = null;
                    if (!_ready && !_busy) Work = RunAsync(false);
                }
                else
                {
                    _discordNote = Lang.T("Not linked yet. Are you on our Discord server? Join it and press the button again.");
                    _discordNoteError = true;
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the button is always
                // re-enabled.
                _discordWaiting = false;
                Invalidate();
            }
        }

        /// <summary>
        /// Opens the server's invite link through the shell; if no handler can be started, the
        /// click does nothing.
        /// </summary>
        private void OpenInvite()
        {
            if (string.IsNullOrEmpty(_discord?.Invite)) return;
            try
            {
                Process.Start(new ProcessStartInfo(_discord.Invite) { UseShellExecute = true });
            }
            catch (Win32Exception)
            {
            }
        }

        /// <summary>
        /// Paints the Discord card over the play area: title, explanation, a gradient button whose
        /// colours follow the waiting, hover and pressed states, an optional join link when the
        /// status carries an invite, and the current note in the error colour or the muted colour.
        /// </summary>
        private void DrawDiscord(Graphics g)
        {
            using (var card = new SolidBrush(Card))
                Fill(g, card, PlayCard, 10f);
            using (var edge = new Pen(Color.FromArgb(120, Blurple)))
                Stroke(g, edge, PlayCard, 10f);

            using (var ink = new SolidBrush(Ink))
                g.DrawString(Lang.T("LINK YOUR DISCORD"), _h3, ink, 672f, 166f);
            using (var soft = new SolidBrush(Soft))
                g.DrawString(Lang.T("To download and play, link your pilot with Discord. You must be a member of our Discord server."),
                    _bodySmall, soft, new RectangleF(672f, 192f, 280f, 60f));

            bool hot = !_discordWaiting && _hover == "discord";
            // The pressed look applies only while the pointer is still on the button: (x, y, w, h)
            // becomes (x+1, y+2, w−2, h−2), which keeps the bottom edge in place and pulls the top
            // down 2 pixels.
            Rectangle button = hot && _pressed == "discord"
                ? new Rectangle(DiscordRect.X + 1, DiscordRect.Y + 2, DiscordRect.Width - 2, DiscordRect.Height - 2)
                : DiscordRect;
            // Waiting shows a grey button, hover a lighter blurple, otherwise the normal blurple
            // top.
            Color top = _discordWaiting ? Art.Hex(0x3A4252) : hot ? Art.Hex(0x7983F5) : Blurple;
            Color bottom = _discordWaiting ? Art.Hex(0x262C38) : Art.Hex(0x4752C4);
            using (var fill = new LinearGradientBrush(button, top, bottom, LinearGradientMode.Vertical))
                Fill(g, fill, button, 9f);
            using (var shine = new Pen(Color.FromArgb(90, 255, 255, 255)))
                g.DrawLine(shine, button.X + 10, button.Y + 1, button.Right - 10, button.Y + 1);
            using (var caption = new SolidBrush(_discordWaiting ? Muted : Color.White))
                g.DrawString(_discordWaiting ? Lang.T("WAITING FOR DISCORD") : Lang.T("CONNECT DISCORD"), _submit, caption,
                    new RectangleF(button.X, button.Y + 1, button.Width, button.Height),
                    new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });

            // The join link is drawn only when the status carries an invite, matching the guard in
            // OpenInvite.
            if (!string.IsNullOrEmpty(_discord?.Invite))
            {
                using (var link = new SolidBrush(_hover == "join" ? Ink : Accent))
                    g.DrawString(Lang.T("Not on our Discord yet? Join it here"), _bodySmall, link, JoinRect.X, JoinRect.Y);
            }

            if (_discordNote != null)
            {
                using (var note = new SolidBrush(_discordNoteError ? Offline : Muted))
                    g.DrawString(_discordNote, _small, note, new RectangleF(672f, 342f, 280f, 36f));
            }
        }

        /// <summary>
        /// With KeyPreview on, the form sees Enter before any text box. While logged out it leaves
        /// Enter to the boxes' own handler, so Submit is not called twice; while logged in the
        /// boxes are hidden, and Enter here leads to Play.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Marking the key handled stops it from reaching a focused control after Submit has
            // run.
            if (e.KeyCode != Keys.Enter || !_account.LoggedIn) return;
            e.Handled = true;
            Submit();
        }

        // ---- updates ----------------------------------------------------------------

        private async Task RunAsync(bool fullCheck)
        {
            // Update pipeline: fetch the manifest with retries, update the launcher itself and
            // restart if needed, check download access, then update the game and mark it ready. A
            // call while another run is active returns at once without doing anything.
            if (_busy) return;

            _busy = true;
            _error = null;
            _ready = false;
            _progress = null;
            try
            {
                _statusText = Lang.T("Connecting to the server ...");

                // A server that is starting or unreachable is tried every five seconds, 24 times.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        // Attempts 1 to 23 wait five seconds after a starting or unreachable
                        // server, about 115 seconds in all; on attempt 24 the filter no longer
                        // matches and the exception leaves the loop.
                        _manifest = await _updater.FetchManifestAsync(_cts.Token);
                        break;
                    }
                    catch (Exception e) when ((e is ServerStartingException || e is HttpRequestException) && attempt < 24)
                    {
                        _statusText = e is ServerStartingException
                            ? Lang.T("The server is starting ...")
                            : Lang.T("Waiting for the server ...");
                        await Task.Delay(TimeSpan.FromSeconds(5), _cts.Token);
                    }
                }

                _statusText = Lang.T("Checking the launcher ...");
                // When the launcher replaces itself, the new executable is started with the same
                // arguments and this window closes; arguments containing spaces are re-quoted, so
                // "a b" is passed as one argument again.
                if (await _updater.UpdateSelfAsync(_manifest, _cts.Token))
                {
                    _statusText = Lang.T("Launcher updated, restarting ...");
                    Process.Start(Application.ExecutablePath,
                        string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)));
                    Close();
                    return;
                }

                // Fetched only when not already known, so AfterLoginAsync and ConnectDiscord
                // results are reused.
                if (Gated && _account.LoggedIn && _discord == null)
                    _discord = await _account.DiscordStatusAsync(_cts.Token);

                // Ends the run without an error and with _ready still false; the status line tells
                // the user what is missing.
                if (!HasAccess)
                {
                    _statusText = _account.LoggedIn
                        ? Lang.T("Link Discord to download the game")
                        : Lang.T("Log in to download the game");
                    return;
                }

                if (fullCheck) _updater.ForgetLocalState();

                // The callback only stores the latest progress; the 100 ms timer repaint is what
                // shows it.
                await _updater.UpdateGameAsync(_manifest, p => _progress = p, _cts.Token);
                _ready = true;
                _statusText = Lang.T("Ready to launch");

                // AutoPlay needs a login as well, because Play refuses without one.
                if (AutoPlay && _account.LoggedIn) Play();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e) when (e is UpdateException || e is HttpRequestException || e is IOException
                                      || e is UnauthorizedAccessException || e is SerializationException)
            {
                // Only these failure types become a message on screen; cancellation is silent.
                _error = Describe(e);
                _statusText = _error;
            }
            finally
            {
                _busy = false;
            }
            Invalidate();
        }

        // True when the server has a build other than the one installed.
        private async Task<bool> NewBuildAsync()
        {
            // Compares the server's current build with the manifest's version; an empty server
            // version counts as no new build. As a side effect it copies the server's Online value
            // into the manifest. Network, parse and timeout failures give false, while
            // cancellation through _cts propagates.
            if (_manifest == null) return false;
            try
            {
                BuildVersion build = await _updater.FetchVersionAsync(_cts.Token);
                if (build == null) return false;
                _manifest.Online = build.Online;
                // Example: manifest 1.4 and server 1.5 give true; a server reply with an empty
                // version gives false.
                return !string.IsNullOrEmpty(build.Version) && build.Version != _manifest.Version;
            }
            catch (Exception e) when (e is HttpRequestException || e is SerializationException
                                      || (e is TaskCanceledException && !_cts.IsCancellationRequested))
            {
                return false;
            }
        }

        /// <summary>
        /// Called from the timer; skips while a run, another check or the game is active, or before
        /// any manifest exists, and starts an update run when the server reports a different build.
        /// </summary>
        private async void CheckVersion()
        {
            _versionChecked = DateTime.UtcNow;
            // The timestamp is written before the guard, so a skipped check still waits a full
            // interval before the next try.
            if (_versionBusy || _busy || GameRunning || _manifest == null) return;

            _versionBusy = true;
            try
            {
                if (await NewBuildAsync() && !_busy && !GameRunning)
                    Work = RunAsync(false);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _versionBusy = false;
            }
        }

        /// <summary>
        /// Turns an update failure into display text: a TLS failure anywhere in the inner-exception
        /// chain gives the certificate message, any other HttpRequestException the unreachable
        /// message, and anything else its own message.
        /// </summary>
        private static string Describe(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                // The "SSL"/"TLS" message match catches handshake failures that are not wrapped as
                // AuthenticationException.
                if (e is AuthenticationException || e.Message.Contains("SSL") || e.Message.Contains("TLS"))
                    return "The server's certificate is not trusted (check the pin in launcher.json).";
            }
            // This is checked only after the whole chain has been searched for a TLS cause.
            if (ex is HttpRequestException) return Lang.T("The server is not reachable right now.");
            return ex.Message;
        }

        // ---- playing ----------------------------------------------------------------

        private bool GameRunning { get { return _game != null && !_game.HasExited; } }

        private bool CloseAfterPlay { get; set; }

        /// <summary>
        /// Runs on the UI thread after the game process exits: it restores and activates the
        /// window, refreshes the profile and starts an update run if none is active, so a build
        /// published during play is fetched.
        /// </summary>
        private void GameEnded()
        {
            _game = null;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            RefreshProfile(true);
            // Starting a run clears _ready until the run finishes.
            if (!_busy) Work = RunAsync(false);
            Invalidate();
        }

        /// <summary>
        /// Launch sequence: check the preconditions, ask the server for a newer build (under
        /// _authBusy), update first if one exists, fetch a game session, re-check the Discord gate,
        /// then start the game and watch for it to exit. Each awaited step can end the launch
        /// early.
        /// </summary>
        private async void Play()
        {
            if (!_ready || !_account.LoggedIn || _authBusy || GameRunning) return;

            _authBusy = true;
            Invalidate();
            bool newBuild;
            try
            {
                newBuild = await NewBuildAsync();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                _authBusy = false;
            }

            if (newBuild)
            {
                await RunAsync(false);
                // Rechecked because the update run may have failed, or another action may have
                // started during the await.
                if (!_ready || _authBusy || GameRunning) return;
            }

            _authBusy = true;
            string session;
            try
            {
                session = await _account.SessionForGameAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                _authBusy = false;
            }

            // A missing session means the account refused; its last error is shown on the form.
            if (session == null)
            {
                _authError = _account.LastError;
                LayoutFields();
                return;
            }

            // Membership is re-read right before launching, so access lost since login blocks the
            // start.
            if (Gated)
            {
                _discord = await _account.DiscordStatusAsync(_cts.Token);
                if (!HasAccess)
                {
                    Invalidate();
                    return;
                }
            }

            try
            {
                // Trim removes the trailing space when there are no extra arguments, e.g. "-lang
                // en " becomes "-lang en".
                _game = _updater.StartGame(session, ("-lang " + Lang.Code + " " + GameArguments).Trim());
                if (CloseAfterPlay)
                {
                    Close();
                    return;
                }

                // Without this the Process object never raises Exited.
                _game.EnableRaisingEvents = true;
                _game.Exited += (_, _) =>
                {
                    try
                    {
                        // Exited fires off the UI thread, so GameEnded is marshalled with
                        // BeginInvoke; if the window handle is destroyed between the check and the
                        // call, the InvalidOperationException is ignored.
                        if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(GameEnded));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                };
                // The launcher minimises while the game runs; GameEnded restores it.
                WindowState = FormWindowState.Minimized;
                Invalidate();
            }
            catch (Exception e) when (e is UpdateException || e is Win32Exception || e is IOException)
            {
                _error = e.Message;
                _statusText = _error;
            }
        }

        // ---- mouse ------------------------------------------------------------------

        private string HitTest(Point p)
        {
            // Precedence order: the language list first (it can cover other controls), then the
            // window buttons, then the logged-in shell, then the logged-out form. A null result
            // means empty space.
            string lang = LangHitTest(p);
            if (lang != null) return lang;

            if (CloseRect.Contains(p)) return "close";
            if (MinRect.Contains(p)) return "min";
            if (_account.LoggedIn) return ShellHitTest(p);

            if (CheckRect.Contains(p)) return "check";
            if (FolderRect.Contains(p)) return "folder";
            if (TabLogin.Contains(p)) return "tab-login";
            if (TabRegister.Contains(p)) return "tab-register";

            if (_registerMode)
            {
                for (int i = 0; i < CompanyRects.Length; i++)
                    if (CompanyRects[i].Contains(p)) return "company" + (i + 1);
                return RegButton.Contains(p) ? "submit" : null;
            }

            if (RememberRect.Contains(p)) return "remember";
            return LoginButton.Contains(p) ? "submit" : null;
        }

        /// <summary>
        /// Decides whether the hovered id gets the hand cursor. The play control counts as usable
        /// either when a launch could start or when a finished run left an error to retry.
        /// </summary>
        private bool Usable(string control)
        {
            switch (control)
            {
                case "play":
                    // Example: after a failed update run (_error set, _busy false) play is usable
                    // even though _ready is false.
                    return (_ready && !_authBusy && !NeedsDiscord && !GameRunning) || (_error != null && !_busy);
                case "sec-change":
                    return !_secBusy;
                case "check":
                case "menu-check":
                    return !_busy && HasAccess;
                case "discord":
                    return !_discordWaiting;
                case "submit":
                case "signout":
                    return !_authBusy;
            }
            if (control != null && (control.StartsWith("tab-") || control.StartsWith("company")))
                return !_authBusy;
            // Ids not listed above are always usable; empty space never is.
            return control != null;
        }

        /// <summary>
        /// Updates the hover id and cursor, and drags the window when the left button went down on
        /// empty space.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _hover = HitTest(e.Location);
            Cursor = Usable(_hover) ? Cursors.Hand : Cursors.Default;
            // e.X and e.Y are client coordinates, and the window moves with the cursor, so the
            // offset from the press point stays constant; pressing at (100,10) and moving to
            // (130,15) shifts the window by (30,5).
            if (e.Button == MouseButtons.Left && _pressed == null)
                Location = new Point(Location.X + e.X - _dragFrom.X, Location.Y + e.Y - _dragFrom.Y);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover id so no control keeps its hover look after the pointer leaves the
            // window.
            _hover = null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The press point in client coordinates becomes the drag anchor for OnMouseMove, and
            // the hit control, if any, suppresses dragging.
            _dragFrom = e.Location;
            _pressed = HitTest(e.Location);
        }
    }
}
