/*
 * Draws a Wi-Fi mark with GDI+ and packages it two ways. One is an ICO file with one PNG image for
 * each entry in Sizes, loaded as a System.Drawing.Icon for the tray. The other is a 32-pixel PNG
 * in a frozen WPF BitmapImage for windows. BuildIco checks its own output before returning it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace WiFiStudio.App;

internal static class TrayArtwork
{
    public static readonly int[] Sizes = [16, 20, 24, 32, 48];

    /// <summary>A small Windows icon with the exact Wi-Fi sizes Explorer and high-DPI notification areas pick from.</summary>
    public static Icon Create()
    {
        var bytes = BuildIco();
        using var source = new MemoryStream(bytes);
        using var icon = new Icon(source);
        // The caller owns the clone; the local icon and its stream are disposed when this method
        // returns.
        return (Icon)icon.Clone();
    }

    /// <summary>The same mark for the first window, without forcing Windows Forms into a WPF app.</summary>
    public static System.Windows.Media.ImageSource WindowImage()
    {
        using var bitmap = Draw(32);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        stream.Position = 0;
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.StreamSource = stream;
        // OnLoad decodes the stream during EndInit, so the stream can be disposed on return.
        // Freeze lets the image be used from any thread.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    public static byte[] BuildIco()
    {
        var images = Sizes.Select(size =>
        {
            using var bitmap = Draw(size);
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return (size, bytes: png.ToArray());
        }).ToArray();

        var count = images.Length;
        // Image data starts after the 6-byte header and one 16-byte entry per image, so with five
        // sizes it starts at 6 + 16 × 5 = 86.
        var offset = 6 + 16 * count;
        using var output = new MemoryStream();
        using (var writer = new BinaryWriter(output))
        {
            // The header holds reserved 0, type 1 for an icon, then the image count, all written
            // little-endian.
            writer.Write((ushort)0);
            writer.Write((ushort)1);
            writer.Write((ushort)count);
            foreach (var (size, bytes) in images)
            {
                // Width and height are single bytes, which every size here fits. Colour count and
                // reserved are 0, followed by 1 plane, 32 bits per pixel, the PNG length and its
                // offset.
                writer.Write((byte)size);
                writer.Write((byte)size);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((ushort)1);
                writer.Write((ushort)32);
                writer.Write(bytes.Length);
                writer.Write(offset);
                offset += bytes.Length;
            }
            foreach (var image in images) writer.Write(image.bytes);
            var data = output.ToArray();
            Verify(data);
            return data;
        }
    }

    private static void Verify(byte[] ico)
    {
        if (ico.Length < 6) throw new InvalidOperationException("The tray icon is empty.");
        // Reads the little-endian image count and the width byte of each entry, then requires
        // every size in Sizes to be present.
        var count = ico[4] | (ico[5] << 8);
        if (count != Sizes.Length) throw new InvalidOperationException("The tray icon is missing sizes.");
        var sizes = new List<int>();
        for (var i = 0; i < count; i++) sizes.Add(ico[6 + i * 16]);
        foreach (var expected in Sizes)
        {
            if (!sizes.Contains(expected)) throw new InvalidOperationException($"The tray icon is missing the {expected} pixel image.");
        }
    }

    private static Bitmap Draw(int size)
    {
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.Clear(Color.Transparent);

        var inset = Math.Max(0.5f, size * 0.04f);
        var rect = new RectangleF(inset, inset, size - inset * 2f, size - inset * 2f);
        using (var background = new SolidBrush(Color.FromArgb(255, 14, 77, 160)))
            graphics.FillEllipse(background, rect);
        using (var ring = new Pen(Color.White, Math.Max(1f, size / 16f)))
            graphics.DrawEllipse(ring, rect);

        using var wave = new Pen(Color.White, Math.Max(1.25f, size / 10f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        var centerX = size / 2f;
        var centerY = size * 0.64f;
        // Sizes below 24, which are 16 and 20, get two arcs; 24 and above get three.
        var arcCount = size < 24 ? 2 : 3;
        for (var i = 0; i < arcCount; i++)
        {
            // Radii grow by 0.13 of the size, giving 4.8, 8.96 and 13.12 at 32 pixels. Each arc
            // sweeps 130° from 205°, so it is centred on straight up.
            var radius = size * (0.15f + i * 0.13f);
            graphics.DrawArc(wave, centerX - radius, centerY - radius, radius * 2, radius * 2, 205, 130);
        }
        var dot = Math.Max(2f, size * 0.12f);
        // The dot sits just below the centre of the arcs and is at least 2 pixels wide.
        graphics.FillEllipse(Brushes.White, centerX - dot / 2f, centerY + size * 0.02f, dot, dot);
        return bitmap;
    }
}
