/*
 * Backs the License Admin screen: it loads, grants and revokes License Admin accounts and changes
 * the demo licensing PIN through a WorkspaceAuditApiClient built fresh from the injected identity
 * service on each call. Grant and revoke first ask for confirmation in a high-impact dialog, then
 * call the API and reload the list through RefreshAsync. Each command sets IsBusy while it runs
 * and reports its outcome in a status string instead of throwing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Licensing;

public sealed partial class LicenseAdminsViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;

    public LicenseAdminsViewModel(GoogleIdentityService identity)
    {
        _identity = identity;
    }

    /// <summary>
    /// Refreshes clear and refill this same instance, so a view bound to it keeps its binding.
    /// </summary>
    public ObservableCollection<CloudLicenseAdmin> LicenseAdmins { get; } = new();
    [ObservableProperty] private CloudLicenseAdmin? _selectedLicenseAdmin;
    [ObservableProperty] private string _newLicenseAdminEmail = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "License Management is ready.";
    [ObservableProperty] private string _newDemoLicensingPin = "";
    [ObservableProperty] private string _confirmDemoLicensingPin = "";
    [ObservableProperty] private string _demoLicensingPinStatus =
        "Set the six-character PIN used to unlock licensing roles in DemoApp.";

    [RelayCommand]
    public async Task RefreshAsync()
    {
        try
        {
            IsBusy = true;
            var admins = await new WorkspaceAuditApiClient(_identity)
                .GetLicenseAdminsAsync();
            // Clearing happens only after the fetch returns, so a failed load leaves the previous
            // list on screen.
            LicenseAdmins.Clear();
            foreach (var admin in admins)
                LicenseAdmins.Add(admin);
            // N0 adds group separators, so 1234 admins shows as "1,234 License Admin(s).".
            StatusText = $"{LicenseAdmins.Count:N0} License Admin(s).";
        }
        catch (Exception exception)
        {
            StatusText = "Unable to load License Admins: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddLicenseAdminAsync()
    {
        var email = NewLicenseAdminEmail.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            StatusText = "Enter a valid email address.";
            return;
        }
        if (!await DialogService.ConfirmHighImpactAsync(
                "Grant License Admin access?",
                "Workspace Admin Tools Platform",
                email,
                "Grants global License Management access. This role is independent of organization membership.",
                "Grant access",
                "License Admins can manage platform licensing and other License Admin assignments."))
            return;
        try
        {
            IsBusy = true;
            await new WorkspaceAuditApiClient(_identity).AddLicenseAdminAsync(email);
            NewLicenseAdminEmail = "";
            // RefreshAsync catches its own errors, so the catch below only reports failures of the
            // grant call; the nested refresh also clears IsBusy in its finally before this
            // method's finally runs.
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            StatusText = "Unable to grant License Admin access: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveLicenseAdminAsync()
    {
        // With nothing selected the command returns without changing the status text.
        if (SelectedLicenseAdmin is null)
            return;
        // The address is captured before the dialog, so the revoke targets the row that was
        // selected when the command started.
        var email = SelectedLicenseAdmin.Email;
        if (!await DialogService.ConfirmHighImpactAsync(
                "Revoke License Admin access?",
                "Workspace Admin Tools Platform",
                email,
                "Removes this user's global License Management access. Organization memberships are unaffected.",
                "Revoke access"))
            return;
        try
        {
            IsBusy = true;
            await new WorkspaceAuditApiClient(_identity).RemoveLicenseAdminAsync(email);
            await RefreshAsync();
        }
        catch (Exception exception)
        {
            StatusText = "Unable to revoke License Admin access: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ChangeDemoLicensingPinAsync()
    {
        var newPin = NewDemoLicensingPin.Trim();
        // Requires exactly six characters after trimming, each passing char.IsLetterOrDigit:
        // "ab12cd" passes, while "ab-12c" and "abc12" fail.
        if (newPin.Length != 6 || !newPin.All(char.IsLetterOrDigit))
        {
            DemoLicensingPinStatus = "The PIN must contain exactly six letters or digits.";
            return;
        }

        // The comparison ignores case, so "AB12CD" confirms "ab12cd"; the value sent to the API is
        // the trimmed text of the first field.
        if (!string.Equals(newPin, ConfirmDemoLicensingPin.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            DemoLicensingPinStatus = "The PIN and confirmation do not match.";
            return;
        }

        if (!await DialogService.ConfirmHighImpactAsync(
                "Change Demo licensing PIN?",
                "Workspace Admin Tools Demo",
                "Licensing role unlock",
                "Changes the PIN required to simulate License Admin roles in every updated DemoApp installation.",
                "Change PIN"))
            return;

        try
        {
            IsBusy = true;
            await new WorkspaceAuditApiClient(_identity).ChangeDemoLicensingPinAsync(newPin);
            // Both PIN fields are cleared only after a successful change, so a failed attempt
            // keeps them for a retry.
            NewDemoLicensingPin = "";
            ConfirmDemoLicensingPin = "";
            DemoLicensingPinStatus = "Demo licensing PIN changed successfully.";
        }
        catch (Exception exception)
        {
            DemoLicensingPinStatus = "Unable to change Demo licensing PIN: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
