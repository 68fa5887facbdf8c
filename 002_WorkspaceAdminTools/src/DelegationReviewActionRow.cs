/*
 * Turns one delegation policy into display strings for a review row, and wraps the supplied open
 * callback as an async command.
 */
using CommunityToolkit.Mvvm.Input; using WorkspaceAdminTools.Services.Cloud; namespace WorkspaceAdminTools.ViewModels.Pages;
public sealed class DelegationReviewActionRow(CloudDelegationPolicy policy, Func<Task> open)
{
    public string Mailbox { get; } = policy.MailboxEmail;
    public string Delegate { get; } = policy.DelegateEmail;
    public string Status { get; } = policy.LifecycleStatus;
    /// <summary>
    /// A missing expiry shows "None". Both dates are converted from UTC to local time and shown in
    /// the short-date format.
    /// </summary>
    public string Dates { get; } = $"Expiry: {policy.ExpiresUtc?.ToLocalTime().ToString("d") ?? "None"} · Review due: {policy.ReviewDueUtc.ToLocalTime():d}";
    public IAsyncRelayCommand OpenCommand { get; } = new AsyncRelayCommand(open);
}
