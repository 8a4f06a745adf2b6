/*
 * Renders a WPF element to a PNG file. It lays the element out at the given size, draws it into a
 * bitmap scaled by the factor, encodes a single frame and writes the file after creating its
 * folder.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Aurora.App.Services;

public static class VisualRenderer
{
    public static void Save(FrameworkElement element, string path, int width, int height, double scale = 1)
    {
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        // DPI is raised with the pixel size so the element fills the bitmap: 400×300 at scale 2
        // gives 800×600 pixels at 192 DPI.
        var dpi = 96 * scale;
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale), dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
