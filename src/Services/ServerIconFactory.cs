/*
 * Draws a grass-block style icon into an off-screen visual and renders it to a square bitmap. The
 * bitmap is saved as PNG at the given path, replacing any existing file.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MCStudio.Services;

/// <summary>生成服务器列表图标。草方块配色，默认 64×64。</summary>
public static class ServerIconFactory
{
    public static void Write(string path, int size = 64)
    {
        // The picture is an 8 by 8 grid. At size 64 each cell is 8 pixels and the grass band is
        // the top 24. A size not divisible by 8, such as 70, leaves a strip on the right and
        // bottom that shows only the two base colours.
        int cell = Math.Max(1, size / 8);
        int grassRows = cell * 3;

        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            var grass = new SolidColorBrush(Color.FromRgb(108, 192, 90));
            var grassD = new SolidColorBrush(Color.FromRgb(87, 168, 71));
            var dirt = new SolidColorBrush(Color.FromRgb(139, 95, 63));
            var dirtD = new SolidColorBrush(Color.FromRgb(119, 79, 52));

            // The rounded clip has a corner radius of one fifth of the size and stays pushed until
            // the Pop, so every later rectangle is trimmed to it.
            var clip = new RectangleGeometry(new Rect(0, 0, size, size), size * 0.2, size * 0.2);
            dc.PushClip(clip);
            dc.DrawRectangle(dirt, null, new Rect(0, 0, size, size));
            dc.DrawRectangle(grass, null, new Rect(0, 0, size, grassRows));

            // The fixed seed darkens the same cells, roughly one in three, on every call. The
            // grass loop draws its numbers before the dirt loop, so reordering the loops changes
            // the pattern.
            var rnd = new Random(7);
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 8; col++)
                    if (rnd.Next(3) == 0)
                        dc.DrawRectangle(grassD, null, new Rect(col * cell, row * cell, cell, cell));
            for (int row = 3; row < 8; row++)
                for (int col = 0; col < 8; col++)
                    if (rnd.Next(3) == 0)
                        dc.DrawRectangle(dirtD, null, new Rect(col * cell, row * cell, cell, cell));

            var highlight = new LinearGradientBrush(Color.FromArgb(40, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 55);
            dc.DrawRectangle(highlight, null, new Rect(0, 0, size, size));
            var shade = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(38, 0, 0, 0), 90);
            dc.DrawRectangle(shade, null, new Rect(0, 0, size, size));
            dc.Pop();
        }

        // At 96 DPI one device-independent unit is one pixel, so the drawing fills the bitmap
        // exactly.
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);

        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        enc.Save(fs);
    }
}
