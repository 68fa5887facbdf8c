using WorkspaceAdminTools.Services.Demo;
using Xunit;

namespace WorkspaceAdminTools.Demo.Tests;

// The gate rewrites this process's environment for good, so the Demo start runs in its own test
// project. The steps are DemoProgram.Main's, in its order, up to the UI loop.
public sealed class DemoStartTests
{
    [Fact]
    public void The_demo_start_isolates_the_process_and_passes_both_self_tests()
    {
        DemoIsolationGate.Activate(Environment.GetEnvironmentVariable("WAT_DEMO_ROLE"));

        DemoExperienceSelfTest.Run();
        DemoReplicaSelfTest.Run();

        Assert.True(DemoIsolationGate.IsActive);
    }
}
