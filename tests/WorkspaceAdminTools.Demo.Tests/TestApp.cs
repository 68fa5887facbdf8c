using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(WorkspaceAdminTools.Demo.Tests.TestApp))]
// The gate and the demo runtime are process-wide: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WorkspaceAdminTools.Demo.Tests;

// Headless start for the Demo's window tests: a plain Application on the headless platform.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
