/*
 * Holds the fixed palette, the pixel geometry and the static tables of pages, companies, ranking
 * filters and menu entries that the form's other partial parts use. Every Rectangle is (x, y,
 * width, height) in form pixels, with a right-hand column starting at x 652, and the rightmost
 * element, CloseRect, ending at x 988. A few rectangles are computed from earlier ones, so they
 * move along with the card they sit on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JaldaLix.Launcher {
    public sealed partial class LauncherForm : Form {
        private static readonly Color Accent = Art.Hex(0x39B3FF);
        private static readonly Color Gold = Art.Hex(0xF2C14E);
        private static readonly Color GoldDark = Art.Hex(0xC9821E);
        private static readonly Color Ink = Art.Hex(0xE8ECF2);
        private static readonly Color Soft = Art.Hex(0xD3D9E2);
        private static readonly Color Muted = Art.Hex(0xA9B3C4);
        /// <summary>
        /// Card is a near-black blue at alpha 215 of 255, about 84% opaque, while CardBorder at
        /// alpha 60 is only a faint outline.
        /// </summary>
        private static readonly Color Card = Color.FromArgb(215, 10, 14, 24);
        private static readonly Color CardBorder = Color.FromArgb(60, 120, 170, 220);
        private static readonly Color Online = Art.Hex(0x4CD964);
        private static readonly Color Offline = Art.Hex(0xFF5A5A);
        /// <summary>
        /// NewsArea, PlayCard and InfoCard share the band from y 150 to 530: PlayCard ends at 382,
        /// and InfoCard starts 16 px lower at 398 and ends at 530.
        /// </summary>
        private static readonly Rectangle NewsArea = new Rectangle(28, 150, 600, 380);
        private static readonly Rectangle PlayCard = new Rectangle(652, 150, 320, 232);
        private static readonly Rectangle InfoCard = new Rectangle(652, 398, 320, 132);
        /// <summary>
        /// The bottom row at y 566 steps along x: 28 + 140 + 12 gives 180, and 180 + 140 + 12 gives
        /// 332.
        /// </summary>
        private static readonly Rectangle CheckRect = new Rectangle(28, 566, 140, 32);
        private static readonly Rectangle FolderRect = new Rectangle(180, 566, 140, 32);
        private static readonly Rectangle SignOutRect = new Rectangle(332, 566, 120, 32);
        /// <summary>
        /// MinRect ends at x 950, 4 px left of CloseRect, and both sit 10 px below the top.
        /// </summary>
        private static readonly Rectangle CloseRect = new Rectangle(954, 10, 34, 30);
        private static readonly Rectangle MinRect = new Rectangle(916, 10, 34, 30);
        /// <summary>
        /// AccountCard covers exactly the combined span of PlayCard and InfoCard, x 652 to 972 and
        /// y 150 to 530.
        /// </summary>
        private static readonly Rectangle AccountCard = new Rectangle(652, 150, 320, 380);
        /// <summary>
        /// The tabs sit side by side: 672 + 138 = 810, then a 4 px gap to 814, ending at 952, which
        /// is 20 px inside AccountCard on both sides.
        /// </summary>
        private static readonly Rectangle TabLogin = new Rectangle(672, 166, 138, 32);
        private static readonly Rectangle TabRegister = new Rectangle(814, 166, 138, 32);
        private static readonly Rectangle LoginName = new Rectangle(672, 232, 280, 38);
        private static readonly Rectangle LoginPassword = new Rectangle(672, 298, 280, 38);
        private static readonly Rectangle RememberRect = new Rectangle(672, 350, 160, 20);
        private static readonly Rectangle LoginError = new Rectangle(672, 378, 280, 44);
        private static readonly Rectangle LoginButton = new Rectangle(672, 432, 280, 48);
        /// <summary>
        /// Register rectangles occupy the same column and region as the login ones; RegButton ends
        /// at y 522, 8 px above AccountCard's bottom at 530.
        /// </summary>
        private static readonly Rectangle RegName = new Rectangle(672, 226, 280, 36);
        private static readonly Rectangle RegPassword = new Rectangle(672, 288, 280, 36);
        private static readonly Rectangle RegRepeat = new Rectangle(672, 350, 280, 36);
        private static readonly Rectangle RegError = new Rectangle(672, 460, 280, 20);
        private static readonly Rectangle RegButton = new Rectangle(672, 482, 280, 40);
        /// <summary>
        /// Three rectangles, as many as Companies has entries, spaced 96 px apart (88 width plus an
        /// 8 px gap), running from x 672 to 952.
        /// </summary>
        private static readonly Rectangle[] CompanyRects = {
            new Rectangle(672, 410, 88, 44),
            new Rectangle(768, 410, 88, 44),
            new Rectangle(864, 410, 88, 44),
        };
        private static readonly (string Code, string Name, Color Color)[] Companies = {
            ("MMO", "Mars", Art.Hex(0xE0533F)),
            ("EIC", "Earth", Art.Hex(0x39B3FF)),
            ("VRU", "Venus", Art.Hex(0x4CD964)),
        };
        private static readonly Color FieldColor = Color.FromArgb(255, 13, 19, 31);
        private static readonly Color Blurple = Art.Hex(0x5865F2);
        private static readonly Rectangle DiscordRect = new Rectangle(672, 254, 280, 52);
        private static readonly Rectangle JoinRect = new Rectangle(672, 316, 280, 22);
        private static readonly TimeSpan VersionInterval = TimeSpan.FromSeconds(60);
        private static readonly (string Code, string Label)[] RankCategories = {
            ("points", Lang.T("RANK POINTS")), ("experience", "EXPERIENCE"), ("honor", "HONOR"),
            ("aliens", "ALIENS"), ("pilots", "PILOTS")
        };
        /// <summary>
        /// "ALL" comes first, followed by the same three codes as Companies, in the same order.
        /// </summary>
        private static readonly string[] RankCompanies = { "ALL", "MMO", "EIC", "VRU" };
        /// <summary>
        /// RankTable spans x 28 to 972, from NewsArea's left edge to the right column's right edge.
        /// </summary>
        private static readonly Rectangle RankTable = new Rectangle(28, 150, 944, 386);
        private static readonly Rectangle SecCard = new Rectangle(28, 108, 470, 428);
        private static readonly Rectangle SecCurrent = new Rectangle(48, 230, 430, 38);
        private static readonly Rectangle SecNew = new Rectangle(48, 296, 430, 38);
        private static readonly Rectangle SecRepeat = new Rectangle(48, 362, 430, 38);
        private static readonly Rectangle SecButton = new Rectangle(48, 466, 430, 48);
        private static readonly Rectangle DiscordCard = new Rectangle(514, 108, 458, 206);
        private static readonly Rectangle PcCard = new Rectangle(514, 326, 458, 210);
        /// <summary>
        /// Static fields initialize in textual order within this file, so these derived rectangles
        /// must stay below DiscordCard and PcCard; placed above them, they would read an empty
        /// Rectangle. Here DiscordCard.Bottom is 314, giving (534, 254, 418, 40).
        /// </summary>
        private static readonly Rectangle SecDiscordButton = new Rectangle(
            DiscordCard.X + 20, DiscordCard.Bottom - 60, DiscordCard.Width - 40, 40);
        /// <summary>
        /// With PcCard.Bottom at 536, the forget button spans y 428 to 468 and the sign-out button
        /// y 478 to 518, leaving a 10 px gap between them and an 18 px margin below.
        /// </summary>
        private static readonly Rectangle SecForgetButton = new Rectangle(
            PcCard.X + 20, PcCard.Bottom - 108, PcCard.Width - 40, 40);
        private static readonly Rectangle SecSignOutButton = new Rectangle(
            PcCard.X + 20, PcCard.Bottom - 58, PcCard.Width - 40, 40);
        private static readonly Rectangle PilotCard = new Rectangle(28, 108, 280, 428);
        private static readonly Rectangle PilotSignOut = new Rectangle(48, 490, 240, 32);
        private static readonly Rectangle AvatarTile = new Rectangle(108, 126, 120, 120);
        /// <summary>
        /// AvatarTile.Right is 228, so the 20 px button lands at (204, 130), 4 px inside the tile's
        /// top-right corner.
        /// </summary>
        private static readonly Rectangle AvatarRemove = new Rectangle(
            AvatarTile.Right - 24, AvatarTile.Y + 4, 20, 20);
        /// <summary>
        /// The rename controls start at y 256, just under the avatar tile, which ends at 246.
        /// </summary>
        private static readonly Rectangle RenameField = new Rectangle(48, 256, 240, 34);
        private static readonly Rectangle RenameSave = new Rectangle(48, 296, 116, 28);
        private static readonly Rectangle RenameCancel = new Rectangle(172, 296, 116, 28);
        private static readonly (string Id, string Title)[] Pages = {
            ("home", "HOME"), ("pilot", Lang.T("PILOT")), ("rankings", "RANKINGS"),
            ("events", "EVENTS"), ("security", "SECURITY")
        };
        private static readonly string[] CompanyNames = {
            "Mars Mining Operations", "Earth Industries Corporation", "Venus Resources Unlimited"
        };
        private static readonly Rectangle PlayButton = new Rectangle(762, 558, 210, 50);
        private static readonly Rectangle MoreRect = new Rectangle(700, 558, 50, 50);
        private static readonly (string Id, string Title)[] MenuItems = {
            ("menu-check", "CHECK FILES"), ("menu-folder", "OPEN GAME FOLDER"), ("menu-signout", "SIGN OUT")
        };
        /// <summary>
        /// Height grows 40 px per entry plus 12; with three items the menu is 132 tall and runs
        /// from y 408 to the fixed bottom at 540, which leaves 18 px above MoreRect's top at 558.
        /// Its x is 750 - 210 = 540, so it is right-aligned with MoreRect. It must stay below
        /// MenuItems and MoreRect because of initialization order.
        /// </summary>
        private static readonly Rectangle MenuRect = new Rectangle(
            MoreRect.Right - 210, 540 - MenuItems.Length * 40 - 12, 210, MenuItems.Length * 40 + 12);
    }
}
