using System.Runtime.CompilerServices;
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

    // The program keeps its settings and data in the user's config and data folders (XDG_CONFIG_HOME,
    // XDG_DATA_HOME, else under HOME): however the tests are started, they get empty ones of their own.
#pragma warning disable CA2255 // the test assembly's own start, before any test
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void UseThrowAwayDataFolders()
    {
        var root = Directory.CreateTempSubdirectory("wat-tests-").FullName;
        foreach (var variable in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(root, variable)).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        };
    }
}
