using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(SysaTix.Desktop.Tests.TestApp))]
// One session for all tests: MainWindow's Loaded work (engine probe, notice) outlives its test,
// and under per-test sessions it left the next test's FontManager without fonts:SystemFonts.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace SysaTix.Desktop.Tests;

// The desktop's own App (its styles and resources) on Avalonia's headless platform.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
