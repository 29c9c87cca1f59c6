/*
 * Captures a window as a screenshot attachment. It must run on the UI thread, sizes an offscreen
 * bitmap to the window's bounds in device pixels, renders the window into it at a matching DPI,
 * and returns the PNG bytes.
 */
using Avalonia;
using Avalonia.Media.Imaging;

namespace Core.Services.Feedback;

/// <summary>
/// Renders one top-level window at its render scaling into a PNG attachment.
/// </summary>
public static class WindowScreenshotCapture
{
    public static FeedbackAttachment Capture(Avalonia.Controls.Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        var scale = window.RenderScaling;
        // Example: a width of 800.5 at scale 1.25 gives ceil(1000.625) = 1001 pixels, and Max
        // keeps a zero-size bound at 1 pixel.
        var size = new PixelSize(
            Math.Max(1, (int)Math.Ceiling(window.Bounds.Width * scale)),
            Math.Max(1, (int)Math.Ceiling(window.Bounds.Height * scale)));
        // 96 DPI corresponds to scale 1, so 1.5 scaling gives 144 DPI, matching the pixel size
        // above.
        var dpi = 96d * scale;
        using var bitmap = new RenderTargetBitmap(size, new Avalonia.Vector(dpi, dpi));
        bitmap.Render(window);
        using var buffer = new MemoryStream();
        bitmap.Save(buffer, Avalonia.Media.Imaging.PngBitmapEncoderOptions.Default);
        return new FeedbackAttachment("screenshot.png", "image/png", buffer.ToArray());
    }
}
