using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JaldaLix.Launcher;

/// <summary>
/// Interface pictures and fonts kept in the launcher's resources, and the
/// ways the launcher paints with them.
/// </summary>
public static class Art
{
    /// <summary>
    /// Bitmaps stay cached for the whole process and the same instance is handed out again, so
    /// callers must not dispose them.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Cache = new();
    private static readonly System.Drawing.Text.PrivateFontCollection FontCollection = new();
    private static FontFamily? _heavy, _regular;

    public static Bitmap Image(string name)
    {
        if (Cache.TryGetValue(name, out var bitmap)) return bitmap;
        using var stream = typeof(Art).Assembly.GetManifestResourceStream(name);
        if (stream is null)
        {
            // A missing resource gives a blank 1×1 picture, cached so the lookup is not repeated
            // and drawing still works.
            bitmap = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
            Cache[name] = bitmap;
            return bitmap;
        }
        // A GDI+ bitmap needs its stream open for its whole life. Copying it lets both the stream
        // and png be disposed here.
        using var png = new Bitmap(stream);
        // copied into a plain 32-bit ARGB bitmap, so every picture shares one format
        bitmap = new Bitmap(png.Width, png.Height, PixelFormat.Format32bppArgb);
        using var to = Graphics.FromImage(bitmap);
        // Drawing into an explicit rectangle keeps the picture's pixel size whatever DPI the PNG
        // records.
        to.DrawImage(png, new Rectangle(0, 0, png.Width, png.Height));
        Cache[name] = bitmap;
        return bitmap;
    }

    /// <summary>A font from the launcher's resources, sized in pixels.</summary>
    public static Font Heavy(float px) => new(Family(ref _heavy, "heavy.ttf"), px, FontStyle.Regular, GraphicsUnit.Pixel);
    public static Font Regular(float px) => new(Family(ref _regular, "regular.ttf"), px, FontStyle.Regular, GraphicsUnit.Pixel);

    private static FontFamily Family(ref FontFamily? family, string resource)
    {
        if (family is not null) return family;
        using var stream = typeof(Art).Assembly.GetManifestResourceStream(resource);
        // The fallback is cached in the field too, so a missing font is not looked up again.
        if (stream is null) return family = FontFamily.GenericSansSerif;
        var data = new byte[stream.Length];
        stream.Read(data, 0, data.Length);
        // AddMemoryFont needs this memory to stay valid while the font is in use, so it is not
        // freed here.
        var pointer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(data.Length);
        System.Runtime.InteropServices.Marshal.Copy(data, 0, pointer, data.Length);
        // The new family is found by the count growing. If it does not grow, the font falls back
        // to sans serif.
        var before = FontCollection.Families.Length;
        FontCollection.AddMemoryFont(pointer, data.Length);
        return family = FontCollection.Families.Length > before
            ? FontCollection.Families[FontCollection.Families.Length - 1]
            : FontFamily.GenericSansSerif;
    }

