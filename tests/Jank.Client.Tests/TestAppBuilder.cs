using Avalonia;
using Avalonia.Headless;
using Jank.Client;

[assembly: AvaloniaTestApplication(typeof(Jank.Client.Tests.TestAppBuilder))]

namespace Jank.Client.Tests;

public static class TestAppBuilder
{
    // Skia drawing, so that fetched pictures decode into real bitmaps.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
