/*
 * Draws the pilot page of the launcher and handles the shell around it: the identity card, the
 * level card, stat cards, the combat card and the ranking card. Each drawing method paints
 * straight onto a Graphics from the fields the form keeps, such as _profile, _hover, _renaming and
 * _pilotNote. ShowPage, RefreshProfile and SignOut change those fields and call Invalidate, so the
 * next paint shows the new state. UnreadNews and MarkNewsSeen keep a single news key in memory and
 * in a file beside the updater. ShellHitTest turns a point into a string id, using rectangles that
 * NavRects, ChipRect and BellRect compute. PagesAsync drives the form through every page off
 * screen and saves a numbered PNG of each.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JaldaLix.Launcher {
  public sealed partial class LauncherForm : Form {
    /// <summary>
    /// Draws the standard card background: a rounded fill with a 12 px radius, then a border of the
    /// same shape drawn on top of it.
    /// </summary>
    void PageCard(Graphics g, Rectangle r) {
      using (var b = new SolidBrush(Card)) Fill(g, b, r, 12);
      using (var p = new Pen(CardBorder)) Stroke(g, p, r, 12);
    }

    /// <summary>
    /// Paints the left identity card from top to bottom: a company-tinted wash, the avatar with its
    /// hover overlay, then either the rename editor or the name, company and rank. After that come
    /// the badges, four info cells and the sign-out button.
    /// </summary>
    void DrawPilotIdentity(Graphics g, PilotProfile p) {
      Rectangle r = PilotCard;
      Color theme = CompanyColor(p.Company);
      using (var wash = new LinearGradientBrush(
          new Rectangle(r.X, r.Y, r.Width, 170), Color.FromArgb(70, theme), Color.FromArgb(0, theme), LinearGradientMode.Vertical)) {
        using (var fill = new SolidBrush(Card)) Fill(g, fill, r, 12);
        Fill(g, wash, new Rectangle(r.X, r.Y, r.Width, 170), 12);
      }
      using (var edge = new Pen(Color.FromArgb(90, theme))) Stroke(g, edge, r, 12);

      Rectangle av = AvatarTile;
      DrawAvatar(g, av, p, 14);
      // The caption bar appears on hover over the avatar or its remove button, and while an upload
      // is running. During an upload it says so instead of offering to change the picture.
      if (_hover == "pilot-avatar" || _hover == "pilot-avatar-remove" || _avatarBusy) {
        var bar = new RectangleF(av.X + 1, av.Bottom - 30, av.Width - 2, 29);
        var state = g.Save();
        // Clipping to the avatar's rounded outline makes the square shade bar follow the tile's
        // bottom corners. Restoring the saved state straight afterwards keeps the clip from
        // affecting any later drawing.
        using (GraphicsPath rounded = Rounded(av, 14)) g.SetClip(rounded);
        using (var shade = new SolidBrush(Color.FromArgb(190, 6, 9, 16))) g.FillRectangle(shade, bar);
        g.Restore(state);
        using (var ink = new SolidBrush(Ink))
          g.DrawString(_avatarBusy ? Lang.T("UPLOADING ...") : p.Avatar != 0 ? Lang.T("CHANGE") : Lang.T("ADD PICTURE"), _label, ink, bar,
            new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });

        // The remove button is offered only when an avatar exists and no upload is in progress.
        // The cross is drawn around a centre 10 px in from the button's corner, which assumes a
        // button about 20 px across.
        if (p.Avatar != 0 && !_avatarBusy) {
          using (var remove = new SolidBrush(_hover == "pilot-avatar-remove" ? Art.Hex(0xE0533F) : Color.FromArgb(200, 6, 9, 16))) g.FillEllipse(remove, AvatarRemove);
          using (var ink = new Pen(Ink, 1.6f)) {
            float cx = AvatarRemove.X + 10, cy = AvatarRemove.Y + 10;
            g.DrawLine(ink, cx - 4, cy - 4, cx + 4, cy + 4);
            g.DrawLine(ink, cx - 4, cy + 4, cx + 4, cy - 4);
          }
        }
      }

      var centred = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
      // Rename mode swaps the name, company and rank for the field, Save and Cancel. While a save
      // is pending, both buttons are passed false so they draw inactive.
      if (_renaming) {
        using (var fill = new SolidBrush(FieldColor)) Fill(g, fill, RenameField, 7);
        using (var edge = new Pen(Accent, 1.5f)) Stroke(g, edge, RenameField, 7);
        PageButton(g, RenameSave, _renameBusy ? Lang.T("SAVING ...") : Lang.T("SAVE"), "pilot-rename-save", Accent, !_renameBusy, false);
        PageButton(g, RenameCancel, Lang.T("CANCEL"), "pilot-rename-cancel", Muted, !_renameBusy, false);
        // A pending note takes priority over the rename rule text. If the profile has a
        // RenameAfter date, the next allowed change is shown through Since; otherwise the
        // seven-day rule is explained.
        string state = _pilotNote ?? (string.IsNullOrEmpty(p.RenameAfter)
          ? Lang.F("Your login stays {0}. One change every 7 days.", p.Login)
          : Lang.F("Next change from {0}.", Since(p.RenameAfter)));
        using (var b = new SolidBrush(_pilotNote != null && !_pilotNoteOk ? Offline : Muted))
          g.DrawString(state, _small, b, new RectangleF(r.X + 14, 328, r.Width - Pad, 34),
            new StringFormat { Alignment = StringAlignment.Center });
      } else {
        // The name is measured but capped at the card width minus 60, so a long name is trimmed
        // with an ellipsis. The 22 px subtracted when centring leaves room for the pencil after
        // the name. Example: card width 300 and name width 120 give nameX = r.X + 79, and the
        // pencil lands at r.X + 205.
        float nameW = Math.Min(g.MeasureString(p.Name, _title).Width, r.Width - 60);
        float nameX = r.X + (r.Width - nameW - 22) / 2;
        using (var b = new SolidBrush(Ink))
          g.DrawString(p.Name, _title, b, new RectangleF(nameX, av.Bottom + 12, nameW + 4, 30),
            new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
        // The pencil's rectangle is stored in a field on every paint, so its position always
        // follows the measured width of the name.
        _renameIcon = new RectangleF(nameX + nameW + 6, av.Bottom + 16, 22, 22);
        DrawPencil(g, _renameIcon, _hover == "pilot-rename" ? Accent : Muted);

        // A note from a recent action replaces the company and rank lines. Its colour reflects
        // _pilotNoteOk.
        if (_pilotNote != null)
          using (var b = new SolidBrush(_pilotNoteOk ? Online : Offline))
            g.DrawString(_pilotNote, _small, b, new RectangleF(r.X + 10, av.Bottom + 44, r.Width - 20, 40),
              new StringFormat { Alignment = StringAlignment.Center });
        else {
          using (var b = new SolidBrush(theme))
            g.DrawString(FullCompanyName(p.Company), _bodySmall, b, new RectangleF(r.X + 10, av.Bottom + 44, r.Width - 20, 20), centred);
          // Rank icon and rank text are centred together as one group: an 18 px icon plus a 6 px
          // gap, which is the 24 px taken off the width.
          float rankW = g.MeasureString(p.RankName, _bodySmall).Width;
          float rankX = r.X + (r.Width - rankW - 24) / 2;
          DrawIcon(g, Art.Image("icons__rank" + p.Rank + ".png"), rankX, av.Bottom + 68, 18);
          using (var b = new SolidBrush(Soft)) g.DrawString(p.RankName, _bodySmall, b, rankX + 24, av.Bottom + 66);
        }
      }

      // The level badge is always present; the premium and in-game badges are added only when
      // those flags are set.
      var badges = new List<(string, Color)> { (Lang.F("LEVEL {0}", p.Level), Accent) };
      if (p.Premium) badges.Add((Lang.T("PREMIUM"), Gold));
      if (p.Online) badges.Add((Lang.T("IN GAME"), Online));
      float total = 0;
      // Each badge adds its text width plus 20 px padding and a 6 px gap. Adding 6 back when
      // centring cancels the gap after the last badge. Example: badges of 80 and 100 px give total
      // 192, and the visible row of 186 px is centred.
      foreach (var (text, _) in badges) total += g.MeasureString(text, _label).Width + 20 + 6;
      float x = r.X + (r.Width - total + 6) / 2f;
      float badgesY = av.Bottom + 96;
      // Badges are hidden in rename mode because the note text uses that space.
      if (!_renaming)
        foreach (var (text, color) in badges) {
          float w = g.MeasureString(text, _label).Width + 20;
          var badge = new RectangleF(x, badgesY, w, 22);
          using (var fill = new SolidBrush(Color.FromArgb(45, color))) Fill(g, fill, badge, 11);
          using (var edge = new Pen(Color.FromArgb(140, color))) Stroke(g, edge, badge, 11);
          using (var b = new SolidBrush(color))
            g.DrawString(text, _label, b, badge, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
          x += w + 6;
        }

      // The divider and the info grid sit at fixed y positions (384, 396, 442) rather than
      // relative to the avatar. The two columns start 130 px apart.
      using (var line = new Pen(Color.FromArgb(40, 255, 255, 255))) g.DrawLine(line, r.X + 20, 384, r.Right - 20, 384);
      InfoCell(g, Lang.T("LOGIN"), p.Login, r.X + 20, 396);
      InfoCell(g, Lang.T("PILOT SINCE"), Since(p.Since), r.X + 150, 396);
      InfoCell(g, Lang.T("DISCORD"), string.IsNullOrEmpty(p.Discord) ? Lang.T("not linked") : p.Discord, r.X + 20, 442);
      InfoCell(g, Lang.T("SHIP"), p.Ship, r.X + 150, 442);

      // The sign-out button is brighter in fill, border and text only while it is hovered.
      bool signOutHot = _hover == "pilot-signout";
      Color danger = Art.Hex(0xFF6A5A);
      using (var fill = new SolidBrush(signOutHot ? Color.FromArgb(70, danger) : Color.FromArgb(28, danger))) Fill(g, fill, PilotSignOut, 8);
      using (var stroke = new Pen(Color.FromArgb(signOutHot ? 220 : 130, danger))) Stroke(g, stroke, PilotSignOut, 8);
      using (var ink = new SolidBrush(signOutHot ? Ink : Art.Hex(0xFF8A7A)))
        g.DrawString(Lang.T("SIGN OUT"), _button, ink, PilotSignOut,
          new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
    }

    /// <summary>
    /// Draws a pencil outline inside the rectangle with a 4 px inset. All five polygon points and
    /// the ferrule line scale with s, the width minus 8; the 22 px rename icon gives s = 14.
    /// </summary>
    static void DrawPencil(Graphics g, RectangleF r, Color color) {
      using (var p = new Pen(color, 1.7f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round }) {
        float x = r.X + 4, y = r.Y + 4, s = r.Width - 8;
        g.DrawPolygon(p, new[] {
          new PointF(x + s * 0.72f, y), new PointF(x + s, y + s * 0.28f), new PointF(x + s * 0.30f, y + s * 0.98f),
          new PointF(x, y + s), new PointF(x + s * 0.02f, y + s * 0.70f)
        });
        g.DrawLine(p, x + s * 0.58f, y + s * 0.14f, x + s * 0.86f, y + s * 0.42f);
      }
    }

    /// <summary>
    /// Turns a yyyy-MM-dd date into day, short month and year in the launcher's language. Any text
    /// that does not parse exactly is returned unchanged.
    /// </summary>
    static string Since(string iso) =>
      DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        ? d.ToString("dd MMM yyyy", Lang.Culture) : iso;

    /// <summary>
    /// Draws a muted label with its value 17 px below. The value is clipped to 122 x 22 with an
    /// ellipsis, so it stays inside its 130 px column.
    /// </summary>
    void InfoCell(Graphics g, string label, string value, float x, float y) {
      using (var b = new SolidBrush(Muted)) g.DrawString(label, _label, b, x, y);
      using (var b = new SolidBrush(Ink))
        g.DrawString(value, _value, b, new RectangleF(x, y + 17, 122, 22),
          new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
    }

    /// <summary>
    /// Paints the level card at the top of the right column: the title, the EP still needed, a
    /// progress bar, the bounds of the level range and a percentage.
    /// </summary>
    void DrawLevelCard(Graphics g, PilotProfile p) {
      var r = new Rectangle(RightX, 108, RightW, 92);
      PageCard(g, r);
      using (var b = new SolidBrush(Ink)) g.DrawString(Lang.F("LEVEL {0}", p.Level), _h3, b, r.X + 20, r.Y + 16);
      // A LevelTo of zero or less is treated as the top level. Otherwise the remaining EP is
      // clamped at 0, so experience above LevelTo never shows as a negative number.
      string title = p.LevelTo > 0 ? Lang.F("{0} EP to level {1}", N(Math.Max(0, p.LevelTo - p.Experience)), p.Level + 1) : Lang.T("Highest level reached");
      using (var b = new SolidBrush(Soft)) g.DrawString(title, _bodySmall, b, r.Right - 20 - g.MeasureString(title, _bodySmall).Width, r.Y + 18);

      float fraction = LevelFraction(p);
      DrawBar(g, new RectangleF(r.X + 20, r.Y + 48, r.Width - 40, 8), fraction);
      using (var b = new SolidBrush(Muted)) {
        g.DrawString(N(p.LevelFrom), _small, b, r.X + 20, r.Y + 64);
        if (p.LevelTo > 0) {
          string to = N(p.LevelTo);
          g.DrawString(to, _small, b, r.Right - 20 - g.MeasureString(to, _small).Width, r.Y + 64);
        }
      }
      using (var b = new SolidBrush(Accent)) {
        // The percentage is truncated, not rounded. A fraction of 0.999 shows 99 %, so 100 %
        // appears only when LevelFraction returns exactly 1.
        string pct = ((int)(fraction * 100)).ToString(CultureInfo.InvariantCulture) + " %";
        g.DrawString(pct, _label, b, r.X + (r.Width - g.MeasureString(pct, _label).Width) / 2, r.Y + 65);
      }
    }

    /// <summary>
    /// Stat tile with an icon chip, a large value and a label. The leaderboard place chip is shown
    /// only for a position above zero.
    /// </summary>
    void StatCard(Graphics g, Rectangle r, string icon, string value, string label, int position) {
      PageCard(g, r);
      using (var chip = new SolidBrush(Color.FromArgb(28, 255, 255, 255))) g.FillEllipse(chip, r.X + 14, r.Y + 11, 48, 48);
      DrawIcon(g, Art.Image(icon), r.X + 22, r.Y + 19, 32);
      using (var b = new SolidBrush(Ink)) g.DrawString(value, _title, b, r.X + 74, r.Y + 10);
      using (var b = new SolidBrush(Muted)) g.DrawString(label, _small, b, r.X + 76, r.Y + 42);
      if (position > 0) Place(g, position, r.Right - 16, r.Y + 14);
    }

    /// <summary>
    /// Builds a '#1,234' style chip, grouped with the invariant culture, whose right edge sits at
    /// the given x. The chip is 14 px wider than the text.
    /// </summary>
    void Place(Graphics g, int position, float right, float y) {
      string text = "#" + position.ToString("N0", CultureInfo.InvariantCulture);
      SizeF size = g.MeasureString(text, _label);
      var chip = new RectangleF(right - size.Width - 14, y, size.Width + 14, 20);
      using (var fill = new SolidBrush(Color.FromArgb(40, Accent))) Fill(g, fill, chip, 10);
      using (var ink = new SolidBrush(Accent))
        g.DrawString(text, _label, ink, chip, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
    }

    /// <summary>
    /// Paints the combat card as a 2 x 2 grid of label and value pairs.
    /// </summary>
    void DrawCombatCard(Graphics g, PilotProfile p, Rectangle r) {
      PageCard(g, r);
      SectionTitle(g, Lang.T("COMBAT"), r.X + 20, r.Y + 16);
      using (var b = new SolidBrush(Color.FromArgb(170, Muted))) {
        string note = Lang.T("counted since version 1.3.0");
        g.DrawString(note, _tiny, b, r.Right - 20 - g.MeasureString(note, _tiny).Width, r.Y + 18);
      }
      // Deaths and quests are given position 0, so they never get a rank suffix.
      var stats = new[] {
        (Lang.T("ALIENS DESTROYED"), N(p.Aliens), p.Positions.Aliens),
        (Lang.T("PILOTS DESTROYED"), N(p.Pilots), p.Positions.Pilots),
        (Lang.T("DEATHS"), N(p.Deaths), 0),
        (Lang.T("QUESTS COMPLETED"), N(p.Quests), 0)
      };
      for (int i = 0; i < stats.Length; i++) {
        var (label, value, position) = stats[i];
        // Index i picks the column (i % 2, 200 px apart) and the row (i / 2, 54 px apart). Index 3
        // lands at column 1, row 1.
        float x = r.X + 20 + (i % 2) * 200, y = r.Y + 48 + (i / 2) * 54;
        using (var b = new SolidBrush(Muted)) g.DrawString(label, _label, b, x, y);
        using (var b = new SolidBrush(Ink)) g.DrawString(value, _title, b, x - 2, y + 15);
        if (position > 0) {
          string rank = "#" + position.ToString("N0", CultureInfo.InvariantCulture);
          // The rank is placed just after the measured value, so it follows the value's width.
          float tx = x + g.MeasureString(value, _title).Width + 2;
          using (var accent = new SolidBrush(Accent)) g.DrawString(rank, _bodySmall, accent, tx, y + 23);
        }
      }
    }

    /// <summary>
    /// Paints the ranking card: a gold-edged gradient panel showing the points position, the pilot
    /// total and the rank points.
    /// </summary>
    void DrawRankingCard(Graphics g, PilotProfile p, Rectangle r) {
      using (var fill = new LinearGradientBrush(r, Color.FromArgb(215, 30, 26, 14), Color.FromArgb(215, 10, 14, 24), LinearGradientMode.Vertical)) Fill(g, fill, r, 12);
      using (var edge = new Pen(Color.FromArgb(110, Gold))) Stroke(g, edge, r, 12);
      SectionTitle(g, Lang.T("RANKING"), r.X + 20, r.Y + 16);
      using (var b = new SolidBrush(Gold))
        g.DrawString("#" + p.Positions.Points.ToString("N0", CultureInfo.InvariantCulture), _play, b, r.X + 16, r.Y + 42);
      // The singular or plural key is chosen by whether Total is exactly 1 before the text is
      // localised.
      using (var b = new SolidBrush(Muted)) g.DrawString(Lang.F(p.Total == 1 ? "of {0} pilot" : "of {0} pilots", p.Total.ToString("N0", CultureInfo.InvariantCulture)), _small, b, r.X + 20, r.Y + 80);
      using (var b = new SolidBrush(Muted)) g.DrawString(Lang.T("RANK POINTS"), _label, b, r.X + 20, r.Y + 108);
      using (var b = new SolidBrush(Ink)) g.DrawString(N(p.RankPoints), _value, b, r.X + 20, r.Y + 125);
    }

    /// <summary>
    /// Moves the form to -4000,-4000 and steps through every page, saving numbered PNGs into dir.
    /// If BRINONO_LOGIN holds a login and a password on two lines and no account is signed in or
    /// remembered, it signs in first. The form closes when it is done.
    /// </summary>
    public async Task PagesAsync(string dir) {
      Directory.CreateDirectory(dir);
      _pagesDir = dir;
      Location = new Point(-4000, -4000);
      int number = 0;
      // Polls every 100 ms for at most 100 tries, about ten seconds, then carries on whether or
      // not the condition holds.
      async Task Until(Func<bool> ready) {
        for (int tries = 0; tries < 100 && !ready(); tries++) await Task.Delay(100);
      }
      // Every shot waits for Settle, forces a synchronous repaint with Refresh, then saves the
      // capture. The counter is incremented before use, so files start at 01.
      async Task Shoot(string name) {
        await Settle();
        Refresh();
        using (Bitmap image = CaptureArea()) image.Save(Path.Combine(dir, (++number).ToString("00") + "-" + name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
      }
      var login = (Environment.GetEnvironmentVariable("BRINONO_LOGIN") ?? "").Split('\n');
      if (login.Length >= 2 && !_account.LoggedIn && _account.Remembered() == null) {
        _nameBox.Text = login[0].Trim();
        _passwordBox.Text = login[1].Trim();
        Submit();
      }
      await Until(() => _manifest != null);
      // Waits for the profile only while signed in; a signed-out run photographs the pages without
      // one.
      await Until(() => !_account.LoggedIn || _profile != null);
      await Shoot("home");
      // Home is captured before this loop and is skipped here. On the pilot page, the rename
      // editor is also opened with sample text, shot and cancelled.
      foreach (var (id, _) in Pages.Where(p => p.Id != "home")) {
        ShowPage(id);
        await Task.Delay(300);
        await Until(() => !_profileLoading);
        await Shoot(id);
        if (id == "pilot") {
          PilotClick("pilot-rename");
          _renameBox.Text = "NewPilotName";
          await Shoot("pilot-rename");
          CancelRename();
        }
      }
      // The menu and language drop-downs are shot by setting the open and hover flags directly,
      // then cleared before Close.
      ShowPage("home");
      _menuOpen = true;
      _hover = "menu-folder";
      await Shoot("menu");
      _menuOpen = false;
      _langOpen = true;
      _hover = "lang-" + Lang.Code;
      await Shoot("language");
      _langOpen = false; _hover = null;
      Close();
    }
    /// <summary>
    /// Switches the visible page and starts whatever refresh that page needs. Leaving home marks
    /// the newest news item as seen.
    /// </summary>
    void ShowPage(string page) {
      if (_page == "home" && page != "home") MarkNewsSeen();
      _page = page;
      _menuOpen = false;
      // The pilot page forces a profile reload only when the last fetch is more than 5 s old, so
      // quick back-and-forth switching does not refetch each time.
      if (page == "pilot" && DateTime.UtcNow - _profileAt > TimeSpan.FromSeconds(5)) RefreshProfile(true);
      if (page == "rankings") RefreshRanking(false);
      if (page == "events") RefreshEvents(true);
      if (page == "security") RefreshDiscord();
      // Messages from security and pilot actions are cleared on every switch, so they never carry
      // over to another visit.
      _secMessage = null;
      _pilotNote = null;
      LayoutSecurity();
      if (page == "security") _secCurrent?.Focus();
      Invalidate();
    }

    /// <summary>
    /// Fire-and-forget fetch. The result is kept only if the account is still signed in when it
    /// arrives, so a sign-out during the request is not undone.
    /// </summary>
    async void RefreshDiscord() {
      DiscordStatus status = await _account.DiscordStatusAsync(_cts.Token);
      if (status != null && _account.LoggedIn) _discord = status;
      Invalidate();
    }

    /// <summary>
    /// Skips the fetch while signed out or while another load is running. Unless force is set, it
    /// also skips if the last fetch was less than a minute ago.
    /// </summary>
    async void RefreshProfile(bool force) {
      if (!_account.LoggedIn || _profileLoading) return;
      if (!force && DateTime.UtcNow - _profileAt < TimeSpan.FromMinutes(1)) return;
      _profileLoading = true;
      // The timestamp is set before the await, so the throttle starts when the request begins, not
      // when it ends.
      _profileAt = DateTime.UtcNow;
      try {
        PilotProfile profile = await _account.PilotAsync(_cts.Token);
        // The profile is dropped if the account signed out during the request. A cancelled request
        // is ignored, and the finally block always clears the loading flag and repaints.
        if (profile != null && _account.LoggedIn) _profile = profile;
        RefreshAvatar();
      } catch (OperationCanceledException) {
      } finally {
        _profileLoading = false;
        Invalidate();
      }
    }

    /// <summary>
    /// Signs out and forgets the saved login, clears every cached piece of pilot, avatar and
    /// Discord state, returns to home, empties the password and focuses it.
    /// </summary>
    void SignOut() {
      _account.SignOut(forget: true);
      _discord = null;
      _discordNote = null;
      _authError = null;
      _profile = null;
      _avatar = null;
      _avatarVersion = 0;
      _renaming = false;
      _pilotNote = null;
      _page = "home";
      _menuOpen = false;
      _passwordBox.Text = "";
      LayoutFields();
      LayoutSecurity();
      _passwordBox.Focus();
    }

    // Unread news is the part of the feed since the pilot last looked: count the feed items newer than
    // the newest one seen, keyed by (date, title).
    string SeenFile => Path.Combine(_updater.BaseDirectory, "news.seen");
    /// <summary>
    /// The key joins date and title, so two items with the same title on different dates count as
    /// different.
    /// </summary>
    static string NewsKey(NewsItem n) => n.Date + "|" + n.Title;
    /// <summary>
    /// The seen key is read from the file once and then kept in memory; if reading fails, nothing
    /// is counted as seen. Counting stops at the first item whose key matches, which assumes the
    /// newest item comes first. If the stored key matches no item, every item counts as unread.
    /// </summary>
    int UnreadNews() {
      List<NewsItem> news = _manifest?.News;
      if (news == null) return 0;
      if (_seenNews == null) {
        try { _seenNews = File.Exists(SeenFile) ? File.ReadAllText(SeenFile).Trim() : ""; } catch (IOException) { _seenNews = ""; }
      }
      int unread = 0;
      while (unread < news.Count && NewsKey(news[unread]) != _seenNews) unread++;
      return unread;
    }
    /// <summary>
    /// Records news[0] as the newest seen item and writes it to the file only when it changed.
    /// Write failures are ignored, so the in-memory value still holds for this session.
    /// </summary>
    void MarkNewsSeen() {
      List<NewsItem> news = _manifest?.News;
      if (news == null || news.Count == 0 || _seenNews == NewsKey(news[0])) return;
      _seenNews = NewsKey(news[0]);
      try { File.WriteAllText(SeenFile, _seenNews); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Tab rectangles are cached in _navRects and measured once from the localised titles.
    /// </summary>
    List<Rectangle> NavRects() {
      if (_navRects != null) return _navRects;
      int right = LangRect().X - 8;
      int available = right - NavX;
      using (Graphics g = CreateGraphics()) {
        var widths = Pages.Select(p => (int)Math.Ceiling(g.MeasureString(Lang.T(p.Title), _button).Width)).ToList();
        // Spare width is shared out as padding per tab, after the 2 px gaps, and clamped to 8–24
        // px. Example: 600 px available, 5 tabs totalling 400 px give (600 - 400 - 8) / 5 = 38,
        // clamped to 24.
        int padding = Math.Max(8, Math.Min(24, (available - widths.Sum() - 2 * (Pages.Length - 1)) / Pages.Length));
        _navRects = new List<Rectangle>();
        int x = NavX;
        foreach (int w in widths) {
          _navRects.Add(new Rectangle(x, NavY, w + padding, NavH));
          x += w + padding + 2;
        }
      }
      return _navRects;
    }

    /// <summary>
    /// The account chip ends 16 px left of MinRect. Its width is the 46 px avatar plus the name's
    /// width, capped at 110 px. The name comes from the profile, then from the account, then is
    /// empty.
    /// </summary>
    Rectangle ChipRect() {
      const int avatarSize = 46, max = 110;
      string name = _profile?.Name ?? _account.Name ?? "";
      float w = avatarSize + Math.Min(max, TextRenderer.MeasureText(name, _value).Width);
      return new Rectangle((int)(MinRect.X - 16 - w), NavY, (int)w, NavH);
    }

    /// <summary>
    /// The bell is a square NavH wide, placed 10 px left of the account chip, so it moves when the
    /// name width changes.
    /// </summary>
    Rectangle BellRect() => new Rectangle(ChipRect().X - 10 - NavH, NavY, NavH, NavH);

    static Rectangle MenuItemRect(int i) => new Rectangle(MenuRect.X + 6, MenuRect.Y + 6 + i * 40, MenuRect.Width - 12, 38);

    /// <summary>
    /// The order of checks sets priority: an open menu's items win over everything beneath them,
    /// then the play and more buttons, then the tabs, bell and chip, then the current page's own
    /// areas.
    /// </summary>
    string ShellHitTest(Point p) {
      if (_menuOpen)
        for (int i = 0; i < MenuItems.Length; i++) if (MenuItemRect(i).Contains(p)) return MenuItems[i].Id;
      if (PlayButton.Contains(p)) return "play";
      if (MoreRect.Contains(p)) return "more";
      var nav = NavRects();
      for (int i = 0; i < nav.Count; i++) if (nav[i].Contains(p)) return "page-" + Pages[i].Id;
      if (BellRect().Contains(p)) return "bell";
      if (ChipRect().Contains(p)) return "page-pilot";

      switch (_page) {
        case "home":
          // On home, the Discord and join areas replace the play card while Discord is needed.
          // Join is hit only when an invite link is known.
          if (NeedsDiscord) {
            if (DiscordRect.Contains(p)) return "discord";
            if (JoinRect.Contains(p) && !string.IsNullOrEmpty(_discord?.Invite)) return "join";
          } else if (PlayCard.Contains(p)) return "page-pilot";
          return null;
        case "pilot":
          return PilotHitTest(p);
        case "rankings":
          return RankingsHitTest(p);
        case "security":
          return SecurityHitTest(p);
        default:
          return null;
      }
    }
  }
}