    /// <summary>
    /// The window border, put together from its corner and edge pieces,
    /// each drawn at its natural size.
    /// </summary>
    public static Bitmap Frame
    {
        get
        {
            if (_frame is not null) return _frame;
            // The piece offsets match the cut used in Window. Columns start at 0, 40 and 145 (224
            // − 79), and rows at 0, 36 and 106 (128 − 22).
            _frame = new Bitmap(224, 128, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(_frame);
            // (picture number, x, y)
            foreach (var (file, x, y) in new[]
            {
                (146, 0, 0), (145, 40, 0), (194, 145, 0),
                (147, 0, 36), (142, 145, 36),
                (149, 0, 106), (148, 40, 106), (177, 145, 106),
            })
            {
                var piece = Image($"w1_{file}.png");
                g.DrawImage(piece, new Rectangle(x, y, piece.Width, piece.Height));
            }
            return _frame;
        }
    }
    private static Bitmap? _frame;

    /// <summary>
    /// Fill the window body with the pattern and then draw its border over
    /// it, so the tile never shows through the edges.
    /// </summary>
    public static void Window(Graphics g, Rectangle r, float patternAlpha = 1f)
    {
        // the pattern only behind the body, never under the border
        using var fade = new ImageAttributes();
        fade.SetColorMatrix(new ColorMatrix { Matrix33 = patternAlpha });
        var pattern = Image("w1_139.png");
        using var faded = new Bitmap(pattern.Width, pattern.Height, PixelFormat.Format32bppArgb);
        using (var to = Graphics.FromImage(faded))
            to.DrawImage(pattern, new Rectangle(Point.Empty, pattern.Size), 0, 0, pattern.Width, pattern.Height, GraphicsUnit.Pixel, fade);
        using var tile = new TextureBrush(faded, WrapMode.Tile);
        // The body is inset 3 pixels on each side. A 200×100 window gets the tile over 194×94 at
        // (3, 3).
        var body = new Rectangle(r.X + 3, r.Y + 3, r.Width - 6, r.Height - 6);
        // This starts the tile pattern at the body's corner instead of the surface origin.
        tile.TranslateTransform(body.X, body.Y);
        // Saving and restoring puts the caller's clip back afterwards.
        var saved = g.Save();
        g.SetClip(body);
        g.FillRectangle(tile, body);
        g.Restore(saved);
        // The border is drawn last, over the tiled body.
        NineSlice(g, Frame, r, left: 40, top: 36, right: 79, bottom: 22);
    }

    /// <summary>
    /// Stretch the middle of a three-band picture while keeping its corners
    /// their natural size.
    /// </summary>
    public static void NineSlice(Graphics g, Bitmap src, Rectangle r, int left, int top, int right, int bottom)
    {
        var srcW = src.Width;
        var srcH = src.Height;
        // The cut positions split each axis into three bands: fixed start, stretched middle, fixed
        // end.
        int[] sx = { 0, left, srcW - right, srcW };
        int[] sy = { 0, top, srcH - bottom, srcH };
        int[] dx = { r.Left, r.Left + left, r.Right - right, r.Right };
        int[] dy = { r.Top, r.Top + top, r.Bottom - bottom, r.Bottom };
        var mode = g.InterpolationMode;
        var offset = g.PixelOffsetMode;
        // Nearest neighbour keeps the art's hard pixel edges when the middle bands stretch. Half
        // pixel offset keeps the slices from leaving seams.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        for (var xi = 0; xi < 3; xi++)
            for (var yi = 0; yi < 3; yi++)
            {
                var target = Rectangle.FromLTRB(dx[xi], dy[yi], dx[xi + 1], dy[yi + 1]);
                var source = Rectangle.FromLTRB(sx[xi], sy[yi], sx[xi + 1], sy[yi + 1]);
                // When r is narrower than left + right, the middle band goes negative and is
                // skipped. For example, width 100 with 40 + 79 leaves −19.
                if (target.Width <= 0 || target.Height <= 0 || source.Width <= 0 || source.Height <= 0) continue;
                g.DrawImage(src, target, source, GraphicsUnit.Pixel);
            }
        g.InterpolationMode = mode;
        g.PixelOffsetMode = offset;
    }

    /// <summary>A button from the button sheet; frame picks its picture, two to a row.</summary>
    public static void Button(Graphics g, Rectangle r, int frame)
    {
        var sheet = Image("button.png");
        var col = frame % 2;
        var row = frame / 2;
        // Each sheet cell is 154×26 with a 1-pixel border around a 152×24 picture. Frame 3 is
        // column 1, row 1, so the source starts at (155, 27).
        var source = new Rectangle(col * 154 + 1, row * 26 + 1, 152, 24);
        var mode = g.InterpolationMode;
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.DrawImage(sheet, r, source, GraphicsUnit.Pixel);
        g.InterpolationMode = mode;
    }

    /// <summary>A colour from the game's own hex values, with optional transparency.</summary>
    public static Color Hex(int rgb, int alpha = 255) =>
        Color.FromArgb(alpha, rgb >> 16 & 0xFF, rgb >> 8 & 0xFF, rgb & 0xFF);

    /// <summary>
    /// Text with a dark halo, so it stays readable whatever art is behind it.
    /// </summary>
    public static void GlowText(Graphics g, string text, Font font, Color color, RectangleF r, StringFormat format)
    {
        using var shade = new SolidBrush(Color.FromArgb(150, 0, 0, 0));
        // The dark copy is drawn at the eight one-pixel offsets around the text, and the coloured
        // face goes on top last.
        for (var dx = -1; dx <= 1; dx++)
            for (var dy = -1; dy <= 1; dy++)
            {
                if (dx == 0 && dy == 0) continue;
                g.DrawString(text, font, shade, new RectangleF(r.X + dx, r.Y + dy, r.Width, r.Height), format);
            }
        using var face = new SolidBrush(color);
        g.DrawString(text, font, face, r, format);
    }
}
