/*
 * Returns an already faulted task with InvalidOperationException; nothing is ever launched.
 */
namespace WorkspaceAdminTools.Services.Demo;

public static class IndependentDemoLauncher
{
    public static Task LaunchAsync()
        => Task.FromException(new InvalidOperationException("Demo Mode is already active. The standalone Demo cannot launch another executable."));
}
