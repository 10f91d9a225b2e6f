/*
 * Paints the launcher's signed-out screen and turns mouse input into actions. OnPaint hands
 * drawing to Draw, which shows either the signed-in shell or the header, news list, account card,
 * footer and language list. Painting and input share string tags: the tags HitTest returns are the
 * ones stored in _hover and _pressed, and the drawing code compares against them to show hover and
 * pressed looks. OnMouseUp acts only when a release lands on the same tag that was pressed.
 * DrawNews records the news content height in _newsHeight, and the wheel handler clamps
 * _newsScroll with it, so scrolling is bounded by the last painted layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace JaldaLix.Launcher
{
    // The launcher window, drawn by hand: header, news, the account card and
    // the play button.
    public sealed partial class LauncherForm : Form
    {
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var hit = HitTest(e.Location);

            // Language list entries are handled before anything else and return early, so a click
            // inside the open list neither closes it first nor reaches the actions below.
            if (hit?.StartsWith("lang-") == true)
            {
                if (hit == _pressed) LangClick(hit);
                _pressed = null;
                return;
            }
            // Any other release closes an open language list, whether or not it hits a button.
            if (_langOpen) LangClick(null);

            // A click outside the open menu closes it. If the click was on "more" itself, the tag
            // is dropped so the same click doesn't reopen the menu it just closed.
            if (_menuOpen && !(hit?.StartsWith("menu-") == true)) { _menuOpen = false; if (hit == "more") hit = null; }

            // An action needs press and release on the same tag, Usable must accept the tag, and
            // ShellClick must not have consumed it first. Dragging off a button and releasing
            // elsewhere does nothing.
            if (hit != null && hit == _pressed && Usable(hit) && !ShellClick(hit))
            {
                switch (hit)
                {
                    // Cancelling _cts before Close signals any running work to stop; OnFormClosing
                    // cancels it again, which is harmless.
                    case "close": _cts.Cancel(); Close(); break;
                    case "min": WindowState = FormWindowState.Minimized; break;
                    case "play":
                        // When not ready, the same button starts a quick (non-full) update run,
                        // which is how the red RETRY state in DrawPlayButton takes effect.
                        if (_ready) Play(); else Work = RunAsync(fullCheck: false);
                        break;
                    case "check": Work = RunAsync(fullCheck: true); break;
                    case "folder":
                        // The folder is created first so the explorer process opens an existing
                        // path even before any download.
                        Directory.CreateDirectory(_updater.GameDirectory);
                        Process.Start("explorer.exe", $"\"{_updater.GameDirectory}\"");
                        break;
                    case "submit": Submit(); break;
                    case "discord": ConnectDiscord(); break;
                    case "join": OpenInvite(); break;
                    case "remember": _remember = !_remember; break;
                    case "tab-login":
                    case "tab-register":
                        // Switching tabs clears a stale form error and re-lays the text boxes for
                        // the chosen mode before focusing the name box.
                        _registerMode = hit == "tab-register";
                        _authError = null;
                        LayoutFields();
                        _nameBox.Focus();
                        break;
                    case "signout": SignOut(); break;
                    case "company1":
                    case "company2":
                    case "company3":
                        // Character 7 of the tag is its trailing digit: "company2"[7] is '2',
                        // which gives 2. _company therefore holds 1 to 3, matching the i + 1 test
                        // in CompanyTile.
                        _company = hit[7] - '0';
                        break;
                }
            }
            _pressed = null;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Signed-in pages other than home own the wheel; the news list only scrolls on the
            // signed-out screen.
            if (_account.LoggedIn && _page != "home") { ShellWheel(e); return; }
            if (NewsArea.Contains(e.Location))
                _newsScroll = Math.Max(0, Math.Min(Math.Max(0, _newsHeight - NewsArea.Height), _newsScroll - e.Delta / 3f));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_pagesDir != null)
            {
                // Each close appends its reason and the current stack trace to pages.log, but only
                // when _pagesDir is set; an IOException while writing is ignored so closing still
                // goes ahead.
                try { File.AppendAllText(Path.Combine(_pagesDir, "pages.log"), $"closing {e.CloseReason}{Environment.NewLine}" + Environment.StackTrace + Environment.NewLine); }
                catch (IOException) { }
            }
            // Cancels background work before the base handler lets the form close.
            _cts.Cancel();
            base.OnFormClosing(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Any exception from drawing is caught so a broken paint can't take the window down.
            try { Draw(e.Graphics); }
            catch (Exception ex)
            {
                // Only the first paint failure is logged; later ones are swallowed too.
                if (_paintFailed) return;
                _paintFailed = true;
                // The timestamp uses the sortable "s" format; a failure to write the log is
                // ignored.
                try { File.AppendAllText(Path.Combine(_updater.BaseDirectory, "launcher.log"), DateTime.Now.ToString("s") + " paint: " + ex + Environment.NewLine); }
                catch (IOException) { }
            }
        }

        private void Draw(Graphics g)
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The pre-rendered background is drawn at 1:1 with no scaling, so it must already
            // match the window size.
            g.DrawImageUnscaled(_background, 0, 0);
            // DrawRectangle covers width + 1 pixels, so W - 1 × H - 1 outlines the whole window.
            using (var border = new Pen(Color.FromArgb(60, Accent))) g.DrawRectangle(border, 0, 0, W - 1, H - 1);
            // When signed in, the shell replaces all of the signed-out layout below.
            if (_account.LoggedIn) { DrawShell(g); return; }
            DrawHeader(g);
            DrawNews(g);
            DrawAccount(g);
            DrawFooter(g);
            DrawLangList(g);   // last, so it lays over the cards it drops onto
        }

        private void DrawAccount(Graphics g)
        {
            using (var card = new SolidBrush(Card))
                Fill(g, card, AccountCard, 10);
            using (var border = new Pen(CardBorder))
                Stroke(g, border, AccountCard, 10);

            var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using (var bar = new SolidBrush(Color.FromArgb(150, 6, 10, 18)))
                Fill(g, bar, new Rectangle(TabLogin.X - 2, TabLogin.Y - 2, 284, NavH), 8);
            foreach (var (rect, tag, caption) in new[] { (TabLogin, "tab-login", Lang.T("LOG IN")), (TabRegister, "tab-register", Lang.T("CREATE PILOT")) })
            {
                // A tab is active when its tag agrees with _registerMode; hover shading only
                // applies to the inactive tab.
                var active = (tag == "tab-register") == _registerMode;
                var hover = !active && _hover == tag;
                if (active)
                {
                    using (var fill = new LinearGradientBrush(rect, Art.Hex(0x22324D), Art.Hex(0x16213A), LinearGradientMode.Vertical))
                        Fill(g, fill, rect, 7);
                }
                else if (hover)
                {
                    using (var fill = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) Fill(g, fill, rect, 7);
                }
                if (active)
                {
                    // the active tab's gold underline
                    using (var line = new SolidBrush(Gold))
                        Fill(g, line, new RectangleF(rect.X + 22, rect.Bottom - 3, rect.Width - 44, 2), 1);
                }
                using (var ink = new SolidBrush(active ? Ink : Muted))
                    g.DrawString(caption, _button, ink, rect, center);
            }

            // Register mode draws its own fields, company picker and button, then returns before
            // the login-only controls.
            if (_registerMode)
            {
                FieldBox(g, Lang.T("PILOT NAME"), RegName, _nameBox);
                FieldBox(g, Lang.T("PASSWORD"), RegPassword, _passwordBox);
                FieldBox(g, Lang.T("REPEAT PASSWORD"), RegRepeat, _repeatBox);
                using (var ink = new SolidBrush(Muted))
                    g.DrawString(Lang.T("COMPANY"), _label, ink, CompanyRects[0].X, CompanyRects[0].Y - 18);
                for (var i = 0; i < Companies.Length; i++) CompanyTile(g, i);
                ErrorText(g, RegError);
                GoldButton(g, RegButton, _authBusy ? Lang.T("CREATING ...") : Lang.T("CREATE PILOT"), _submit);
                return;
            }

            FieldBox(g, Lang.T("PILOT NAME"), LoginName, _nameBox);
            FieldBox(g, Lang.T("PASSWORD"), LoginPassword, _passwordBox);

            // Remember me: a rounded checkbox with its label.
            var box = new Rectangle(RememberRect.X, RememberRect.Y + 1, 18, 18);
            using (var fill = new SolidBrush(_remember ? Accent : FieldColor)) Fill(g, fill, box, 4);
            using (var ring = new Pen(_hover == "remember" ? Accent : Color.FromArgb(110, Color.White))) Stroke(g, ring, box, 4);
            if (_remember)
            {
                // The tick is a three-point polyline inside the 18 px box, drawn in a dark colour
                // so it shows on the accent fill.
                using (var check = new Pen(Art.Hex(0x06121E), 2.2f))
                    g.DrawLines(check, new[] { new PointF(box.X + 4, box.Y + 9), new PointF(box.X + 7.5f, box.Y + 13), new PointF(box.X + 14, box.Y + 5) });
            }
            using (var ink = new SolidBrush(Soft))
                g.DrawString(Lang.T("Remember me"), _bodySmall, ink, box.Right + 8, RememberRect.Y);

            ErrorText(g, LoginError);
            // The caption switches to the busy text while _authBusy is set; GoldButton greys the
            // same button at the same time.
            GoldButton(g, LoginButton, _authBusy ? Lang.T("LOGGING IN ...") : Lang.T("LOG IN"), _submit);
            using (var muted = new SolidBrush(Muted))
                g.DrawString(Lang.T("Forgot your password? Ask the server admin."), _small, muted, LoginButton.X, LoginButton.Bottom + 14);
        }

        // A labelled field: small caps label above, a rounded plate with the
        // TextBox's caret floating in its middle.
        private void FieldBox(Graphics g, string label, Rectangle field, TextBox box)
        {
            using (var ink = new SolidBrush(Muted))
                g.DrawString(label, _label, ink, field.X, field.Y - 18);
            using (var plate = new SolidBrush(FieldColor))
                Fill(g, plate, field, 7);
            // A focused text box gets a thicker accent ring; otherwise a faint white one.
            using (var ring = new Pen(box.Focused ? Accent : Color.FromArgb(70, Color.White), box.Focused ? 1.5f : 1f))
                Stroke(g, ring, field, 7);
        }

        // One company choice: a tile with the company's colour down its left
        // edge.
        private void CompanyTile(Graphics g, int i)
        {
            var r = CompanyRects[i];
            var (name, race, color) = Companies[i];
            // Tiles are numbered from 1 to match _company and the "company1".."company3" hit tags.
            var on = _company == i + 1;
            var hover = _hover == "company" + (i + 1);
            using (var fill = new SolidBrush(on ? Color.FromArgb(70, color) : hover ? Color.FromArgb(40, Color.White) : FieldColor))
                Fill(g, fill, r, 7);
            using (var ring = new Pen(on ? color : Color.FromArgb(70, Color.White), on ? 2f : 1f)) Stroke(g, ring, r, 7);
            // The colour stripe sits 8 px in from the left and is inset 9 px top and bottom, so it
            // shrinks with the tile height.
            using (var tab = new SolidBrush(color)) Fill(g, tab, new RectangleF(r.X + 8, r.Y + 9, 3, r.Height - 18), 1);
            using (var ink = new SolidBrush(on ? Ink : Soft))
                g.DrawString(name, _h3, ink, r.X + 16, r.Y + 4);
            using (var ink = new SolidBrush(Muted))
                g.DrawString(race, _tiny, ink, r.X + 16, r.Y + 25);
        }

        // The server's refusal ("username is already registered") or the
        // form's own (missing fields) above the form's button.
        private void ErrorText(Graphics g, Rectangle r)
        {
            // A form-side error set in _authError wins. The account's LastError is only shown
            // while no request is running, so an old server message disappears as soon as a new
            // attempt starts.
            var text = _authError ?? (_account.LastError != null && !_authBusy ? _account.LastError : null);
            if (string.IsNullOrEmpty(text)) return;
            using (var ink = new SolidBrush(Offline))
                g.DrawString(Lang.T(text), _bodySmall, ink, r);
        }

        // The gold form button: a soft glow behind a gradient pad, the label
        // centred on it; greyed while a request is running.
        private void GoldButton(Graphics g, Rectangle rect, string label, Font font)
        {
            var enabled = !_authBusy;
            // Hover and pressed both compare against the fixed "submit" tag, whichever rectangle
            // the button is drawn in.
            var hover = enabled && _hover == "submit";
            var pressed = hover && _pressed == "submit";
            // When pressed, the pad moves 1 px right and 2 px down and shrinks by 2 px, so it
            // looks sunk.
            var r = pressed ? new Rectangle(rect.X + 1, rect.Y + 2, rect.Width - 2, rect.Height - 2) : rect;
            if (enabled)
            {
                // The glow is the pad inflated by 5 px on each side, stronger on hover; a disabled
                // button gets no glow.
                using (var glow = new SolidBrush(Color.FromArgb(hover ? 70 : 40, Gold)))
                    Fill(g, glow, Rectangle.Inflate(r, 5, 5), 12);
            }
            using (var fill = new LinearGradientBrush(r, enabled ? (hover ? Art.Hex(0xFFD776) : Gold) : Art.Hex(0x3A4252), enabled ? GoldDark : Art.Hex(0x262C38), LinearGradientMode.Vertical))
                Fill(g, fill, r, 9);
            using (var sheen = new Pen(Color.FromArgb(100, 255, 255, 255)))
                g.DrawLine(sheen, r.X + 10, r.Y + 1, r.Right - 10, r.Y + 1);
            using (var ink = new SolidBrush(enabled ? Art.Hex(0x2A1A00) : Muted))
                g.DrawString(label, font, ink, new RectangleF(r.X, r.Y + 1, r.Width, r.Height), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        }

        private void DrawHeader(Graphics g)
        {
            var logo = Art.Image("logo.png");
            var h = 104f;
            // The logo is scaled to 104 px high with its aspect kept: a 400×200 image is drawn 208
            // px wide.
            var w = logo.Width * h / logo.Height;
            g.DrawImage(logo, 10, 18, w, h);

            // The status badge, right-aligned at the header's edge.
            var connected = _manifest != null;
            // There are three states: connected once a manifest exists, offline when there is an
            // error and no manifest, and connecting otherwise.
            var offline = _error != null && _manifest == null;
            var dot = connected ? Online : offline ? Offline : Muted;
            var text = connected
                ? Lang.F(_manifest.Online == 1 ? "ONLINE  ·  {0} PILOT" : "ONLINE  ·  {0} PILOTS", _manifest.Online)
                : offline ? Lang.T("OFFLINE") : Lang.T("CONNECTING");
            var size = g.MeasureString(text, _label);
            // The badge's right edge is pinned at x = 972. Its width is the text width plus 44 px:
            // 32 px for the dot and left gap, 12 px after the text. For example, 100 px of text
            // puts the badge at x = 828, 144 px wide.
            var badge = new RectangleF(972 - size.Width - 44, 62, size.Width + 44, 30);
            using (var fill = new SolidBrush(Color.FromArgb(170, 11, 16, 27))) Fill(g, fill, badge, 15);
            using (var border = new Pen(Color.FromArgb(110, dot))) Stroke(g, border, badge, 15);
            // The dot is a translucent 14 px glow with a solid 8 px core centred inside it.
            using (var glow = new SolidBrush(Color.FromArgb(70, dot))) g.FillEllipse(glow, badge.X + 11, badge.Y + 8, 14, 14);
            using (var core = new SolidBrush(dot)) g.FillEllipse(core, badge.X + 14, badge.Y + 11, 8, 8);
            using (var ink = new SolidBrush(Ink)) g.DrawString(text, _label, ink, badge.X + 32, badge.Y + 7);

            DrawLangButton(g);
            DrawWindowButtons(g);
        }

        // Minimise and close, highlighted on hover; close in red.
        private void DrawWindowButtons(Graphics g)
        {
            foreach (var (r, tag) in new[] { (MinRect, "min"), (CloseRect, "close") })
            {
                if (_hover == tag)
                {
                    // Close highlights in red on hover; minimise gets a faint white wash.
                    using (var fill = new SolidBrush(tag == "close" ? Color.FromArgb(210, 200, 50, 50) : Color.FromArgb(60, 255, 255, 255)))
                        Fill(g, fill, r, 5);
                }
                using (var ink = new Pen(Ink, 1.6f))
                {
                    var cx = r.X + r.Width / 2;
                    var cy = r.Y + r.Height / 2;
                    // Minimise is a single bar drawn below the centre; close is two crossing
                    // diagonals spanning ±5 px around it.
                    if (tag == "min") g.DrawLine(ink, cx - 6, cy + 4, cx + 6, cy + 4);
                    else
                    {
                        g.DrawLine(ink, cx - 5, cy - 5, cx + 5, cy + 5);
                        g.DrawLine(ink, cx - 5, cy + 5, cx + 5, cy - 5);
                    }
                }
            }
        }

        // The section caption above the news panel: an accent tick and the
        // small-caps title.
        private void SectionTitle(Graphics g, string title, float x, float y)
        {
            using (var tick = new SolidBrush(Accent))
                g.FillRectangle(tick, x, y + 3, 3, 12);
            using (var ink = new SolidBrush(Ink))
                g.DrawString(title, _label, ink, x + 10, y + 1);
        }

        private void DrawNews(Graphics g)
        {
            // A missing manifest is treated as an empty list, so the empty-state card below covers
            // loading, offline and no-news alike.
            var news = _manifest?.News ?? new List<NewsItem>();
            SectionTitle(g, Lang.T("LATEST NEWS"), NewsArea.X, NewsArea.Y - 26);
            // The graphics state is saved so the clip can be undone before the scrollbar, which
            // sits outside the panel, is drawn.
            var state = g.Save();
            // The clip is 4 px wider than the panel, so drawing may spill that far past its right
            // edge.
            g.SetClip(new Rectangle(NewsArea.X, NewsArea.Y, NewsArea.Width + 4, NewsArea.Height));
            // Items start above the panel top by the scroll amount; whatever falls outside the
            // clip isn't visible.
            var y = NewsArea.Y - _newsScroll;
            var textW = NewsArea.Width - 48;
            using (var card = new SolidBrush(Card))
            using (var border = new Pen(CardBorder))
            using (var muted = new SolidBrush(Muted))
            using (var gold = new SolidBrush(Gold))
            using (var ink = new SolidBrush(Ink))
            using (var soft = new SolidBrush(Soft))
            {
                if (news.Count == 0)
                {
                    var box = new Rectangle(NewsArea.X, (int)y, NewsArea.Width, 76);
                    Fill(g, card, box, 10);
                    Stroke(g, border, box, 10);
                    // The message is picked in order: no manifest and an error gives "No
                    // connection", no manifest alone gives "Loading", and a manifest with no items
                    // gives "No news yet".
                    g.DrawString(_manifest == null ? _error != null ? Lang.T("No connection to the server.") : Lang.T("Loading the news ...") : Lang.T("No news yet."), _body, muted, box.X + 24, box.Y + Pad);
                }

                for (var i = 0; i < news.Count; i++)
                {
                    var item = news[i];
                    var featured = i == 0;
                    // The "MORE NEWS" heading goes just before the second item and pushes it down
                    // 24 px.
                    if (i == 1)
                    {
                        using (var label = new SolidBrush(Muted))
                            g.DrawString(Lang.T("MORE NEWS"), _label, label, NewsArea.X + 2, y + 2);
                        y += 24;
                    }

                    var title = featured ? _title : _h3;
                    var body = featured ? _body : _bodySmall;
                    var titleSize = g.MeasureString(item.Title, title, textW);
                    var bodySize = g.MeasureString(item.Text, body, textW);
                    // A featured item is 66 px plus title and body heights; any other is 52 px
                    // plus the same. For example, a 20 px title and 40 px body make a featured
                    // card 126 px tall.
                    var height = (featured ? 22 : 16) + 16 + titleSize.Height + 6 + bodySize.Height + (featured ? 22 : 14);
                    var itemRect = new RectangleF(NewsArea.X, y, NewsArea.Width, height);
                    if (featured)
                    {
                        using (var fill = new LinearGradientBrush(itemRect, Color.FromArgb(215, 20, 30, 50), Color.FromArgb(190, 10, 15, 26), LinearGradientMode.Vertical))
                            Fill(g, fill, itemRect, 10);
                    }
                    else Fill(g, card, itemRect, 10);
                    using (var line = new Pen(featured ? Color.FromArgb(120, Accent) : CardBorder))
                        Stroke(g, line, itemRect, 10);

                    var tx = itemRect.X + 24;
                    var ty = itemRect.Y + (featured ? 20 : 14);
                    if (featured)
                    {
                        var badge = new RectangleF(tx, ty - 1, 38, 17);
                        using (var fill = new SolidBrush(Accent)) Fill(g, fill, badge, 4);
                        using (var badgeInk = new SolidBrush(Art.Hex(0x06121E)))
                            g.DrawString(Lang.T("NEW"), _label, badgeInk, badge, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                        // The featured date moves 46 px right to clear the 38 px "NEW" badge.
                        g.DrawString(Date(item.Date), _label, muted, tx + 46, ty);
                    }
                    else g.DrawString(Date(item.Date), _label, muted, tx, ty);
                    ty += 18;
                    g.DrawString(item.Title, title, featured ? gold : ink, new RectangleF(tx, ty, textW, titleSize.Height));
                    ty += titleSize.Height + 4;
                    g.DrawString(item.Text, body, featured ? ink : soft, new RectangleF(tx, ty, textW, bodySize.Height + 2));
                    // Cards are separated by a 12 px gap, which is also counted after the last
                    // one.
                    y += height + 12;
                }
            }

            // Adding the scroll back gives the full unscrolled content height. OnMouseWheel clamps
            // against it and the scrollbar below is sized from it.
            _newsHeight = y + _newsScroll - NewsArea.Y;
            g.Restore(state);
            if (_newsHeight > NewsArea.Height)
            {
                var bar = new RectangleF(NewsArea.X - 1, NewsArea.Bottom - 44, NewsArea.Width + 2, 44);
                // The bottom fade shows only while there is more content below, with 1 px of slack
                // for float rounding.
                if (_newsScroll < _newsHeight - NewsArea.Height - 1)
                    using (var fade = new LinearGradientBrush(bar, Color.FromArgb(0, 6, 9, 16), Color.FromArgb(235, 6, 9, 16), LinearGradientMode.Vertical))
                        g.FillRectangle(fade, bar.X, bar.Y + 1, bar.Width, bar.Height);

                // The thumb's length matches the visible fraction: a 400 px view of 800 px content
                // gives a 200 px thumb.
                var thumbH = NewsArea.Height * (NewsArea.Height / _newsHeight);
                // The thumb travels over the track length minus its own height. With 200 px of
                // scroll out of 400 possible, the thumb sits 100 px down.
                var thumbY = NewsArea.Y + (NewsArea.Height - thumbH) * (_newsScroll / Math.Max(1, _newsHeight - NewsArea.Height));
                using (var thumb = new SolidBrush(Color.FromArgb(130, Accent)))
                    Fill(g, thumb, new RectangleF(NewsArea.Right + 8, thumbY, 4, thumbH), 2);
            }
        }

        /// <summary>
        /// Dates are parsed strictly as yyyy-MM-dd and shown as day, full month name and year in
        /// Lang.Culture, upper-cased. Anything that doesn't match is shown as given.
        /// </summary>
        private static string Date(string iso) =>
            DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd MMMM yyyy", Lang.Culture).ToUpper(Lang.Culture) : iso;

        // Gold when ready to play; slate while updating or waiting on setup;
        // red after a failed update so the player retries rather than
        // launching a stale copy.
        private void DrawPlayButton(Graphics g, Rectangle rect)
        {
            // A failed state needs no finished update, a recorded error and no work still running;
            // only then does the button turn red.
            var failed = !_ready && _error != null && !_busy;
            var setup = NeedsDiscord || GameRunning;
            // Discord setup or a running game disables the button even when the update is ready; a
            // failed update stays clickable so it can be retried.
            var enabled = (_ready && !setup) || failed;
            var hover = enabled && _hover == "play";
            var pressed = hover && _pressed == "play";
            var r = pressed ? new Rectangle(rect.X + 1, rect.Y + 2, rect.Width - 2, rect.Height - 2) : rect;
            var primary = _ready && !setup;

            var top = primary ? (hover ? Art.Hex(0xFFD776) : Gold) : failed ? (hover ? Art.Hex(0xFF7A6A) : Art.Hex(0xE0533F)) : Art.Hex(0x3A4252);
            var bottom = primary ? GoldDark : failed ? Art.Hex(0xA8331F) : Art.Hex(0x262C38);

            if (primary)
            {
                using (var glow = new SolidBrush(Color.FromArgb(hover ? 75 : 45, Gold)))
                    Fill(g, glow, Rectangle.Inflate(r, 6, 6), 14);
            }
            using (var fill = new LinearGradientBrush(r, top, bottom, LinearGradientMode.Vertical)) Fill(g, fill, r, 10);
            using (var sheen = new Pen(Color.FromArgb(100, 255, 255, 255)))
                g.DrawLine(sheen, r.X + 10, r.Y + 1, r.Right - 10, r.Y + 1);

            // The caption is picked in priority order: in game, link Discord, starting (ready
            // while auth is busy), play, retry, and updating last.
            var caption = GameRunning ? Lang.T("IN GAME") : setup ? Lang.T("LINK DISCORD") : _ready && _authBusy ? Lang.T("STARTING") : _ready ? Lang.T("PLAY") : failed ? Lang.T("RETRY") : Lang.T("UPDATING");
            var font = primary ? _play : _submit;
            var ink = primary ? Art.Hex(0x2A1A00) : enabled ? Color.White : Muted;
            var size = g.MeasureString(caption, font);
            var play = primary ? 22f : 0f;
            // When gold, 22 px is set aside for the triangle and its gap, and triangle plus
            // caption are centred as one group. On a 300 px button with a 120 px caption, the
            // triangle starts 79 px in and the text 101 px in.
            var x = r.X + (r.Width - size.Width - play) / 2;
            using (var tile = new SolidBrush(ink))
            {
                if (primary)
                {
                    var cy = r.Y + r.Height / 2f + 1;
                    g.FillPolygon(tile, new[] { new PointF(x, cy - 9), new PointF(x + 15, cy), new PointF(x, cy + 9) });
                }

                // The text box is the measured width plus 4 px of slack, centred vertically, and 2
                // px lower to line up with the triangle.
                g.DrawString(caption, font, tile, new RectangleF(x + play, r.Y + 2, size.Width + 4, r.Height), new StringFormat { LineAlignment = StringAlignment.Center });
            }
        }
    }
}
