/*
 * Loads and publishes a single current Terms and Conditions document through
 * WorkspaceAuditApiClient. RefreshAsync copies the server's version, title, body and effective
 * date into editable properties, and SaveAsync validates and trims them, publishes them, then
 * replaces them with the copy the server returns. IsBusy makes either command return at once while
 * the other is still running.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Identity;

namespace WorkspaceAdminTools.ViewModels.Licensing;

public sealed partial class LicensingTermsViewModel : ViewModelBase
{
    private readonly GoogleIdentityService _identity;

    [ObservableProperty]
    private string _version = "";

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _body = "";

    /// <summary>
    /// Starts at the local current time; RefreshAsync falls back to the same value when the server
    /// sends no date.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset _effectiveUtc = DateTimeOffset.Now;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = "Load the current Terms and Conditions.";

    public LicensingTermsViewModel(GoogleIdentityService identity)
    {
        _identity = identity;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Re-entrancy guard: a refresh requested while a load or publish is running is silently
        // dropped.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = "Loading current Terms and Conditions…";
            var terms = await new WorkspaceAuditApiClient(_identity).GetCurrentTermsAsync();
            Version = terms.Version;
            Title = terms.Title;
            Body = terms.Body;
            // default(DateTimeOffset) means the server sent no date, so the picker shows the
            // current time instead of year 0001.
            EffectiveUtc = terms.EffectiveUtc == default ? DateTimeOffset.Now : terms.EffectiveUtc;
            StatusText = $"Loaded version {Version}.";
        }
        catch (Exception exception)
        {
            StatusText = "Unable to load Terms and Conditions: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Checked in order: with several fields empty, only the first one missing is reported.
        if (string.IsNullOrWhiteSpace(Version))
        {
            StatusText = "Enter a version before saving.";
            return;
        }

        if (string.IsNullOrWhiteSpace(Title))
        {
            StatusText = "Enter a title before saving.";
            return;
        }

        if (string.IsNullOrWhiteSpace(Body))
        {
            StatusText = "Enter Terms and Conditions before saving.";
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = "Publishing Terms and Conditions…";
            // Text fields are sent trimmed, while EffectiveUtc is sent exactly as edited.
            var terms = await new WorkspaceAuditApiClient(_identity).UpdateCurrentTermsAsync(new CloudTermsDocument
            {
                Version = Version.Trim(),
                Title = Title.Trim(),
                Body = Body.Trim(),
                EffectiveUtc = EffectiveUtc
            });
            // The editor takes the server's returned copy, so any values the server changed are
            // shown. Unlike RefreshAsync, EffectiveUtc is used without a default-date fallback.
            Version = terms.Version;
            Title = terms.Title;
            Body = terms.Body;
            EffectiveUtc = terms.EffectiveUtc;
            StatusText = $"Published version {Version}. Owners will need to acknowledge this version.";
        }
        catch (Exception exception)
        {
            StatusText = "Unable to publish Terms and Conditions: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
