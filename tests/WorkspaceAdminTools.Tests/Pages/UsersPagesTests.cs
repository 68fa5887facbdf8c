using Avalonia.Headless.XUnit;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Demo;
using WorkspaceAdminTools.Services.Identity;
using WorkspaceAdminTools.ViewModels.Pages;
using Xunit;

namespace WorkspaceAdminTools.Tests.Pages;

// Users and Sensitive Users pages in the in-app demo mode (the Google directory and the maker's cloud are not here).
[Collection("DemoModeRuntime")]
public sealed class UsersPagesTests : IDisposable
{
    public UsersPagesTests() => DemoModeRuntime.Start("Owner", "demo.example");

    public void Dispose() => DemoModeRuntime.Reset();

    [AvaloniaFact]
    public async Task The_users_page_loads_the_demo_directory()
    {
        var page = new UsersViewModel();

        await page.RefreshUsers();

        Assert.Contains(page.FilteredUsers, u => u.Email == DemoModeRuntime.Current.Users[0].Email);
        Assert.StartsWith("Loaded", page.StatusText);
    }

    [AvaloniaFact]
    public async Task Moving_checked_users_assigns_their_management_group()
    {
        var page = new UsersViewModel();
        await page.RefreshUsers();
        var assigned = new List<string>();
        page.AssignManagementGroupUsersAction = (_, emails) => { assigned.AddRange(emails); return Task.CompletedTask; };
        var target = page.OrganizationalUnitOptions.First();
        var user = page.FilteredUsers.First(u => u.ManagementGroupName != target.DisplayName);
        page.SelectedTargetOrganizationalUnit = target;
        user.IsChecked = true;

        await page.MoveCheckedUsersToOuCommand.ExecuteAsync(null);

        Assert.Equal([user.Email], assigned);
        Assert.Equal(target.DisplayName, user.ManagementGroupName);
    }

    private static SensitiveUsersViewModel SensitivePage() => new(new GoogleIdentityService(), () => null);

    [AvaloniaFact]
    public async Task The_sensitive_users_page_lists_the_demo_protected_users()
    {
        var page = SensitivePage();

        await page.RefreshAsync();

        Assert.NotEmpty(page.Users);
        Assert.Equal(DemoModeRuntime.Current.SensitiveUsers.Count, page.Users.Count);
    }

    [AvaloniaFact]
    public async Task Adding_a_demo_directory_user_protects_it()
    {
        var demo = DemoModeRuntime.Current;
        var user = demo.Users.First(u => !demo.SensitiveUsers.Any(s => s.Email.Equals(u.Email, StringComparison.OrdinalIgnoreCase)));

        await SensitivePage().AddUserAsync(user.Email, "");

        Assert.Contains(demo.SensitiveUsers, s => s.Email == user.Email);
    }

    [AvaloniaFact]
    public async Task Only_an_owner_can_remove_protection()
    {
        DemoModeRuntime.Start("Auditor", "demo.example");
        var page = SensitivePage();
        await page.RefreshAsync();
        var before = DemoModeRuntime.Current.SensitiveUsers.Count;
        page.SelectedUser = page.Users.First();

        await page.RemoveCommand.ExecuteAsync(null);

        Assert.Equal(before, DemoModeRuntime.Current.SensitiveUsers.Count);
    }
}
