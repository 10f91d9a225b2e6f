/*
 * Draws and drives part of the hand-painted launcher window: rounded-rectangle paths that the
 * drawing code here and in the paint file fills or strokes, the signed-out footer with update
 * status and progress bar, the server info card, a language drop-down, the rankings and events
 * pages, and a bitmap capture of the client area. Progress figures come from the shared _progress
 * object, and its byte count is read through Interlocked. Hit-test methods return string tags such
 * as "lang-…", "rank-by-…" or "rank-company-…", and the click methods parse those tags back, so
 * the tag formats on both sides must stay in step. The two refresh methods are async void. Loading
 * flags and timestamps guard them, and each ends with Invalidate so the page repaints with the
 * answer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JaldaLix.Launcher
{
    // The rounded shapes, the status line, the language list, the rankings and events pages and
    // the screenshot helpers.
    public sealed partial class LauncherForm : Form
    {
        // ---- rounded shapes ---------------------------------------------------------

        private static GraphicsPath Rounded(RectangleF r, float radius)
        {
            // The caller owns the returned path. Fill and Stroke dispose it after a single use.
            var path = new GraphicsPath();
            // The radius never exceeds half the shorter side, so a 5 px bar with radius 2.5 is a
            // pill. A radius of 0 gives a plain rectangle.
            float d = Math.Min(2f * radius, Math.Min(r.Width, r.Height));
            // A zero or negative width or height also lands here, because d then falls to 0 or
            // below.
            if (d <= 0f)
            {
                path.AddRectangle(r);
                return path;
            }
            // The arcs run clockwise from the top-left corner through top-right, bottom-right and
            // bottom-left. GraphicsPath joins them with straight edges, and CloseFigure adds the
            // last left edge. Each arc box is d wide, so the corner radius is d / 2: radius 10 on
            // a 320 × 232 card gives d = 20.
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        private static void Fill(Graphics g, Brush brush, RectangleF r, float radius)
        {
            using (GraphicsPath path = Rounded(r, radius)) g.FillPath(brush, path);
        }

        private static void Stroke(Graphics g, Pen pen, RectangleF r, float radius)
        {
            using (GraphicsPath path = Rounded(r, radius)) g.DrawPath(pen, path);
        }

        // ---- the update's progress ----------------------------------------------------

        // The check counts files, the download counts bytes; anything after them is complete.
        private float Fraction()
        {
            // The field is copied to a local once, so all later reads use the same object even if
            // _progress is replaced meanwhile.
            Updater.Progress p = _progress;
            if (p == null) return 0f;
            // A total of 0 files shows an empty bar instead of dividing by zero. For example, 30
            // of 120 files gives 0.25.
            if (p.Stage == "check") return p.TotalFiles == 0 ? 0f : (float)p.DoneFiles / p.TotalFiles;
            if (p.Stage == "download")
                return p.TotalBytes == 0 ? 1f : (float)Math.Min(1d, (double)Interlocked.Read(ref p.DoneBytes) / p.TotalBytes);
            return 1f;
        }

        // The title and detail of the "working on it" line; the detail may hold a second line
        // after "\n".
        private (string Title, string Detail) Status()
        {
            Updater.Progress p = _progress;
            // With no update running, the title is the last status text set elsewhere.
            if (p == null) return (_statusText, Lang.T("BrinoNo server"));
            if (p.Stage == "check")
                return (Lang.T("Checking the game files ..."), Lang.F("{0} of {1} files", p.DoneFiles, p.TotalFiles));
            if (p.Stage != "download") return (Lang.T("Finishing the update ..."), "");

            // The speed is measured over a second or more, so it does not jump with every paint.
            long done = Interlocked.Read(ref p.DoneBytes);
            // _bytesPerSecond keeps its last value between samples, so paints less than a second
            // apart reuse it. For example, 5,242,880 more bytes over 2 seconds gives 2,621,440
            // B/s, shown as 2.5 MB/s. Math.Max turns a negative delta, where DoneBytes is below
            // _speedBytes, into 0.
            double seconds = (DateTime.UtcNow - _speedStart).TotalSeconds;
            if (seconds >= 1d)
            {
                _bytesPerSecond = Math.Max(0L, done - _speedBytes) / seconds;
                _speedBytes = done;
                _speedStart = DateTime.UtcNow;
            }
            // The current item's name goes after a newline. DrawFooter replaces that newline with
            // another middle dot so everything fits on one row.
            return (Lang.T("Downloading the game ..."),
                Lang.F("{0} of {1} MB", Megabytes(done), Megabytes(p.TotalBytes)) + "  ·  "
                + Lang.F("{0} MB/s", Megabytes((long)_bytesPerSecond)) + "\n" + p.Current);
        }

        /// <summary>
        /// The divisor is 1,048,576, so 1,572,864 bytes prints as "1.5". The language's culture
        /// picks the decimal separator.
        /// </summary>
        private static string Megabytes(long bytes) => (bytes / 1048576.0).ToString("0.0", Lang.Culture);

        // The logged-out window's bottom bar: check files, the game folder and the update line.
        private void DrawFooter(Graphics g)
        {
            // The bar starts at x 1 and is 998 wide, so it stays inside the 1 px window outline
            // drawn at x 0.
            using (var bar = new SolidBrush(Color.FromArgb(200, 4, 6, 12)))
                g.FillRectangle(bar, 1, BarTop, 998, 71);
            using (var line = new Pen(Color.FromArgb(50, 255, 255, 255)))
                g.DrawLine(line, 1, BarTop, 998, BarTop);
            // The check button greys out whenever Usable rejects "check", but the folder button is
            // always drawn enabled.
            PageButton(g, CheckRect, Lang.T("CHECK FILES"), "check", Accent, Usable("check"), false);
            PageButton(g, FolderRect, Lang.T("GAME FOLDER"), "folder", Accent, true, false);

            // The cases run in order. Ready shows the version, a set error shows the status text
            // under a red title, and otherwise Status() supplies the live progress.
            var (title, detail) = _ready ? (Lang.T("Game up to date"), Lang.F("Version {0}", _manifest?.DisplayVersion ?? "–"))
                : _error != null ? (Lang.T("Something went wrong"), _statusText)
                : Status();
            // NoWrap with an ellipsis keeps each text line to a single 628 px row.
            var clip = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            using (var text = new SolidBrush(_error != null ? Offline : Ink))
                g.DrawString(title, _h3, text, new RectangleF(344f, 561f, 628f, 22f), clip);
            using (var text = new SolidBrush(Soft))
                g.DrawString(detail.Replace("\n", "  ·  "), _small, text, new RectangleF(344f, 584f, 628f, 18f), clip);
            // The progress bar shows only while the game is neither ready nor failed.
            if (!_ready && _error == null) DrawBar(g, new RectangleF(344f, 604f, 628f, 5f), Fraction());
        }

        // The card under the pilot on the home page: what the server runs.
        private void DrawInfo(Graphics g)
        {
            PageCard(g, InfoCard);
            SectionTitle(g, Lang.T("SERVER"), InfoCard.X + 20, InfoCard.Y + 14);
            // With no manifest the sum is 0, so the size cell reads "0.00 GB" instead of a dash.
            // The divisor is 1,073,741,824, so 2,147,483,648 bytes reads "2.00".
            long bytes = _manifest?.Files.Sum(f => f.Size) ?? 0L;
            InfoCell(g, Lang.T("VERSION"), _manifest?.DisplayVersion ?? "–", InfoCard.X + 20, InfoCard.Y + 40);
            // The four cells form a 2 × 2 grid at x offsets 20 and 170 and y offsets 40 and 84
            // inside InfoCard.
            InfoCell(g, Lang.T("PILOTS ONLINE"), _manifest == null ? "–" : N(_manifest.Online), InfoCard.X + 170, InfoCard.Y + 40);
            InfoCell(g, Lang.T("FILES"), _manifest == null ? "–" : N(_manifest.Files.Count), InfoCard.X + 20, InfoCard.Y + 84);
            InfoCell(g, Lang.T("GAME SIZE"), (bytes / 1073741824.0).ToString("0.00", Lang.Culture) + " GB", InfoCard.X + 170, InfoCard.Y + 84);
        }

        // ---- the language list ---------------------------------------------------------

        private const int LangItemH = 30;
        /// <summary>
        /// The list is 160 px wide, more than twice the 64 px button, and is right-aligned under
        /// it.
        /// </summary>
        private const int LangListW = 160;

        // Signed in, the button sits between the page tabs and the bell; signed out, left of the
        // window buttons.
        private Rectangle LangRect() => _account.LoggedIn
            ? new Rectangle(BellRect().X - 10 - 64, NavY, 64, NavH)
            : new Rectangle(MinRect.X - 10 - 64, MinRect.Y, 64, MinRect.Height);

        private Rectangle LangItemRect(int i)
        {
            Rectangle button = LangRect();
            // Signed out, the button spans x 842–906 and ends at y 40. Entry 2 then spans x
            // 746–906 and y 106–136: 6 px below the button plus two 30 px rows.
            return new Rectangle(button.Right - LangListW, button.Bottom + 6 + i * LangItemH, LangListW, LangItemH);
        }

        // "lang-menu" is the button, "lang-{code}" an entry of the open list.
        private string LangHitTest(Point p)
        {
            // The button is tested first, so it wins over an entry. Entries are tested only while
            // the list is open, so a closed list never captures clicks.
            if (LangRect().Contains(p)) return "lang-menu";
            if (!_langOpen) return null;
            for (int i = 0; i < Lang.All.Length; i++)
                if (LangItemRect(i).Contains(p)) return "lang-" + Lang.All[i].Code;
            return null;
        }

        // Null closes the list, the button opens or closes it, and an entry switches the language
        // and keeps it for the next start.
        private void LangClick(string hit)
        {
            // open is true only when the button is clicked while the list is closed. Every other
            // hit, including null and a chosen entry, closes the list.
            bool open = hit == "lang-menu" && !_langOpen;
            if (hit != null && hit != "lang-menu")
            {
                // Substring(5) strips the "lang-" prefix, leaving the code exactly as LangHitTest
                // built it from Lang.All.
                string code = hit.Substring(5);
                Lang.Load(code);
                Lang.Save(_updater.BaseDirectory, code);
                // The tabs are measured in the new language's words.
                _navRects = null;
                LayoutFields();
            }
            _langOpen = open;
            Invalidate();
        }

        private void DrawLangButton(Graphics g)
        {
            Rectangle r = LangRect();
            // The button stays highlighted while its list is open, not only while hovered.
            bool hot = _hover == "lang-menu" || _langOpen;
            using (var fill = new SolidBrush(hot ? Color.FromArgb(60, Accent) : Color.FromArgb(170, 11, 16, 27)))
                Fill(g, fill, r, r.Height / 2f);
            using (var pen = new Pen(hot ? Accent : CardBorder))
                Stroke(g, pen, r, r.Height / 2f);
            using (var text = new SolidBrush(Ink))
                g.DrawString(Lang.Code.ToUpperInvariant(), _label, text, new RectangleF(r.X + 12, r.Y, r.Width - 24, r.Height),
                    new StringFormat { LineAlignment = StringAlignment.Center });
            using (var caret = new SolidBrush(Muted))
            {
                // The caret is a downward triangle 8 px wide and 5 px tall, centred 17 px in from
                // the right edge.
                float cx = r.Right - 17, cy = r.Y + r.Height / 2f;
                g.FillPolygon(caret, new[] { new PointF(cx - 4, cy - 2), new PointF(cx + 4, cy - 2), new PointF(cx, cy + 3) });
            }
        }

        private void DrawLangList(Graphics g)
        {
            if (!_langOpen) return;
            // The backdrop is the union of the first and last entries grown 4 px per side. For
            // example, three entries give 168 × 98.
            var list = Rectangle.Union(LangItemRect(0), LangItemRect(Lang.All.Length - 1));
            list.Inflate(4, 4);
            // The shadow is the same shape shifted 3 px right and 5 px down. It is drawn first so
            // the backdrop covers most of it.
            using (var shadow = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                Fill(g, shadow, new Rectangle(list.X + 3, list.Y + 5, list.Width, list.Height), 10f);
            using (var back = new SolidBrush(Color.FromArgb(250, 12, 17, 28)))
                Fill(g, back, list, 10f);
            using (var border = new Pen(Color.FromArgb(110, Accent)))
                Stroke(g, border, list, 10f);
            for (int i = 0; i < Lang.All.Length; i++)
            {
                Rectangle r = LangItemRect(i);
                var (code, name) = Lang.All[i];
                if (_hover == "lang-" + code)
                {
                    using (var wash = new SolidBrush(Color.FromArgb(50, Accent)))
                        Fill(g, wash, r, 7f);
                }
                // The active language's name is drawn in gold, and the others in the normal ink.
                using (var ink = new SolidBrush(code == Lang.Code ? Gold : Ink))
                    g.DrawString(name, _bodySmall, ink, new RectangleF(r.X + 12, r.Y, r.Width - 12, r.Height),
                        new StringFormat { LineAlignment = StringAlignment.Center });
            }
        }

        // ---- the rankings page ------------------------------------------------------------

        private static readonly TimeSpan RankingInterval = TimeSpan.FromSeconds(30);

        // The rows end above the strip that shows the pilot's own line.
        private static int RankRowsBottom => RankTable.Bottom - 46;

        private async void RefreshRanking(bool force)
        {
            // The key ties a request to the category and company chosen when it started. The
            // answer is checked against it again after the await.
            string key = _rankBy + "|" + _rankCompany;
            if (!_account.LoggedIn || _rankingLoading) return;
            // Without force, the same selection is fetched again only after 30 seconds. A
            // different selection always fetches.
            if (!force && key == _rankingKey && DateTime.UtcNow - _rankingAt < RankingInterval) return;
            _rankingLoading = true;
            // Stamped before the await, so a failed fetch is tried again only after the interval.
            _rankingKey = key;
            _rankingAt = DateTime.UtcNow;
            try
            {
                // _cts is cancelled when the window closes. An OperationCanceledException from
                // here is swallowed below, leaving the old ranking in place.
                Ranking ranking = await _account.RankingAsync(_rankBy, _rankCompany, _cts.Token);
                // An answer for a category or company no longer chosen is dropped.
                if (ranking != null && _account.LoggedIn && key == _rankBy + "|" + _rankCompany) _ranking = ranking;
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // finally runs on success, on cancellation and on any other failure, so the
                // loading flag never stays set and blocks later refreshes.
                _rankingLoading = false;
                Invalidate();
            }
        }

        private string RankingsHitTest(Point p)
        {
            // Both rect lists are rebuilt on every paint of the rankings page. Hits therefore use
            // the last drawn positions, and both lists are null before the first paint. Index i
            // matches RankCategories because the tabs are built in that order.
            if (_rankByRects != null)
                for (int i = 0; i < _rankByRects.Count; i++)
                    if (_rankByRects[i].Contains(p)) return "rank-by-" + RankCategories[i].Code;
            if (_rankCompanyRects != null)
                for (int i = 0; i < _rankCompanyRects.Count; i++)
                    if (_rankCompanyRects[i].Contains(p)) return "rank-company-" + i;
            return null;
        }

        private bool RankingsClick(string target)
        {
            // Substring(8) and Substring(13) strip the "rank-by-" and "rank-company-" prefixes. A
            // tag matching neither returns false, meaning it was not handled here.
            if (target.StartsWith("rank-by-", StringComparison.Ordinal))
                _rankBy = target.Substring(8);
            else if (target.StartsWith("rank-company-", StringComparison.Ordinal))
                _rankCompany = int.Parse(target.Substring(13), CultureInfo.InvariantCulture);
            else
                return false;
            // A new selection resets the scroll to the top and fetches at once, skipping the 30
            // second wait.
            _rankScroll = 0f;
            RefreshRanking(true);
            Invalidate();
            return true;
        }

        private void RankingsWheel(MouseEventArgs e)
        {
            int rows = _ranking?.Entries.Count ?? 0;
            // The scroll range is the rows' total height minus the visible band between
            // RankFirstRow and RankRowsBottom. It never goes below 0, so a short list cannot
            // scroll.
            float max = Math.Max(0f, rows * RankRowH - (RankRowsBottom - RankFirstRow));
            // One standard wheel notch (Delta 120) moves 40 px. Scrolling down gives a negative
            // Delta, which raises _rankScroll.
            _rankScroll = Math.Max(0f, Math.Min(max, _rankScroll - e.Delta / 3f));
            Invalidate();
        }

        private void DrawRankingsPage(Graphics g)
        {
            var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            _rankByRects = new List<Rectangle>();
            int x = Pad;
            foreach (var (code, label) in RankCategories)
            {
                string text = Lang.T(label);
                // Each tab's width is its label measured in _button plus 12 px padding per side.
                // Tabs start at Pad and sit 6 px apart.
                var r = new Rectangle(x, 108, (int)Math.Ceiling(g.MeasureString(text, _button).Width) + 24, 32);
                _rankByRects.Add(r);
                RankTab(g, r, text, _rankBy == code, "rank-by-" + code, Gold);
                x = r.Right + 6;
            }
            _rankCompanyRects = new List<Rectangle>();
            for (int i = 0; i < RankCompanies.Length; i++)
            {
                // Company tabs are right-aligned in 62 px slots with 56 px tabs. The last spans x
                // 916–972, ending at the table's right edge, and the first spans 730–786.
                var r = new Rectangle(RankTable.Right - (RankCompanies.Length - i) * 62 + 6, 108, 56, 32);
                _rankCompanyRects.Add(r);
                // Only "ALL" is translated. Tabs 1 to 3 take their colour from Companies[i - 1],
                // which relies on both arrays listing the codes in the same order.
                RankTab(g, r, i == 0 ? Lang.T(RankCompanies[i]) : RankCompanies[i], _rankCompany == i, "rank-company-" + i, i == 0 ? Accent : Companies[i - 1].Color);
            }

            PageCard(g, RankTable);
            // First throws if _rankBy matches no category, so _rankBy must always hold one of the
            // RankCategories codes. The label is translated again here, in the current language.
            string valueLabel = Lang.T(RankCategories.First(c => c.Code == _rankBy).Label);
            using (var muted = new SolidBrush(Muted))
            {
                g.DrawString("#", _label, muted, RankTable.X + 20, RankTable.Y + 16);
                g.DrawString(Lang.T("PILOT"), _label, muted, RankTable.X + 100, RankTable.Y + 16);
                g.DrawString(Lang.T("COMPANY"), _label, muted, RankTable.X + 480, RankTable.Y + 16);
                g.DrawString(Lang.T("LEVEL"), _label, muted, RankTable.X + 640, RankTable.Y + 16);
                // The value header is right-aligned 20 px inside the table, over the right-aligned
                // value column.
                g.DrawString(valueLabel, _label, muted, RankTable.Right - 20 - g.MeasureString(valueLabel, _label).Width, RankTable.Y + 16);
            }
            using (var line = new Pen(Color.FromArgb(40, 255, 255, 255)))
            {
                g.DrawLine(line, RankTable.X + 20, RankFirstRow - 4, RankTable.Right - 20, RankFirstRow - 4);
                g.DrawLine(line, RankTable.X + 20, RankRowsBottom + 2, RankTable.Right - 20, RankRowsBottom + 2);
            }

            Ranking ranking = _ranking;
            // A ranking that arrived with no entries means an empty list. With no ranking at all,
            // the loading flag decides between "loading" and "could not be loaded".
            if (ranking == null || ranking.Entries.Count == 0)
            {
                using (var muted = new SolidBrush(Muted))
                    g.DrawString(ranking != null ? Lang.T("No pilots in this ranking yet.") : _rankingLoading ? Lang.T("Loading the ranking ...") : Lang.T("The ranking could not be loaded."),
                        _body, muted, RankTable.X + 20, RankFirstRow + 12);
                return;
            }

            // The clip confines rows to the band between RankFirstRow and RankRowsBottom. Restore
            // lifts it before the pilot's own line is drawn below the band.
            var state = g.Save();
            g.SetClip(new Rectangle(RankTable.X, RankFirstRow, RankTable.Width, RankRowsBottom - RankFirstRow));
            for (int i = 0; i < ranking.Entries.Count; i++)
            {
                // Scroll shifts every row up, and rows wholly outside the band are skipped instead
                // of drawn.
                float y = RankFirstRow + i * RankRowH - _rankScroll;
                if (y + RankRowH < RankFirstRow || y > RankRowsBottom) continue;
                RankRow(g, ranking.Entries[i], y, i % 2 == 1);
            }
            g.Restore(state);

            // The pilot's own line is pinned 8 px under the band, outside the clip, whatever the
            // scroll.
            if (ranking.You != null) RankRow(g, ranking.You, RankRowsBottom + 8, false);
            else
                using (var muted = new SolidBrush(Muted))
                    g.DrawString(Lang.T("You are not ranked here yet."), _bodySmall, muted, RankTable.X + 20, RankRowsBottom + 14);
        }

        private void RankTab(Graphics g, Rectangle r, string text, bool active, string tag, Color color)
        {
            // An active tab never shows hover. Its tinted fill and coloured border take
            // precedence.
            bool hovered = !active && _hover == tag;
            using (var fill = new SolidBrush(active ? Color.FromArgb(70, color) : hovered ? Color.FromArgb(40, 255, 255, 255) : Color.FromArgb(170, 11, 16, 27)))
                Fill(g, fill, r, 8f);
            using (var pen = new Pen(active ? color : CardBorder))
                Stroke(g, pen, r, 8f);
            using (var ink = new SolidBrush(active ? Ink : hovered ? Soft : Muted))
                g.DrawString(text, _button, ink, r, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        }

        // One line of the table; the signed-in pilot's own line is washed in gold.
        private void RankRow(Graphics g, RankingEntry e, float y, bool shaded)
        {
            // The row is inset 10 px from both table sides. It is 2 px shorter than the row pitch,
            // which leaves a gap between washes.
            var row = new RectangleF(RankTable.X + 10, y, RankTable.Width - 20, RankRowH - 2);
            // The gold wash for the pilot's own line replaces the alternating shade, so that line
            // never gets both.
            if (e.Id == _profile?.Id)
                using (var wash = new SolidBrush(Color.FromArgb(45, Gold))) Fill(g, wash, row, 6f);
            else if (shaded)
                using (var wash = new SolidBrush(Color.FromArgb(12, 255, 255, 255))) Fill(g, wash, row, 6f);
            var middle = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // Positions 1 to 3 are gold. N0 with the invariant culture prints 1234 as "#1,234"
            // whatever the language.
            using (var gold = new SolidBrush(e.Position <= 3 ? Gold : Soft))
                g.DrawString("#" + e.Position.ToString("N0", CultureInfo.InvariantCulture), _value, gold, new RectangleF(RankTable.X + 20, y, 70, RankRowH), middle);
            // The icon name is built from the entry's rank, so rank 5 loads "icons__rank5.png".
            DrawIcon(g, Art.Image("icons__rank" + e.Rank + ".png"), RankTable.X + 96, y + 6, 18f);
            using (var ink = new SolidBrush(Ink))
            {
                g.DrawString(e.Name, _value, ink, new RectangleF(RankTable.X + 122, y, 340, RankRowH), middle);
                g.DrawString(e.Level.ToString(CultureInfo.InvariantCulture), _value, ink, new RectangleF(RankTable.X + 640, y, 80, RankRowH), middle);
                string value = N(e.Value);
                g.DrawString(value, _value, ink, new RectangleF(RankTable.Right - 220, y, 200, RankRowH),
                    new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center });
            }
            // Companies 1 to 3 map to Companies[Company - 1].Code. Any other value draws an empty
            // string.
            using (var company = new SolidBrush(CompanyColor(e.Company)))
                g.DrawString(e.Company >= 1 && e.Company <= 3 ? Companies[e.Company - 1].Code : "", _value, company, new RectangleF(RankTable.X + 480, y, 120, RankRowH), middle);
        }

        // ---- the events page ------------------------------------------------------------------

        private static readonly TimeSpan EventsInterval = TimeSpan.FromSeconds(30);

        private async void RefreshEvents(bool force)
        {
            // These are the same guards as for the rankings. There is a single list, so no
            // selection key is needed.
            if (!_account.LoggedIn || _eventsLoading) return;
            if (!force && DateTime.UtcNow - _eventsAt < EventsInterval) return;
            _eventsLoading = true;
            // The time is stamped before the await, so a failed fetch is retried only after the
            // interval.
            _eventsAt = DateTime.UtcNow;
            try
            {
                EventList events = await _account.EventsAsync(_cts.Token);
                // An answer that arrives after sign-out is discarded.
                if (events != null && _account.LoggedIn) _events = events;
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                _eventsLoading = false;
                Invalidate();
            }
        }

        private void DrawEventsPage(Graphics g)
        {
            List<EventInfo> events = _events?.Events;
            if (events == null || events.Count == 0)
            {
                var msg = new Rectangle(Pad, 108, 944, 80);
                PageCard(g, msg);
                using (var b = new SolidBrush(Muted))
                    g.DrawString(events != null ? Lang.T("No events on this server yet.") : _eventsLoading ? Lang.T("Loading the events ...") : Lang.T("The events could not be loaded."),
                        _body, b, msg.X + 24, msg.Y + 30);
                return;
            }
            // Running events first; three cards fill the page between the top bar and the bottom
            // bar.
            int y = 108;
            // Ordering by a bool descending puts running events first. LINQ's sort is stable, so
            // each group keeps the server's order.
            foreach (EventInfo e in events.OrderByDescending(e => e.Running))
            {
                // Cards are 128 px tall with 12 px gaps. The first card that would cross BarTop
                // stops the loop, so any later events are not drawn.
                if (y + 128 > BarTop) break;
                EventCard(g, e, new Rectangle(Pad, y, 944, 128));
                y += 128 + 12;
            }
        }

        // ---- screenshots --------------------------------------------------------------------

        // Waits until the condition holds, for a minute at the most, then lets the window settle.
        private async Task SettleAsync(Func<bool> ready)
        {
            // 600 tries of 100 ms make the minute. The condition is first checked after one delay.
            // On timeout, the method still settles and returns without raising an error.
            int tries = 0;
            do await Task.Delay(100);
            while (!ready() && ++tries < 600);
            await Settle();
        }

        // Gives pending requests and repaints a moment to land.
        private async Task Settle()
        {
            Invalidate();
            await Task.Delay(300);
        }

        private async Task Shoot(string path)
        {
            // Refresh repaints the window and its child controls right away, before the capture.
            await Settle();
            Refresh();
            // The bitmap is written as a PNG to path and disposed afterwards.
            using (Bitmap image = CaptureArea()) image.Save(path, ImageFormat.Png);
        }

        // The client area as drawn, with the text boxes on it; it works off-screen too, where a
        // copy of the screen would not.
        private Bitmap CaptureArea()
        {
            // Draw paints the window into the bitmap. Visible child controls, such as the text
            // boxes whose frames FieldBox draws, are then copied over their own bounds.
            var image = new Bitmap(W, H, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(image)) Draw(g);
            foreach (Control control in Controls)
                if (control.Visible) control.DrawToBitmap(image, control.Bounds);
            // The caller owns the returned bitmap and must dispose it.
            return image;
        }
    }
}
