using Avalonia;
using WorkspaceAdminTools.Services.Demo;

namespace WorkspaceAdminTools;

/// <summary>
/// Start of the standalone Demo edition: isolation first, then the Demo self-tests, then the same
/// App, which hands its desktop lifetime to DemoExperienceCoordinator while the gate is active.
/// </summary>
public static class DemoProgram
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The role comes from WAT_DEMO_ROLE (the variable the gate itself writes); blank means Owner.
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));
        DemoExperienceSelfTest.Run();
        DemoReplicaSelfTest.Run();
        Program.BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }
}
