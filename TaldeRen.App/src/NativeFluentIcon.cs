/*
 * Renders a vector image into a 32-pixel tray icon: the drawing is drawn into a bitmap, encoded as
 * PNG and wrapped in a one-image ICO stream, which System.Drawing.Icon reads. An image without
 * size gives null.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TaldeRen.App;

internal static class NativeFluentIcon
{
    public static Icon? RenderApplicationIcon(DrawingImage image)
    {
        const int size = 32;
        if (image.Width <= 0 || image.Height <= 0) return null;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen()) context.DrawImage(image, new Rect(0, 0, size, size));
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var png = new MemoryStream();
        encoder.Save(png);
        using var icon = new MemoryStream();
        using (var writer = new BinaryWriter(icon, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // ICONDIR (reserved, type 1 = icon, one image), then its ICONDIRENTRY: width, height,
            // no palette, reserved, one plane, 32 bits, data size and the 22-byte data offset.
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
            writer.Write((byte)size); writer.Write((byte)size); writer.Write((byte)0); writer.Write((byte)0);
            writer.Write((short)1); writer.Write((short)32); writer.Write((int)png.Length); writer.Write(22);
            writer.Write(png.ToArray());
        }
        icon.Position = 0;
        return new Icon(icon);
    }
}
