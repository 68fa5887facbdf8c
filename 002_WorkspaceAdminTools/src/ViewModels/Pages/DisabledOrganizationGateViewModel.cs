/*
 * Holds the details of a disabled organization for display and offers a command that runs an
 * enable callback supplied from outside, reporting progress or failure through StatusText.
 * Configure fills the fields, and the command does nothing until EnableOrganizationAction is set.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class DisabledOrganizationGateViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _organizationName = "";

    [ObservableProperty]
    private string _organizationDomain = "";

    [ObservableProperty]
    private string _disabledBy = "";

    [ObservableProperty]
    private DateTime? _disabledUtc;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// When null, the enable command returns without changing any state.
    /// </summary>
    public Func<Task>? EnableOrganizationAction { get; set; }

    public string DisabledDisplay
    {
        get
        {
            if (DisabledUtc is null)
            {
                return "Recently";
            }

            // Turns the stored UTC value to local time and formats it as a culture-dependent short
            // date and time.
            var local = DisabledUtc.Value.ToLocalTime();
            return local.ToString("g");
        }
    }

    public void Configure(
        string organizationName,
        string organizationDomain,
        string disabledBy,
        DateTime? disabledUtc)
    {
        OrganizationName = organizationName;
        OrganizationDomain = organizationDomain;
        DisabledBy = string.IsNullOrWhiteSpace(disabledBy) ? "an Owner" : disabledBy;
        DisabledUtc = disabledUtc;
        StatusText = "";
        // DisabledDisplay is computed, so bindings only refresh it through this manual
        // notification.
        OnPropertyChanged(nameof(DisabledDisplay));
    }

    [RelayCommand]
    private async Task EnableOrganization()
    {
        // IsBusy stops repeated invocations from overlapping while an enable is still pending.
        if (IsBusy || EnableOrganizationAction is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = "Enabling organization...";

            await EnableOrganizationAction();
            StatusText = "Organization enabled.";
        }
        catch (Exception ex)
        {
            // Failures are not rethrown; only the exception message reaches the user.
            StatusText = "Could not enable organization: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the command can be retried.
            IsBusy = false;
        }
    }
}
