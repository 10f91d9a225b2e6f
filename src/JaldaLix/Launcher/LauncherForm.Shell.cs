/*
 * Routes clicks and wheel input for the signed-in launcher and paints its chrome: the top bar, the
 * current page body, the bottom status bar, the overflow menu and the language list. String ids
 * such as "page-…", "bell", "more" and "menu-…" serve both as click targets in ShellClick and as
 * values compared with _hover, so one id both picks an action and drives hover highlighting. The
 * top-bar chip and the pilot card both read _profile and draw placeholders while it is null. Small
 * static helpers format numbers, map company ids, compute level progress and scale icons.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace JaldaLix.Launcher
{
    public sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Returns false for every target while the account is not logged in, so the caller can
        /// treat the click as unhandled. Exact ids are matched first. The "page-" prefix is
        /// stripped by five characters, so "page-events" shows "events". Other prefixes are passed
        /// to per-page handlers, and their result is returned as is.
        /// </summary>
        private bool ShellClick(string target)
        {
            if (!_account.LoggedIn) {
                return false;
            }

            switch (target) {
                case "more":
                    _menuOpen = !_menuOpen;
                    return true;
                case "bell":
                    ShowPage("home");
                    _newsScroll = 0f;
                    MarkNewsSeen();
                    return true;
                // Each menu action closes the menu before acting. "menu-check" stores the task
                // returned by RunAsync(true) in Work.
                case "menu-check":   _menuOpen = false; Work = RunAsync(true); return true;
                // CreateDirectory runs first so Explorer opens a folder that exists. The path is
                // wrapped in quotes so spaces in it do not split the argument.
                case "menu-folder":  _menuOpen = false; Directory.CreateDirectory(_updater.GameDirectory); Process.Start("explorer.exe", "\"" + _updater.GameDirectory + "\""); return true;
                case "menu-signout": SignOut(); return true;
                default:
                    if (target.StartsWith("page-", StringComparison.Ordinal)) {
                        ShowPage(target.Substring(5));
                        return true;
                    }
                    break;
            }

            if (target.StartsWith("pilot-", StringComparison.Ordinal)) {
                return PilotClick(target);
            }
            if (target.StartsWith("rank-", StringComparison.Ordinal)) {
                return RankingsClick(target);
            }
            if (target.StartsWith("sec-", StringComparison.Ordinal)) {
                return SecurityClick(target);
            }
            return false;
        }

        /// <summary>
        /// Only the rankings page consumes wheel input. On every other page the event is dropped.
        /// </summary>
        private void ShellWheel(MouseEventArgs e)
        {
            if (_page == "rankings") {
                RankingsWheel(e);
            }
        }

        /// <summary>
        /// Paint order sets the stacking: top bar, then page body, then bottom bar. The menu and
        /// language list come last so they overlay everything. Any _page value not listed falls to
        /// the default layout.
        /// </summary>
        private void DrawShell(Graphics g)
        {
            DrawTopBar(g);
            switch (_page) {
                case "pilot":     DrawPilotPage(g);  break;
                case "rankings":  DrawRankingsPage(g); break;
                case "events":    DrawEventsPage(g);   break;
                case "security":  DrawSecurityPage(g);  break;
                default:
                    DrawNews(g);
                    // The right-hand card shows the Discord prompt instead of the pilot summary
                    // for as long as NeedsDiscord is true.
                    if (NeedsDiscord) DrawDiscord(g); else DrawPilotCard(g);
                    DrawInfo(g);
                    break;
            }

            DrawBottomBar(g);
            if (_menuOpen) {
                DrawMenu(g);
            }

            DrawLangList(g);
        }

        private void DrawTopBar(Graphics g)
        {
            Bitmap logo = Art.Image("logo.png");
            float logoHeight = 66f;
            // Scales the logo to a fixed height of 66 and keeps its aspect ratio. For example, a
            // 300×100 bitmap draws 198 wide.
            float logoWidth = logo.Width * logoHeight / logo.Height;
            g.DrawImage(logo, 12f, 14f, logoWidth, logoHeight);

            var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // nav[i] is paired with Pages[i] by index, so NavRects must return rectangles in page
            // order and no more of them than Pages holds.
            var nav = NavRects();
            for (int i = 0; i < nav.Count; i++) {
                Rectangle r = nav[i];
                bool active = _page == Pages[i].Id;
                // The hover wash applies only to inactive tabs; the active tab keeps its gradient
                // fill.
                bool hovered = !active && _hover == "page-" + Pages[i].Id;
                if (active) {
                    using (var fill = new LinearGradientBrush(r, Art.Hex(0x22324D, 220), Art.Hex(0x16213A, 220), LinearGradientMode.Vertical)) {
                        Fill(g, fill, r, 8f);
                    }
                } else if (hovered) {
                    using (var fill = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) {
                        Fill(g, fill, r, 8f);
                    }
                }
                if (active) {
                    using (var underline = new SolidBrush(Gold)) {
                        // The underline is inset 16 px on each side, 2 px tall, and sits 3 px
                        // above the tab's bottom edge.
                        Fill(g, underline, new RectangleF(r.X + 16, r.Bottom - 3, r.Width - 32, 2f), 1f);
                    }
                }
                using (var text = new SolidBrush(active ? Ink : hovered ? Soft : Muted)) {
                    g.DrawString(Lang.T(Pages[i].Title), _button, text, r, center);
                }
            }

            DrawLangButton(g);

            Rectangle bell = BellRect();
            bool bellHovered = _hover == "bell";
            using (var fill = new SolidBrush(bellHovered ? Color.FromArgb(60, Accent) : Color.FromArgb(170, 11, 16, 27))) {
                Fill(g, fill, bell, 18f);
            }
            using (var pen = new Pen(bellHovered ? Accent : CardBorder)) {
                Stroke(g, pen, bell, 18f);
            }
            DrawBell(g, bell.X + bell.Width / 2f, bell.Y + bell.Height / 2f);

            int unread = UnreadNews();
            if (unread > 0) {
                // The badge text caps at "9+", and two characters widen the badge from 18 to 24.
                // For example, 12 unread draws "9+" 24 wide, while 3 unread draws "3" 18 wide.
                string count = unread > 9 ? "9+" : unread.ToString(CultureInfo.InvariantCulture);
                var badge = new RectangleF(bell.Right - 14, bell.Y - 5, count.Length > 1 ? 24 : 18, 18f);
                using (var fill = new SolidBrush(Accent)) {
                    Fill(g, fill, badge, 9f);
                }
                using (var text = new SolidBrush(Art.Hex(0x06121E))) {
                    g.DrawString(count, _label, text, badge, center);
                }
            }

            Rectangle chip = ChipRect();
            // The chip highlights on the same "page-pilot" id as the pilot tab and the home pilot
            // card.
            bool chipHovered = _hover == "page-pilot";
            using (var fill = new SolidBrush(chipHovered ? Color.FromArgb(60, Accent) : Color.FromArgb(170, 11, 16, 27))) {
                Fill(g, fill, chip, 18f);
            }
            using (var pen = new Pen(chipHovered ? Accent : CardBorder)) {
                Stroke(g, pen, chip, 18f);
            }
            // The avatar is drawn only when there is a profile, a loaded avatar bitmap and a
            // nonzero Avatar value. Otherwise the profile's rank icon is used, and with no profile
            // at all an accent dot is drawn.
            if (_profile != null && _avatar != null && _profile.Avatar != 0L) {
                DrawAvatar(g, new RectangleF(chip.X + 6, chip.Y + 5, 26f, 26f), _profile, 13f);
            } else if (_profile != null) {
                DrawIcon(g, Art.Image("icons__rank" + _profile.Rank + ".png"), chip.X + 12, chip.Y + 6, 24f);
            } else {
                using (var dot = new SolidBrush(Accent)) {
                    g.FillEllipse(dot, chip.X + 18, chip.Y + 14, 8, 8);
                }
            }
            using (var text = new SolidBrush(Ink)) {
                // The displayed name falls back from the profile to the account, then to an empty
                // string.
                g.DrawString(_profile?.Name ?? _account.Name ?? "", _value, text,
                    new RectangleF(chip.X + 40, chip.Y, chip.Width - 46, chip.Height),
                    new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
            }

            DrawWindowButtons(g);

            // Draws a 1 px rule at y 92 and 944 wide, fading from translucent accent to
            // transparent.
            using (var rule = new LinearGradientBrush(new Rectangle(Pad, 92, 944, 1), Color.FromArgb(90, Accent), Color.FromArgb(0, Accent), LinearGradientMode.Horizontal)) {
                g.FillRectangle(rule, Pad, 92, 944, 1);
            }
        }

        /// <summary>
        /// Outlines a bell centred on (cx, cy): slightly flared sides joined by a Bezier dome and
        /// closed along the base. The arc from 0° to 180° runs clockwise in GDI+, so it draws the
        /// lower half-ellipse under the bell as the clapper.
        /// </summary>
        private static void DrawBell(Graphics g, float cx, float cy)
        {
            using (var pen = new Pen(Ink, 1.6f) { LineJoin = LineJoin.Round }) {
                using (var path = new GraphicsPath()) {
                    path.AddLine(cx - 7f, cy + 5f, cx - 6f, cy - 1f);
                    path.AddBezier(cx - 6f, cy - 1f, cx - 6f, cy - 9f, cx + 6f, cy - 9f, cx + 6f, cy - 1f);
                    path.AddLine(cx + 6f, cy - 1f, cx + 7f, cy + 5f);
                    path.CloseFigure();
                    g.DrawPath(pen, path);
                    g.DrawArc(pen, cx - 2.5f, cy + 5f, 5f, 4f, 0f, 180f);
                }
            }
        }

        private void DrawBottomBar(Graphics g)
        {
            using (var bar = new SolidBrush(Color.FromArgb(200, 4, 6, 12))) {
                g.FillRectangle(bar, 1, BarTop, 998, 71);
            }
            using (var line = new Pen(Color.FromArgb(50, 255, 255, 255))) {
                g.DrawLine(line, 1, BarTop, 998, BarTop);
            }

            // The bar shows online when a manifest exists, and offline only when there is an error
            // and no manifest. Every other case shows the muted connecting state.
            bool online = _manifest != null;
            bool offline = _error != null && _manifest == null;
            Color state = online ? Online : offline ? Offline : Muted;
            using (var halo = new SolidBrush(Color.FromArgb(70, state))) {
                g.FillEllipse(halo, 25, 567, 16, 16);
            }
            using (var dot = new SolidBrush(state)) {
                g.FillEllipse(dot, 29, 571, 8, 8);
            }
            using (var text = new SolidBrush(Ink)) {
                g.DrawString(online ? Lang.T("ONLINE") : offline ? Lang.T("OFFLINE") : Lang.T("CONNECTING"), _label, text, 48f, 566f);
            }
            using (var text = new SolidBrush(Muted)) {
                // Chooses the singular text only for exactly one pilot. "N0" in the invariant
                // culture adds group separators, so 1234 becomes "1,234".
                string line = online
                    ? Lang.F(_manifest.Online == 1 ? "{0} pilot online" : "{0} pilots online", _manifest.Online.ToString("N0", CultureInfo.InvariantCulture))
                    : Lang.T("BrinoNo server");
                g.DrawString(line, _small, text, 48f, 584f);
            }
            using (var divider = new Pen(Color.FromArgb(45, 255, 255, 255))) {
                g.DrawLine(divider, 196, 562, 196, 604);
            }

            float fraction = Fraction();
            string title;
            string detail;
            Color tone;
            // The status text is chosen in priority order: game running, Discord link needed,
            // error, ready, then the in-progress Status(). An error therefore stays hidden while
            // the game is running.
            if (GameRunning) {
                title = Lang.T("BrinoNo is running");
                detail = Lang.T("Have fun! Rankings and your pilot stay here meanwhile.");
                tone = Online;
            } else if (NeedsDiscord) {
                title = Lang.T("Link Discord to download");
                detail = Lang.T("Press CONNECT DISCORD on the home page.");
                tone = Blurple;
            } else if (_error != null) {
                title = Lang.T("Something went wrong");
                detail = _statusText;
                tone = Offline;
            } else if (_ready) {
                // Sums the file sizes in bytes and divides by 2^30. For example, 3221225472 bytes
                // shows "3.00 GB"; with no manifest the total is 0 and shows "0.00 GB".
                long bytes = _manifest == null ? 0L : _manifest.Files.Sum(f => f.Size);
                title = Lang.T("Game up to date");
                detail = Lang.F("Version {0}", _manifest?.DisplayVersion ?? "–") + "  ·  " + (bytes / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
                tone = Online;
            } else {
                var status = Status();
                title = status.Title;
                // Newlines in the status detail are flattened because the detail is drawn on one
                // non-wrapping line.
                detail = status.Detail.Replace("\n", "  ·  ");
                tone = Accent;
            }

            using (var ring = new Pen(Color.FromArgb(200, tone), 2f)) {
                g.DrawEllipse(ring, 214f, 565f, 30f, 30f);
            }
            using (var pen = new Pen(tone, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                // The glyph inside the ring is a check mark when ready and not blocked by Discord,
                // an exclamation mark on error or when Discord is needed, and a down arrow
                // otherwise.
                if (_ready && !NeedsDiscord) {
                    g.DrawLines(pen, new[] { new PointF(223f, 580.5f), new PointF(227.5f, 585f), new PointF(235.5f, 576f) });
                } else if (_error != null || NeedsDiscord) {
                    g.DrawLine(pen, 229f, 573.5f, 229f, 582f);
                    // This 0.1 px segment with round caps renders as the exclamation mark's dot.
                    g.DrawLine(pen, 229f, 586.5f, 229f, 586.6f);
                } else {
                    g.DrawLine(pen, 229f, 573f, 229f, 586f);
                    g.DrawLines(pen, new[] { new PointF(224f, 581.5f), new PointF(229f, 586.5f), new PointF(234f, 581.5f) });
                }
            }

            float left = 258f;
            // The text column runs from x 258 to 18 px left of MoreRect. The title gets 60 px less
            // width to leave room for the percentage.
            float width = MoreRect.X - 18 - left;
            var clip = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            using (var text = new SolidBrush(_error != null ? Offline : Ink)) {
                g.DrawString(title, _h3, text, new RectangleF(left, 561f, width - 60f, 22f), clip);
            }
            using (var text = new SolidBrush(Soft)) {
                g.DrawString(detail, _small, text, new RectangleF(left, 584f, width, 18f), clip);
            }

            // The percentage and progress track appear only while the game is not ready, no
            // Discord link is needed, and there is no error. The percentage is right-aligned by
            // measuring its text.
            if (!_ready && !NeedsDiscord && _error == null) {
                using (var text = new SolidBrush(Accent)) {
                    // The fraction is rounded, not truncated: 0.456 becomes 45.6, which rounds to
                    // "46 %".
                    string percent = ((int)Math.Round(fraction * 100f)).ToString(CultureInfo.InvariantCulture) + " %";
                    g.DrawString(percent, _h3, text, left + width - g.MeasureString(percent, _h3).Width, 561f);
                }
                var track = new RectangleF(left, 604f, width, 5f);
                using (var fill = new SolidBrush(Color.FromArgb(170, 40, 48, 62))) {
                    Fill(g, fill, track, 2.5f);
                }
                if (fraction > 0f) {
                    using (var fill = new LinearGradientBrush(track, Accent, Art.Hex(0x7FD4FF), LinearGradientMode.Horizontal)) {
                        // The fill is at least 5 px wide so a tiny nonzero fraction still shows a
                        // rounded pill.
                        Fill(g, fill, new RectangleF(track.X, track.Y, Math.Max(5f, track.Width * fraction), track.Height), 2.5f);
                    }
                }
            }

            // The more button stays highlighted for as long as its menu is open.
            bool moreActive = _hover == "more" || _menuOpen;
            using (var fill = new SolidBrush(moreActive ? Color.FromArgb(70, Accent) : Color.FromArgb(36, 255, 255, 255))) {
                Fill(g, fill, MoreRect, 10f);
            }
            using (var pen = new Pen(moreActive ? Accent : Color.FromArgb(70, 255, 255, 255))) {
                Stroke(g, pen, MoreRect, 10f);
            }
            using (var dots = new SolidBrush(Ink)) {
                for (int i = -1; i <= 1; i++) {
                    // Draws three dots 8 px apart around the button's centre. Each dot is 4.4 px
                    // wide and offset by 2.2 px so it is centred on its point.
                    g.FillEllipse(dots, MoreRect.X + MoreRect.Width / 2f + i * 8 - 2.2f, MoreRect.Y + MoreRect.Height / 2f - 2.2f, 4.4f, 4.4f);
                }
            }

            DrawPlayButton(g, PlayButton);
        }

        /// <summary>
        /// Draws a shadow offset by (3, 5), then a near-opaque panel and an accent border. Items
        /// that fail Usable are drawn muted and never get the hover wash; sign-out is tinted red.
        /// </summary>
        private void DrawMenu(Graphics g)
        {
            using (var shadow = new SolidBrush(Color.FromArgb(120, 0, 0, 0))) {
                Fill(g, shadow, new Rectangle(MenuRect.X + 3, MenuRect.Y + 5, MenuRect.Width, MenuRect.Height), 10f);
            }
            using (var back = new SolidBrush(Color.FromArgb(250, 12, 17, 28))) {
                Fill(g, back, MenuRect, 10f);
            }
            using (var border = new Pen(Color.FromArgb(110, Accent))) {
                Stroke(g, border, MenuRect, 10f);
            }

            for (int i = 0; i < MenuItems.Length; i++) {
                Rectangle r = MenuItemRect(i);
                string id = MenuItems[i].Id;
                string text = MenuItems[i].Title;
                bool usable = Usable(id);
                if (usable && _hover == id) {
                    using (var wash = new SolidBrush(Color.FromArgb(50, Accent))) {
                        Fill(g, wash, r, 7f);
                    }
                }
                using (var ink = new SolidBrush(!usable ? Muted : id == "menu-signout" ? Art.Hex(0xFF8A7A) : Ink)) {
                    g.DrawString(Lang.T(text), _button, ink, new RectangleF(r.X + 14, r.Y, r.Width - 14, r.Height), new StringFormat { LineAlignment = StringAlignment.Center });
                }
            }
        }

        /// <summary>
        /// With no profile, the card shows a loading or failure message chosen by _profileLoading,
        /// then returns before any pilot details are drawn.
        /// </summary>
        private void DrawPilotCard(Graphics g)
        {
            Rectangle card = PlayCard;
            bool hovered = _hover == "page-pilot";
            using (var fill = new SolidBrush(Card)) {
                Fill(g, fill, card, 10f);
            }
            using (var pen = new Pen(hovered ? Color.FromArgb(150, Accent) : CardBorder)) {
                Stroke(g, pen, card, 10f);
            }

            PilotProfile pilot = _profile;
            if (pilot == null) {
                using (var text = new SolidBrush(Muted)) {
                    g.DrawString(_profileLoading ? Lang.T("Loading your pilot ...") : Lang.T("Your pilot could not be loaded."), _body, text, card.X + 22, card.Y + 22);
                }
                return;
            }

            Color companyColor = CompanyColor(pilot.Company);
            var avatar = new Rectangle(card.X + 18, card.Y + 18, 80, 80);
            DrawAvatar(g, avatar, pilot, 12f);

            float x = avatar.Right + 14;
            float width = card.Right - 18 - x;
            var clip = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            using (var text = new SolidBrush(Ink)) {
                g.DrawString(pilot.Name, _h3, text, new RectangleF(x, avatar.Y + 2, width, 22f), clip);
            }
            using (var text = new SolidBrush(companyColor)) {
                g.DrawString(FullCompanyName(pilot.Company), _small, text, new RectangleF(x, avatar.Y + 26, width, 18f), clip);
            }
            DrawIcon(g, Art.Image("icons__rank" + pilot.Rank + ".png"), x, avatar.Y + 50, 16f);
            using (var text = new SolidBrush(Soft)) {
                g.DrawString(pilot.RankName, _small, text, new RectangleF(x + 22f, avatar.Y + 48, width - 22f, 18f), clip);
            }

            float y = avatar.Bottom + 16;
            using (var text = new SolidBrush(Ink)) {
                g.DrawString(Lang.F("LEVEL {0}", pilot.Level), _label, text, card.X + 20, y);
            }
            float level = LevelFraction(pilot);
            using (var text = new SolidBrush(Accent)) {
                // The level percentage is truncated rather than rounded, so 0.999 shows "99 %".
                // When LevelTo is zero or less, "MAX" is shown instead.
                string percent = pilot.LevelTo > 0L ? ((int)(level * 100f)).ToString(CultureInfo.InvariantCulture) + " %" : Lang.T("MAX");
                g.DrawString(percent, _label, text, card.Right - 20 - g.MeasureString(percent, _label).Width, y);
            }
            DrawBar(g, new RectangleF(card.X + 20, y + 20f, card.Width - 40, 6f), level);

            y += 40f;
            DrawMoney(g, "ui9__shipInfoIcon_credits.png", N(pilot.Credits), card.X + 20, y);
            DrawMoney(g, "ui9__shipInfoIcon_uridium.png", N(pilot.Uridium), card.X + 168, y);

            using (var text = new SolidBrush(hovered ? Ink : Muted)) {
                // Right-aligns the label 20 px from the card's right edge, 26 px above its bottom.
                g.DrawString("VIEW PILOT  ›", _label, text, card.Right - 20 - g.MeasureString("VIEW PILOT  ›", _label).Width, card.Bottom - 26);
            }
        }

        private void DrawMoney(Graphics g, string icon, string value, float x, float y)
        {
            DrawIcon(g, Art.Image(icon), x, y, 24f);
            using (var text = new SolidBrush(Ink)) {
                g.DrawString(value, _value, text, x + 30f, y + 2f);
            }
        }

        /// <summary>
        /// Company ids 1 to 3 index the zero-based Companies array, so it needs at least three
        /// entries. Any other id gets Muted.
        /// </summary>
        private static Color CompanyColor(int company)
        {
            if (company < 1 || company > 3) {
                return Muted;
            }
            return Companies[company - 1].Color;
        }

        /// <summary>
        /// Uses the same 1-to-3 mapping into CompanyNames; out-of-range ids give an empty string.
        /// </summary>
        private static string FullCompanyName(int company)
        {
            if (company < 1 || company > 3) {
                return "";
            }
            return CompanyNames[company - 1];
        }

        /// <summary>
        /// Floors the value, then groups digits in Lang.Culture. 1234.9 becomes 1234 before
        /// formatting, and -0.5 floors to -1.
        /// </summary>
        private static string N(double value)
        {
            return Math.Floor(value).ToString("N0", Lang.Culture);
        }

        /// <summary>
        /// Returns progress through the current level, clamped to the range 0 to 1. When LevelTo is
        /// not above LevelFrom, the result is 1, which draws a full bar.
        /// </summary>
        private static float LevelFraction(PilotProfile p)
        {
            if (p.LevelTo > p.LevelFrom) {
                return (float)Math.Max(0d, Math.Min(1d, (p.Experience - p.LevelFrom) / (p.LevelTo - p.LevelFrom)));
            }
            return 1f;
        }

        private void DrawBar(Graphics g, RectangleF r, float fraction)
        {
            using (var track = new SolidBrush(Color.FromArgb(170, 40, 48, 62))) {
                Fill(g, track, r, r.Height / 2f);
            }
            // The fill is at least as wide as the bar is tall, so the rounded end caps stay intact
            // for small fractions.
            if (fraction > 0f) {
                using (var fill = new LinearGradientBrush(r, Accent, Art.Hex(0x7FD4FF), LinearGradientMode.Horizontal)) {
                    Fill(g, fill, new RectangleF(r.X, r.Y, Math.Max(r.Height, r.Width * fraction), r.Height), r.Height / 2f);
                }
            }
        }

        private static void DrawIcon(Graphics g, Bitmap icon, float x, float y, float size)
        {
            // Bitmaps at most 1 px wide are skipped entirely.
            if (icon.Width <= 1) {
                return;
            }

            var mode = g.InterpolationMode;
            var offset = g.PixelOffsetMode;
            // Upscaling by 2× or more uses nearest-neighbour to keep pixels crisp, and bicubic is
            // used otherwise. For example, a 12 px icon drawn at 24 uses nearest-neighbour, while
            // a 16 px icon drawn at 24 uses bicubic.
            g.InterpolationMode = icon.Width * 2 <= size ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            // The width is fixed to size and the height follows the aspect ratio, centred
            // vertically within a size-tall box.
            float w = size, h = size * icon.Height / icon.Width;
            g.DrawImage(icon, x, y + (size - h) / 2f, w, h);
            // Restores the caller's interpolation and pixel offset so later drawing is unaffected.
            g.InterpolationMode = mode;
            g.PixelOffsetMode = offset;
        }
    }
}
