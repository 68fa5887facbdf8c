using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(WorkspaceAdminTools.Tests.TestApp))]
// The program keeps process-wide state (demo runtime, app-data folder, sign-in): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WorkspaceAdminTools.Tests;

// Headless start for the view tests: a plain Application on the headless platform (tests that need the program's App create it).
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
