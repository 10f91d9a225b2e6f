/*
 * Paints and drives three parts of the launcher form: the event cards, the Security page and the
 * Pilot page. The drawing methods use GDI+ with shared form helpers such as Fill, Stroke, PageCard
 * and FieldBox. Each hit-test method maps a point to a string target name, and the matching click
 * method dispatches that name to an action. Native TextBoxes for passwords and for renaming are
 * created lazily and placed over painted field rectangles by LayoutSecurity and LayoutRename,
 * which are rerun when the page, login or busy state changes. Server actions run as async void
 * handlers guarded by busy flags and cancellable through _cts; each stores a message and an ok
 * flag for the next paint, then calls Invalidate.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace JaldaLix.Launcher
{
public sealed partial class LauncherForm
{
// ------------------------------------------------------------ eventos y canales

    void EventCard(Graphics g, EventInfo e, Rectangle r)
    {
        // Draws one event card in r. A running event gets a green-tinted horizontal gradient, an
        // accent-colored border and a full-strength icon. A stopped one uses the flat card colors
        // with Muted as its accent. Corners are rounded at radius 12.
        Color accent = e.Running ? Online : Muted;
        if (e.Running)
            using (LinearGradientBrush bg = new LinearGradientBrush(r, Color.FromArgb(215, 14, 34, 26), Color.FromArgb(215, 10, 14, 24), LinearGradientMode.Horizontal))
                Fill(g, bg, r, 12);
        else
            using (SolidBrush bg = new SolidBrush(Card)) Fill(g, bg, r, 12);
        using (Pen border = new Pen(e.Running ? Color.FromArgb(140, Online) : CardBorder)) Stroke(g, border, r, 12);

        // The icon circle is 52 px square and inset 22 px from the card's top-left corner. cx and
        // cy are its center, 26 px in.
        RectangleF icon = new RectangleF(r.X + 22, r.Y + 22, 52, 52);
        using (SolidBrush b = new SolidBrush(Color.FromArgb(e.Running ? 50 : 25, accent))) g.FillEllipse(b, icon);
        using (Pen p = new Pen(Color.FromArgb(160, accent), 1.5f)) g.DrawEllipse(p, icon);
        using (Pen p = new Pen(e.Running ? Ink : Soft, 1.8f))
        {
            float cx = icon.X + 26, cy = icon.Y + 26;
            // The glyph is chosen by event id. Any id other than the two listed falls to the
            // default: a square with three short ticks on each side, at offsets -6, 0 and +6 px
            // from the center.
            switch (e.Id)
            {
                case "spaceball":
                    g.DrawEllipse(p, cx - 10, cy - 10, 20, 20);
                    g.DrawEllipse(p, cx - 17, cy - 5, 34, 10);
                    break;
                // Armageddon: un sol, o no se entiende que hay oleada de score.
                case "scoremageddon":
                    g.DrawEllipse(p, cx - 12, cy - 12, 24, 24);
                    g.DrawEllipse(p, cx - 5, cy - 5, 10, 10);
                    g.DrawLine(p, cx, cy - 17, cx, cy - 9);
                    g.DrawLine(p, cx, cy + 9, cx, cy + 17);
                    g.DrawLine(p, cx - 17, cy, cx - 9, cy);
                    g.DrawLine(p, cx + 9, cy, cx + 17, cy);
                    break;
                default:
                    g.DrawRectangle(p, cx - 10, cy - 10, 20, 20);
                    for (int i = -1; i <= 1; i++)
                    {
                        g.DrawLine(p, cx + i * 6, cy - 10, cx + i * 6, cy - 15);
                        g.DrawLine(p, cx + i * 6, cy + 10, cx + i * 6, cy + 15);
                        g.DrawLine(p, cx - 10, cy + i * 6, cx - 15, cy + i * 6);
                        g.DrawLine(p, cx + 10, cy + i * 6, cx + 15, cy + i * 6);
                    }
                    break;
            }
        }

        // Text starts 96 px from the left, past the icon column, and keeps a 22 px right margin.
        // On a 500 px card, w is 382.
        float x = r.X + 96, w = r.Width - 96 - 22;
        using (SolidBrush b = new SolidBrush(Ink)) g.DrawString(Lang.T(e.Name), _title, b, x, r.Y + 18);

        // La chapita de estado, arriba a la derecha
        string state = e.Running ? Lang.T("LIVE") : Lang.T("NOT RUNNING");
        // The chip is sized from the measured label plus 13 px of padding on each side, and
        // right-aligned 22 px from the card edge. A 60 px label gives an 86 px chip starting at
        // r.Right - 108.
        SizeF size = g.MeasureString(state, _label);
        RectangleF chip = new RectangleF(r.Right - 22 - size.Width - 26, r.Y + 22, size.Width + 26, 24);
        using (SolidBrush b = new SolidBrush(Color.FromArgb(e.Running ? 60 : 30, accent))) Fill(g, b, chip, 12);
        using (Pen p = new Pen(Color.FromArgb(150, accent))) Stroke(g, p, chip, 12);
        // Only a running event gets the small dot at the chip's left. Its label is therefore drawn
        // in a rectangle shifted 8 px right, to keep the text clear of the dot.
        if (e.Running)
            using (SolidBrush b = new SolidBrush(Online)) g.FillEllipse(b, chip.X + 10, chip.Y + 8.5f, 7, 7);
        using (SolidBrush b = new SolidBrush(e.Running ? Online : Muted))
            g.DrawString(state, _label, b, new RectangleF(chip.X + (e.Running ? 8 : 0), chip.Y, chip.Width, chip.Height),
                new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });

        using (SolidBrush b = new SolidBrush(Soft))
            g.DrawString(Lang.T(e.Description), _bodySmall, b, new RectangleF(x, r.Y + 50, w - 10, 40));

        // El detalle de abajo y el cronómetro
        string detail;
        // A stopped event shows a fixed hint. A running one shows its optional detail text joined
        // to a countdown by a middle dot.
        if (!e.Running)
        {
            detail = Lang.T("Not running right now. The staff announces events in the news and the chat.");
        }
        else
        {
            string time = Lang.T("until the staff ends it");
            DateTime ends;
            // EndsUtc is parsed with the invariant culture and read as UTC even without a zone
            // marker. If it is null or unparsable, the text stays "until the staff ends it".
            if (e.EndsUtc != null && DateTime.TryParse(e.EndsUtc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out ends))
            {
                TimeSpan left = ends - DateTime.UtcNow;
                // Once the end time has passed, the card says "ending now". At an hour or more,
                // whole hours are written and minutes and seconds appended: 1 h 5 min 30 s gives
                // "ends in 1:05:30", and 26 h 3 min gives "26:03:00". Below an hour, 4 min 7 s
                // gives "4:07".
                time = left <= TimeSpan.Zero ? Lang.T("ending now")
                     : Lang.T("ends in") + " " + (left.TotalHours >= 1 ? ((int)left.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture) + left.ToString("\\:mm\\:ss") : left.ToString("m\\:ss"));
            }
            detail = (string.IsNullOrEmpty(e.Detail) ? "" : e.Detail + "  ·  ") + time;
        }
        // The detail line is kept to a single line and cut with an ellipsis when it overflows the
        // width.
        using (SolidBrush b = new SolidBrush(e.Running ? Ink : Muted))
            g.DrawString(detail, e.Running ? _value : _small, b, new RectangleF(x, r.Bottom - 34, w, 22),
                new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
    }

// ------------------------------------------------------- seguridad y dispositivo

    /// <summary>Un campo de contraseña de la sección Seguridad: escondido hasta
    /// que la página lo muestra, y con Enter cambia la clave.</summary>
    TextBox SecField(int tabIndex)
    {
        // Each field starts hidden and is added to the form's Controls; LayoutSecurity decides
        // when it shows. Text is masked with the system password character and capped at 128
        // characters.
        TextBox f = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = FieldColor,
            ForeColor = Ink,
            Font = Ui(16),
            TabIndex = tabIndex,
            UseSystemPasswordChar = true,
            MaxLength = 128,
            Visible = false
        };
        // Enter submits from any of the three fields. SuppressKeyPress keeps the key from reaching
        // the TextBox.
        f.KeyDown += delegate (object _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ChangePassword(); }
        };
        f.GotFocus += delegate { Invalidate(); };
        f.LostFocus += delegate { Invalidate(); };
        Controls.Add(f);
        return f;
    }

    /// <summary>Los cuadros nativos de la sección Seguridad: aparecen con la
    /// página y se esconden al salir.</summary>
    void LayoutSecurity()
    {
        // LayoutRename runs first, so one layout pass also opens or closes the rename box of the
        // Pilot page.
        LayoutRename();
        bool showing = _account.LoggedIn && _page == "security";
        // The three boxes are created together the first time the Security page shows for a
        // logged-in account. Until then, a hidden page needs no work.
        if (_secCurrent == null)
        {
            if (!showing) return;
            _secCurrent = SecField(11);
            _secNew = SecField(12);
            _secRepeat = SecField(13);
        }
        TextBox[] boxes = { _secCurrent, _secNew, _secRepeat };
        Rectangle[] fields = { SecCurrent, SecNew, SecRepeat };
        // boxes and fields are paired by index: current, new and repeat each go over their painted
        // rectangle. Each box is inset 12 px on each side and centered vertically by its preferred
        // height, plus 1 px. A 48 px field with a 29 px box puts the box 10 px down.
        for (int i = 0; i < boxes.Length; i++)
        {
            TextBox box = boxes[i];
            Rectangle r = fields[i];
            // While a change is in flight, the boxes stay visible but disabled. Leaving the page
            // or logging out empties them, so typed passwords do not linger in hidden controls.
            box.Visible = showing;
            box.Enabled = !_secBusy;
            box.SetBounds(r.X + 12, r.Y + (r.Height - box.PreferredHeight) / 2 + 1,
                r.Width - 24, box.PreferredHeight);
            if (!showing) box.Text = "";
        }
    }

    async void ChangePassword()
    {
        // Reentry is blocked while a request runs, and nothing happens before the boxes exist.
        if (_secBusy || _secCurrent == null) return;
        string current = _secCurrent.Text;
        string newPassword = _secNew.Text;
        _secOk = false;
        // Checks run in order and stop at the first failure: both fields filled, then the new
        // password equal to the repeat, then at least 8 characters. The resulting message is
        // painted in the error color, because _secOk was just cleared.
        if (current.Length == 0 || newPassword.Length == 0) _secMessage = Lang.T("Enter your current and your new password.");
        else if (newPassword != _secRepeat.Text) _secMessage = Lang.T("The new passwords do not match.");
        else if (newPassword.Length < 8) _secMessage = Lang.T("The new password needs at least 8 characters.");
        else
        {
            // Busy is set and the layout rerun before the await, so the boxes are disabled and the
            // button reads CHANGING during the request.
            _secBusy = true;
            _secMessage = null;
            LayoutSecurity();
            Invalidate();
            try
            {
                string err = await _account.ChangePasswordAsync(current, newPassword, _cts.Token);
                // Success is read as a null result from Lang.T(err). Any other value is the
                // translated server error, shown with the fields left as typed.
                _secMessage = Lang.T(err);
                if (_secMessage == null)
                {
                    _secOk = true;
                    _secMessage = Lang.T("Password changed. Other launchers have to log in with the new one.");
                    // On success all three boxes are emptied, so neither the old nor the new
                    // password stays on screen.
                    _secCurrent.Text = _secNew.Text = _secRepeat.Text = "";
                }
            }
            catch (OperationCanceledException) { return; }
            finally { _secBusy = false; }
            // After the finally clears _secBusy, this relayout re-enables the boxes. A
            // cancellation returns before this point, skipping both the relayout and the repaint.
            LayoutSecurity();
        }
        Invalidate();
    }

    /// <summary>Las acciones de la sección Seguridad: el botón de cambiar la
    /// clave, los dos del Discord y los que afectan a esta máquina.</summary>
    string SecurityHitTest(Point p)
    {
        // Each point maps to a target name that SecurityClick understands. The Discord and forget
        // buttons only hit when their drawn state makes them usable: the first needs an invite
        // link, the second a password remembered on this PC.
        if (SecButton.Contains(p)) return "sec-change";
        if (SecDiscordButton.Contains(p) && !string.IsNullOrEmpty(_discord?.Invite)) return "sec-discord";
        if (SecForgetButton.Contains(p) && _account.IsRemembered) return "sec-forget";
        if (SecSignOutButton.Contains(p)) return "sec-signout";
        return null;
    }

    /// <summary>El click en los botones de esa tablita.</summary>
    bool SecurityClick(string target)
    {
        // Returns false for any target outside this page's four names.
        switch (target)
        {
            case "sec-change": ChangePassword(); return true;
            case "sec-discord": OpenInvite(); return true;
            case "sec-forget": _account.ForgetOnThisPc(); return true;
            case "sec-signout": SignOut(); return true;
            default: return false;
        }
    }

    /// <summary>La página entera —cambiar la clave, el Discord y lo de esta máquina—,
    /// sobre las mismas tablitas que el resto.</summary>
    void DrawSecurityPage(Graphics g)
    {
        // ---- Cambiar contraseña
        PageCard(g, SecCard);
        // Only the frames of the three fields are painted here. The native TextBoxes placed by
        // LayoutSecurity sit inside them.
        SectionTitle(g, Lang.T("CHANGE PASSWORD"), SecCard.X + 20, SecCard.Y + 18);
        using (SolidBrush b = new SolidBrush(Soft))
            g.DrawString(Lang.T("After the change every other launcher and game session of this pilot ends: they have to log in with the new password."),
                _bodySmall, b, new RectangleF(SecCard.X + 20, SecCard.Y + 46, SecCard.Width - 40, 44));
        // Before LayoutSecurity has created the Security boxes, _passwordBox is passed in their
        // place, so FieldBox always receives a control.
        FieldBox(g, Lang.T("CURRENT PASSWORD"), SecCurrent, _secCurrent ?? _passwordBox);
        FieldBox(g, Lang.T("NEW PASSWORD"), SecNew, _secNew ?? _passwordBox);
        FieldBox(g, Lang.T("REPEAT NEW PASSWORD"), SecRepeat, _secRepeat ?? _passwordBox);
        // The status line under the last field is green after a successful change, and red for
        // validation or server errors.
        if (!string.IsNullOrEmpty(_secMessage))
            using (SolidBrush b = new SolidBrush(_secOk ? Online : Offline))
                g.DrawString(_secMessage, _bodySmall, b,
                    new RectangleF(SecRepeat.X, SecRepeat.Bottom + 12, SecRepeat.Width, 44));
        // The change button is the gold primary action. It becomes unusable while a change is
        // running.
        PageButton(g, SecButton, _secBusy ? Lang.T("CHANGING ...") : Lang.T("CHANGE PASSWORD"), "sec-change", Gold, !_secBusy, true);

        // ---- Discord
        PageCard(g, DiscordCard);
        SectionTitle(g, Lang.T("DISCORD"), DiscordCard.X + 20, DiscordCard.Y + 18);
        // The account counts as linked when either the Discord data or the pilot profile carries a
        // name; the Discord name wins when both exist. The status dot is green when linked, red
        // when the server is gated and the pilot is unlinked, and grey otherwise.
        bool linked = !string.IsNullOrEmpty(_discord?.Name) || !string.IsNullOrEmpty(_profile?.Discord);
        string discordName = !string.IsNullOrEmpty(_discord?.Name) ? _discord.Name : _profile?.Discord;
        using (SolidBrush b = new SolidBrush(linked ? Online : Gated ? Offline : Muted))
            g.FillEllipse(b, DiscordCard.X + 22, DiscordCard.Y + 58, 10, 10);
        using (SolidBrush b = new SolidBrush(Ink))
            g.DrawString(linked ? "Linked with " + discordName : "Not linked", _h3, b, DiscordCard.X + 40, DiscordCard.Y + 52);
        using (SolidBrush b = new SolidBrush(Soft))
            g.DrawString(Gated ? Lang.T("This server needs a pilot linked with a member of our Discord to download and play.")
                               : Lang.T("Join our Discord for news, events and the other pilots."),
                _bodySmall, b, new RectangleF(DiscordCard.X + 20, DiscordCard.Y + 84, DiscordCard.Width - 40, 44));
        // The invite button is drawn only when an invite link exists, matching the condition in
        // SecurityHitTest.
        if (!string.IsNullOrEmpty(_discord?.Invite))
            PageButton(g, SecDiscordButton, Lang.T("OPEN OUR DISCORD"), "sec-discord", Blurple, true, false);

        // ---- Esta máquina
        PageCard(g, PcCard);
        SectionTitle(g, Lang.T("THIS PC"), PcCard.X + 20, PcCard.Y + 18);
        // Both the wording and the forget button follow IsRemembered, and forgetting is drawn
        // unusable when nothing is stored. Sign out is always usable.
        bool remembered = _account.IsRemembered;
        using (SolidBrush b = new SolidBrush(Soft))
            g.DrawString(remembered
                    ? Lang.T("Your password is remembered on this PC (encrypted for your Windows user), so the launcher logs you in by itself.")
                    : Lang.T("Your password is not remembered on this PC: the launcher asks for it at every start."),
                _bodySmall, b, new RectangleF(PcCard.X + 20, PcCard.Y + 46, PcCard.Width - 40, 52));
        PageButton(g, SecForgetButton, Lang.T("FORGET THIS PC"), "sec-forget", Accent, remembered, false);
        PageButton(g, SecSignOutButton, Lang.T("SIGN OUT"), "sec-signout", Art.Hex(0xff6a5a), true, false);
    }

    /// <summary>El botón de una página: de relleno dorado cuando
    /// <paramref name="gold"/> (la acción principal), como una tablita de color
    /// todas las demás.</summary>
    void PageButton(Graphics g, Rectangle rect, string label, string name, Color color, bool usable, bool gold)
    {
        // A button is hot only when it is usable and the hovered target name equals its name. When
        // it is also pressed, the face shrinks 1 px on each side and its top moves 2 px down, so
        // it looks pushed in.
        bool hot = usable && _hover == name;
        Rectangle face = hot && _pressed == name ? new Rectangle(rect.X + 1, rect.Y + 2, rect.Width - 2, rect.Height - 2) : rect;
        StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The gold style gets a glow 4 px beyond the face when usable (brighter when hot), a
        // vertical gradient and dark label text. It then returns before reaching the tile style
        // below.
        if (gold)
        {
            if (usable)
                using (SolidBrush glow = new SolidBrush(Color.FromArgb(hot ? 70 : 40, Gold)))
                    Fill(g, glow, Rectangle.Inflate(face, 4, 4), 12);
            using (LinearGradientBrush gradient = new LinearGradientBrush(face,
                usable ? (hot ? Art.Hex(0xffd776) : Gold) : Art.Hex(0x3a4252), usable ? GoldDark : Art.Hex(0x262c38),
                LinearGradientMode.Vertical))
                Fill(g, gradient, face, 9);
            using (SolidBrush b = new SolidBrush(usable ? Art.Hex(0x2a1a00) : Muted))
                g.DrawString(label, _submit, b, face, center);
            return;
        }
        // Tile buttons tint their fill and border with the given color, stronger when hot: fill
        // alpha 80 versus 32, border alpha 230 versus 140. An unusable one is a faint white
        // outline with muted text, whatever the color.
        using (SolidBrush fill = new SolidBrush(!usable ? Color.FromArgb(20, 255, 255, 255)
            : hot ? Color.FromArgb(80, color) : Color.FromArgb(32, color)))
            Fill(g, fill, face, 8);
        using (Pen border = new Pen(!usable ? Color.FromArgb(40, 255, 255, 255)
            : Color.FromArgb(hot ? 230 : 140, color)))
            Stroke(g, border, face, 8);
        using (SolidBrush b = new SolidBrush(!usable ? Muted : hot ? Color.White : Ink))
            g.DrawString(label, _button, b, face, center);
    }

// ----------------------------------------------------------------- piloto

    /// <summary>Qué se tocó en la página del Piloto: los botones de las piezas
    /// del dibujo, la lapicera del nombre y el de salir mientras se edita.</summary>
    string PilotHitTest(Point p)
    {
        // With no profile loaded, nothing on the page is clickable.
        if (_profile == null) return null;
        // While renaming, only save and cancel respond. The avatar, pencil and sign-out buttons
        // stay inert until the edit ends.
        if (_renaming)
        {
            if (RenameSave.Contains(p)) return "pilot-rename-save";
            if (RenameCancel.Contains(p)) return "pilot-rename-cancel";
            return null;
        }
        // The remove button exists only when the pilot has an avatar. It is checked before the
        // avatar tile, so where the two overlap the remove action wins.
        if (_profile.Avatar != 0 && AvatarRemove.Contains(p)) return "pilot-avatar-remove";
        if (AvatarTile.Contains(p)) return "pilot-avatar";
        if (_renameIcon.Contains(p)) return "pilot-rename";
        if (PilotSignOut.Contains(p)) return "pilot-signout";
        return null;
    }

    /// <summary>El click en la página Piloto.</summary>
    bool PilotClick(string target)
    {
        switch (target)
        {
            case "pilot-signout": SignOut(); return true;
            case "pilot-avatar": ChooseAvatar(); return true;
            case "pilot-avatar-remove": RemoveAvatar(); return true;
            // _renaming is set before LayoutRename, so the layout creates and shows the box. Only
            // then is the box filled with the current name, fully selected and focused, so typing
            // replaces the name.
            case "pilot-rename":
                _renaming = true;
                _pilotNote = null;
                LayoutRename();
                _renameBox.Text = _profile?.Name ?? "";
                _renameBox.SelectAll();
                _renameBox.Focus();
                return true;
            case "pilot-rename-save": SaveRename(); return true;
            case "pilot-rename-cancel": CancelRename(); return true;
        }
        return false;
    }

    /// <summary>El cuadrito nativo del nombre nuevo, encima de su campo en la
    /// tabla; existe solo mientras la página está y se está editando.</summary>
    void LayoutRename()
    {
        // The box is open only for a logged-in account on the Pilot page in rename mode. Any other
        // state also clears _renaming, so leaving the page drops an unsaved edit.
        bool open = _account.LoggedIn && _page == "pilot" && _renaming;
        if (!open) _renaming = false;
        // The box is created on first use and afterwards only hidden, never removed. Names are
        // capped at 20 characters; Enter saves and Escape cancels.
        if (_renameBox == null)
        {
            if (!open) return;
            _renameBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = FieldColor,
                ForeColor = Ink,
                Font = Ui(17),
                MaxLength = 20,
                TabIndex = 21
            };
            _renameBox.KeyDown += delegate (object _, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SaveRename(); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CancelRename(); }
            };
            Controls.Add(_renameBox);
        }
        // Placement follows the same rule as the security boxes: a 12 px inset and vertical
        // centering inside RenameField. The box is disabled while a rename request runs.
        _renameBox.Visible = open;
        _renameBox.Enabled = !_renameBusy;
        _renameBox.SetBounds(RenameField.X + 12, RenameField.Y + (RenameField.Height - _renameBox.PreferredHeight) / 2 + 1,
            RenameField.Width - 24, _renameBox.PreferredHeight);
    }

    /// <summary>
    /// Leaves rename mode and clears the page note; LayoutRename then hides the box.
    /// </summary>
    void CancelRename()
    {
        _renaming = false;
        _pilotNote = null;
        LayoutRename();
        Invalidate();
    }

    async void SaveRename()
    {
        if (_renameBusy || _renameBox == null) return;
        // The name is trimmed first. An unchanged name, even one typed with extra spaces, just
        // closes the editor without sending a request.
        string name = _renameBox.Text.Trim();
        if (name == _profile?.Name) { CancelRename(); return; }
        // Busy is set and laid out before the await, so the box is disabled and a second Enter is
        // ignored.
        _renameBusy = true;
        _pilotNote = null;
        LayoutRename();
        Invalidate();
        try
        {
            string err = await _account.RenameAsync(name, _cts.Token);
            // A null error means success. The local profile takes the new name at once, before the
            // profile is fetched again.
            if (err == null)
            {
                _renaming = false;
                _pilotNote = Lang.F("You are now {0} in the game.", name);
                _pilotNoteOk = true;
                if (_profile != null) _profile.Name = name;
                RefreshProfile(true);
                _rankingKey = null;   // el tablero al día con el nombre nuevo
            }
            else
            {
                // A server error keeps rename mode open and shows the translated message in red,
                // so the pilot can correct the name.
                _pilotNote = Lang.T(err);
                _pilotNoteOk = false;
            }
        }
        catch (OperationCanceledException) { return; }
        finally { _renameBusy = false; }
        // Reached after success or error. A cancellation returns earlier and skips the relayout.
        LayoutRename();
        Invalidate();
    }

    /// <summary>La foto del piloto, si lo que hay vigente no es lo que se mira:
    /// se pide una vez por versión.</summary>
    async void RefreshAvatar()
    {
        // The profile is read once into p, so the version stamped at the end matches the profile
        // the request was made for, even if _profile changes during the await.
        PilotProfile p = _profile;
        // Nothing is fetched while another fetch runs, or when _avatarVersion already equals the
        // profile's avatar number. This stamp is what limits downloads to one per version.
        if (p == null || _avatarLoading || p.Avatar == _avatarVersion) return;
        // An avatar number of 0 means no picture. The cached bitmap is released and the stamp
        // reset, so DrawAvatar falls back to initials.
        if (p.Avatar == 0)
        {
            _avatar?.Dispose();
            _avatar = null;
            _avatarVersion = 0;
            Invalidate();
            return;
        }
        _avatarLoading = true;
        try
        {
            byte[] raw = await _account.AvatarAsync(p.Id, _cts.Token);
            if (raw != null)
                using (MemoryStream ms = new MemoryStream(raw))
                using (Bitmap loaded = new Bitmap(ms))
                {
                    // The decoded image is copied into a new 32 bpp ARGB bitmap because a GDI+
                    // Bitmap made from a stream needs that stream open for its whole life. The
                    // copy lets both the stream and the decoded bitmap be disposed here.
                    Bitmap bmp = new Bitmap(loaded.Width, loaded.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(bmp)) g.DrawImage(loaded, 0, 0, loaded.Width, loaded.Height);
                    _avatar?.Dispose();
                    _avatar = bmp;
                }
            // The stamp is set even when the server returned no bytes, so that version is not
            // requested again.
            _avatarVersion = p.Avatar;
        }
        catch (Exception ex) when (ex is ArgumentException || ex is OperationCanceledException)
        {
            _avatarVersion = p.Avatar;   // no reintentar: lo elegido no es imagen
        }
        finally
        {
            // The loading flag is cleared on every path, including uncaught exceptions, and the
            // repaint shows whatever is now cached.
            _avatarLoading = false;
            Invalidate();
        }
    }

    /// <summary>Elegir y subir la foto del piloto: recortada al medio y a
    /// 256 px, y el servidor la guarda.</summary>
    async void ChooseAvatar()
    {
        // Only one upload or removal runs at a time. A cancelled dialog does nothing.
        if (_avatarBusy) return;
        string path;
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Title = "Choose your avatar";
            dialog.Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*";
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.FileName;
        }
        byte[] data;
        try
        {
            // Files larger than 20 MB (20L << 20, or 20,971,520 bytes) are refused before
            // decoding.
            if (new FileInfo(path).Length > 20L << 20) { Note(Lang.T("The picture is too big (more than 20 MB)."), false); return; }
            using (Bitmap source = new Bitmap(path))
            using (Bitmap square = new Bitmap(256, 256, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (MemoryStream ms = new MemoryStream())
            {
                // The largest centered square is cut out and scaled to 256 by 256. An 800 by 600
                // picture gives side 600 and a source square starting at (100, 0).
                int side = Math.Min(source.Width, source.Height);
                using (Graphics g = Graphics.FromImage(square))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(source, new Rectangle(0, 0, 256, 256),
                        new Rectangle((source.Width - side) / 2, (source.Height - side) / 2, side, side), GraphicsUnit.Pixel);
                }
                // The upload is PNG whatever the input format was.
                square.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                data = ms.ToArray();
            }
        }
        catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is OutOfMemoryException || ex is UnauthorizedAccessException)
        {
            // Decode or read failures of the four listed kinds all report the same message. Other
            // exception types are not caught here.
            Note(Lang.T("That file is not a picture the launcher can read."), false);
            return;
        }
        // Busy is set only after the local work has succeeded, so a bad file never locks the
        // buttons.
        _avatarBusy = true;
        Note(Lang.T("Uploading your avatar ..."), true);
        try
        {
            string err = await _account.UploadAvatarAsync(data, _cts.Token);
            Note(err == null ? Lang.T("Your new avatar is set.") : Lang.T(err), err == null);
        }
        catch (OperationCanceledException) { return; }
        finally { _avatarBusy = false; }
        // The profile is fetched again after success or a server error. A cancellation returns
        // before this line.
        RefreshProfile(true);
    }

    /// <summary>
    /// Asks the server to drop the avatar, under the same busy flag as uploads. The result goes to
    /// the page note, and the profile is fetched again unless the request was cancelled.
    /// </summary>
    async void RemoveAvatar()
    {
        if (_avatarBusy) return;
        _avatarBusy = true;
        try
        {
            string err = await _account.RemoveAvatarAsync(_cts.Token);
            Note(err == null ? Lang.T("Avatar removed.") : Lang.T(err), err == null);
        }
        catch (OperationCanceledException) { return; }
        finally { _avatarBusy = false; }
        RefreshProfile(true);
    }

    /// <summary>
    /// Stores the note text and its success flag for the Pilot page to paint, then requests a
    /// repaint.
    /// </summary>
    void Note(string text, bool ok)
    {
        _pilotNote = text;
        _pilotNoteOk = ok;
        Invalidate();
    }

    /// <summary>Una mini: la foto del piloto, o sus iniciales sobre el color de
    /// su escuadrón cuando no hay ninguna.</summary>
    void DrawAvatar(Graphics g, RectangleF r, PilotProfile p, float radius)
    {
        // The border and the fallback background both take the squadron color from the pilot's
        // company.
        Color accent = CompanyColor(p.Company);
        // The graphics state is saved before clipping to the rounded shape and restored
        // afterwards. This keeps both the clip and the changed interpolation mode local to the
        // picture.
        GraphicsState state = g.Save();
        using (GraphicsPath round = Rounded(r, radius)) g.SetClip(round);
        // The cached bitmap is used only when its stamp matches this profile's avatar number and
        // that number is not 0. Otherwise the initial is drawn.
        if (_avatar != null && _avatarVersion == p.Avatar && p.Avatar != 0)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(_avatar, r);
        }
        else
        {
            using (LinearGradientBrush bg = new LinearGradientBrush(r, Color.FromArgb(200, accent),
                Color.FromArgb(255, 8, 12, 20), LinearGradientMode.ForwardDiagonal))
                g.FillRectangle(bg, r);
            // A missing name shows "?". Otherwise the first character is upper-cased invariantly
            // and drawn in a heavy font half the tile height, nudged down by 4% of the height.
            string initials = string.IsNullOrEmpty(p.Name) ? "?" : p.Name.Substring(0, 1).ToUpperInvariant();
            using (Font f = Art.Heavy(r.Height * 0.5f))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
                g.DrawString(initials, f, b, new RectangleF(r.X, r.Y + r.Height * 0.04f, r.Width, r.Height),
                    new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        }
        g.Restore(state);
        // The outline is drawn after the restore so it is not clipped. Tiles wider than 60 px get
        // a 1.5 px edge.
        using (Pen edge = new Pen(Color.FromArgb(150, accent), r.Width > 60 ? 1.5f : 1f)) Stroke(g, edge, r, radius);
    }

    void DrawPilotPage(Graphics g)
    {
        PilotProfile p = _profile;
        const int statWidth = 318;
        // Without a profile, the page shows a single message card: a loading note while
        // _profileLoading is set, otherwise a load failure.
        if (p == null)
        {
            Rectangle msg = new Rectangle(Pad, 108, 944, 80);
            using (SolidBrush fill = new SolidBrush(Card)) Fill(g, fill, msg, 10);
            using (Pen border = new Pen(CardBorder)) Stroke(g, border, msg, 10);
            using (SolidBrush b = new SolidBrush(Muted))
                g.DrawString(_profileLoading ? Lang.T("Loading your pilot ...") : Lang.T("Your pilot could not be loaded. The server may be restarting."),
                    _body, b, msg.X + 24, msg.Y + 30);
            return;
        }
        DrawPilotIdentity(g, p);
        DrawLevelCard(g, p);
        // The stat cards form a two-by-two grid of 318 px columns with a 12 px gap, so the right
        // column starts at RightX + 330. The rows sit at y 212 and 294, each 70 px tall with 12 px
        // between them. The last argument is a rank position for experience and honor, and 0 for
        // credits and uridium.
        StatCard(g, new Rectangle(RightX, 212, statWidth, 70), "ui9__shipInfoIcon_credits.png", N(p.Credits), Lang.T("Credits"), 0);
        StatCard(g, new Rectangle(RightX + statWidth + 12, 212, statWidth, 70), "ui9__shipInfoIcon_uridium.png", N(p.Uridium), Lang.T("Uridium"), 0);
        StatCard(g, new Rectangle(RightX, 294, statWidth, 70), "ui9__shipInfoIcon_experience.png", N(p.Experience), Lang.T("Experience"), p.Positions.Experience);
        StatCard(g, new Rectangle(RightX + statWidth + 12, 294, statWidth, 70), "ui9__shipInfoIcon_honor.png", N(p.Honor), Lang.T("Honor"), p.Positions.Honor);
        DrawCombatCard(g, p, new Rectangle(RightX, 376, 412, 160));
        DrawRankingCard(g, p, new Rectangle(748, 376, 224, 160));
    }
}
}
