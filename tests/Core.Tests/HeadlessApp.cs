using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Core.Tests.HeadlessApp))]

namespace Core.Tests;

/// <summary>
/// The application the window tests run in: the program's own App on the headless platform, drawn
/// with Skia so a frame can be looked at.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
