/*
 * Feeds an action center on this page view-model: counts and ordered lists are derived from
 * AccountActionItems and ActionCenterMentions, incoming mention notifications join a capped,
 * de-duplicated list, and opening a mention first saves its read state to the cloud unless demo
 * mode takes over. Nullable DateTimeOffset fields are also mapped to local date-only values for
 * calendar pickers. Governance suggestions load once, on demand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Models.Organizations;
using WorkspaceAdminTools.Services.Cloud;
using WorkspaceAdminTools.Services.Notifications;
using WorkspaceAdminTools.Services.Organizations;
using WorkspaceAdminTools.Services.Authorization;
using WorkspaceAdminTools.Services.Demo;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class OrganizationsViewModel : ViewModelBase
{
    public int ActionCenterMentionCount => ActionCenterMentions.Count;
    public int UnreadActionCenterMentionCount => ActionCenterMentions.Count(x => x.ActionCenterIsUnread);
    /// <summary>
    /// Fewest business days remaining come first, with ties going to the earlier TargetUtc. The
    /// array is rebuilt on every read, so NeedsActionCount filters and sorts again.
    /// </summary>
    public CloudAccountActionItem[] NeedsActionItems => AccountActionItems.Where(x => x.NeedsAction).OrderBy(x => x.BusinessDaysRemaining).ThenBy(x => x.TargetUtc).ToArray();
    public CloudAccountActionItem[] UpcomingActionItems => AccountActionItems.Where(x => x.IsUpcoming).OrderBy(x => x.TargetUtc).ToArray();
    public int NeedsActionCount => NeedsActionItems.Length;
    public int UpcomingActionCount => UpcomingActionItems.Length;
    public bool HasSelectedActionCenterMention => SelectedActionCenterMention is not null;

    [RelayCommand]
    private async Task OpenSelectedActionCenterMention()
    {
        var mention = SelectedActionCenterMention;
        if (mention is null) return;

        if (DemoModeRuntime.IsActive)
        {
            await DemoOpenMentionAsync(mention);
            return;
        }

        // Only unread mentions call the cloud; read ones go straight to the open action. A failed
        // save shows a warning, but the mention still opens below.
        if (!mention.ActionCenterIsRead)
        {
            var client = _organizationLicensingClient;
            if (client is null)
            {
                NotificationService.ShowWarning("Mention opened", "The History item opened, but WAT could not save its read state because cloud organization services are unavailable.");
            }
            else
            {
                try
                {
                    var organizationId = await ResolveSelectedCloudOrganizationIdAsync();
                    await client.AcknowledgeAuditCommentNotificationAsync(organizationId, mention.NotificationId);
                    mention.AcknowledgedUtc = DateTime.UtcNow;
                    mention.ActionCenterIsRead = true;
                    // Removing and reinserting at the same index makes the collection raise change
                    // events so the row shows its new read state. SelectedActionCenterMention is
                    // set again after the removal.
                    var index = ActionCenterMentions.IndexOf(mention);
                    if (index >= 0)
                    {
                        ActionCenterMentions.RemoveAt(index);
                        ActionCenterMentions.Insert(index, mention);
                        SelectedActionCenterMention = mention;
                    }
                    // Only the unread count changes here; the total stays the same.
                    OnPropertyChanged(nameof(UnreadActionCenterMentionCount));
                }
                catch (Exception ex)
                {
                    NotificationService.ShowWarning("Mention opened", $"The History item opened, but WAT could not save its read state: {ex.Message}");
                }
            }
        }

        // This runs whether or not the read state was saved. With no handler attached, nothing
        // opens.
        OpenAuditMentionAction?.Invoke(mention);
    }

    public void ReceiveActionCenterMention(CloudAuditCommentNotification notification)
    {
        if (notification is null || string.IsNullOrWhiteSpace(notification.NotificationId)) return;
        // Ids are matched ignoring case, so a repeated notification is dropped without reordering
        // the list.
        if (ActionCenterMentions.Any(item => string.Equals(item.NotificationId, notification.NotificationId, StringComparison.OrdinalIgnoreCase))) return;
        // Newest items go first and the loop trims from the end, so at most 100 remain; a 101st
        // insert drops the oldest last item.
        ActionCenterMentions.Insert(0, notification);
        while (ActionCenterMentions.Count > 100) ActionCenterMentions.RemoveAt(ActionCenterMentions.Count - 1);
        OnPropertyChanged(nameof(ActionCenterMentionCount));
        OnPropertyChanged(nameof(UnreadActionCenterMentionCount));
    }
    public int PendingDeactivationCount => AccountActionItems.Count(x => x.IsPendingDeactivation);
    public int DueSoonAccountCount => AccountActionItems.Count(x => x.IsDueSoon);
    public int ReviewDueAccountCount => AccountActionItems.Count(x => x.IsReviewDue);
    public bool HasSelectedAccountActionItem => SelectedAccountActionItem is not null;

    public DateTime? GenericIdShutdownCalendarDate
    {
        get => GenericIdShutdownDate?.LocalDateTime.Date;
        // The setter keeps only the date, marked Local, so a picked day becomes local midnight
        // with the machine's offset. The getter converts back to local time and strips the time.
        set => GenericIdShutdownDate = value.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Local)) : null;
    }

    public DateTime? FreelancerStartCalendarDate
    {
        get => FreelancerStartDate?.LocalDateTime.Date;
        set => FreelancerStartDate = value.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Local)) : null;
    }

    public DateTime? FreelancerDeactivationCalendarDate
    {
        get => FreelancerDeactivationDate?.LocalDateTime.Date;
        set => FreelancerDeactivationDate = value.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(value.Value.Date, DateTimeKind.Local)) : null;
    }

    /// <summary>
    /// Public entry point that loads the suggestions on demand; it awaits the refresh, so errors
    /// from it reach the caller. Suggestions already loaded are kept: refilling the lists would
    /// clear the page's editable boxes, whose two-way text then empties the fields they show.
    /// </summary>
    public async Task EnsureAccountGovernanceSuggestionsAsync()
    {
        // An empty user list, including one left empty by an earlier refresh, triggers another
        // refresh on the next call.
        if (_accountGovernanceDirectoryUsers.Count > 0) return;
        await RefreshAccountGovernanceSuggestionsAsync();
    }
}
