using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(WorkspaceAdminTools.Tests.TestApp))]

namespace WorkspaceAdminTools.Tests;

// Headless start for the view tests: the program's own App with the headless platform.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
