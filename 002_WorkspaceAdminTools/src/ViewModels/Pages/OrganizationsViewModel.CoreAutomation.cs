/*
 * Adds the organizations page's core automation commands. They save an operation's availability
 * mode, record an approve or reject decision on a pending request, and record a recovery outcome
 * for a failed execution. Each command returns quietly when its selection is null and sets IsBusy
 * for the whole call. It then resolves the cloud organization id before calling the licensing
 * client and reports through StatusText. Errors are caught and shown in StatusText rather than
 * thrown. The decision and recovery commands reload the action center on both success and failure,
 * and recovery asks for confirmation before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Admin;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services;
using WorkspaceAdminTools.Services.Cloud;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    /// <summary>
    /// Static, so every page instance shares the same five fixed labels.
    /// </summary>
    public static IReadOnlyList<string> GovernanceStatusOptions { get; } =
    [
        "Active",
        "Pending Deactivation",
        "Review Due",
        "Deactivated",
        "Deleted"
    ];

    /// <summary>
    /// Built once from every value of the enum, in order of the underlying numeric values.
    /// </summary>
    public static IReadOnlyList<CloudCoreAutomationMode> CoreAutomationModeOptions { get; } =
        Enum.GetValues<CloudCoreAutomationMode>();

    private static string NormalizeDomain(string value)
    {
        return value.Trim().TrimStart('@');
    }

    [RelayCommand]
    private async Task SaveCoreAutomationPolicy()
    {
        if (SelectedOrganization is null || SelectedCoreAutomationPolicy is null)
        {
            return;
        }

        // IsBusy is cleared in finally, so it resets even when resolving the organization id or
        // the save itself throws.
        IsBusy = true;
        try
        {
            // The selected policy is saved with the chosen mode and the version it was read at.
            var result = await _organizationLicensingClient.SaveCoreAutomationPolicyAsync(
                await ResolveSelectedCloudOrganizationIdAsync(),
                SelectedCoreAutomationPolicy.Operation,
                SelectedCoreAutomationMode,
                SelectedCoreAutomationPolicy.Version);
            // The policies are reloaded rather than the draft kept, so the page shows what the
            // backend accepted.
            await RefreshCoreAutomationSettingsAsync();
            // The message uses the operation and mode from the returned result, not the values
            // selected on the page.
            StatusText = $"Core automation for {result.Operation} saved: {result.Mode}.";
        }
        catch (Exception ex)
        {
            StatusText = $"Could not save automation availability: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DecideCoreAutomationApproval(string decision)
    {
        if (SelectedCoreAutomationApproval is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The ?? default applies only when the remarks are null. An empty string is sent as
            // it is.
            var reason = CoreAutomationDecisionRemarks ?? "Approved from Workspace Admin Tools.";
            // The approved payload JSON is sent with every decision, including rejections.
            await _organizationLicensingClient.DecideCoreAutomationRequestAsync(
                await ResolveSelectedCloudOrganizationIdAsync(),
                SelectedCoreAutomationApproval.RequestId,
                decision,
                reason,
                CoreAutomationApprovedPayloadJson);
            await RefreshAccountActionCenterAsync();
            // Only "approve" in any casing counts as approval, so "Approve" reports approval while
            // "approved" reports a rejection.
            StatusText = string.Equals(decision, "approve", StringComparison.OrdinalIgnoreCase)
                ? "Preflight approval recorded. Execute the approved change once when ready."
                : "Preflight approval rejected.";
        }
        catch (Exception ex)
        {
            // The action center is reloaded on failure too, so the list is re-read whatever state
            // the request was left in. If this reload throws, StatusText is not set.
            await RefreshAccountActionCenterAsync();
            StatusText = $"Could not record preflight approval: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RecoverCoreAutomationExecution(string outcome)
    {
        if (SelectedFailedCoreAutomationExecution is null)
        {
            return;
        }

        // Confirmation comes before IsBusy is set, so cancelling sends nothing and leaves the busy
        // flag untouched.
        var confirmed = await DialogService.ConfirmAsync(
            CoreAutomationRecoveryConfirmTitle(outcome),
            CoreAutomationRecoveryConfirmMessage(outcome));
        if (!confirmed)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // This default text differs from the one used for approval decisions, and it also
            // applies only when the remarks are null.
            var reason = CoreAutomationDecisionRemarks ?? "Recorded from Workspace Admin Tools.";
            await _organizationLicensingClient.RecoverCoreAutomationRequestAsync(
                await ResolveSelectedCloudOrganizationIdAsync(),
                SelectedFailedCoreAutomationExecution.RequestId,
                outcome,
                reason);
            await RefreshAccountActionCenterAsync();
            StatusText = CoreAutomationRecoverySuccessMessage(outcome);
        }
        catch (Exception ex)
        {
            await RefreshAccountActionCenterAsync();
            StatusText = $"Could not record recovery outcome: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string CoreAutomationRecoveryConfirmTitle(string outcome)
    {
        // Only "verified" in any casing selects the recovered wording. Any other outcome,
        // including null, falls through to the failed wording, and the two helpers below follow
        // the same rule.
        return string.Equals(outcome, "verified", StringComparison.OrdinalIgnoreCase)
            ? "Mark recovered"
            : "Mark recovery failed";
    }

    private static string CoreAutomationRecoveryConfirmMessage(string outcome)
    {
        return string.Equals(outcome, "verified", StringComparison.OrdinalIgnoreCase)
            ? "Mark this completed execution as recovered? The system will not resume the source work automatically."
            : "Mark this interrupted execution as recovery failed? The source work will remain blocked until an operator resolves it.";
    }

    private static string CoreAutomationRecoverySuccessMessage(string outcome)
    {
        return string.Equals(outcome, "verified", StringComparison.OrdinalIgnoreCase)
            ? "Core recovery outcome recorded as recovered."
            : "Core recovery outcome recorded as failed.";
    }
}
