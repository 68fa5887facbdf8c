/*
 * Builds a sync preview by comparing directory users with existing shared contacts and labelling
 * each as create, update, no change, excluded or deleted. CompareAsync first loads Never Sync
 * exclusions through the service held in a field. It then indexes exclusions and contacts by
 * trimmed email, ignoring case. It walks the active users and then the stale contacts, reporting
 * progress as it goes. GetChangedFields and Same decide whether a matched contact differs from its
 * user.
 */
using WorkspaceAdminTools.Core.Models;
using WorkspaceAdminTools.Services.NeverSync;

namespace WorkspaceAdminTools.Core.Compare;

public sealed class DirectoryCompareService
{
    /// <summary>
    /// Held for the service's lifetime; CompareAsync reads its SessionCacheLoadedAt before calling
    /// LoadAsync, and uses it only to choose the wording of the progress messages.
    /// </summary>
    private readonly NeverSyncService _neverSyncService = new();

    public async Task<IReadOnlyList<SyncPreviewItem>> CompareAsync(
        IReadOnlyList<DirectoryUser> sourceUsers,
        IReadOnlyList<SharedContact> destinationContacts,
        string sourceCompany,
        IProgress<DirectoryCompareProgress>? progress = null)
    {
        // Captured before LoadAsync runs so the messages describe the cache state on entry, not
        // after the load.
        var hadNeverSyncCache = _neverSyncService.SessionCacheLoadedAt.HasValue;
        progress?.Report(new DirectoryCompareProgress(
            0,
            0,
            hadNeverSyncCache ? "Reading Never Sync exclusions from session cache..." : "Loading Never Sync exclusions from Directory Sync storage..."));

        var neverSyncTimer = System.Diagnostics.Stopwatch.StartNew();
        var neverSyncEntries = await _neverSyncService.LoadAsync();
        neverSyncTimer.Stop();
        progress?.Report(new DirectoryCompareProgress(
            0,
            0,
            hadNeverSyncCache
                ? $"Read {neverSyncEntries.Count:N0} Never Sync exclusions from cache in {neverSyncTimer.Elapsed.TotalSeconds:0.0}s. Preparing comparison..."
                : $"Loaded {neverSyncEntries.Count:N0} Never Sync exclusions from cloud storage in {neverSyncTimer.Elapsed.TotalSeconds:0.0}s. Preparing comparison..."));
        // Blank emails are skipped. Emails that differ only in case or surrounding spaces share
        // one key and the first entry wins, so ToDictionary does not throw on duplicates.
        var exclusionsByEmail = neverSyncEntries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Email))
            .GroupBy(entry => entry.Email.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Keyed the same way as the exclusions: when two contacts share an address, only the first
        // is matched against a user.
        var contactsByEmail = destinationContacts
            .Where(contact => !string.IsNullOrWhiteSpace(contact.Email))
            .GroupBy(contact => contact.Email.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Filled with user rows first (ordered by display name), then stale-contact rows,
        // following the order of the two loops below.
        var results = new List<SyncPreviewItem>();
        // Only active (non-suspended) source users receive shared contacts.
        var sourceUserList = sourceUsers
            .Where(user => !user.Suspended &&
                           !string.IsNullOrWhiteSpace(user.Email) &&
                           !IsGoogleGuestAccount(user.Email))
            .OrderBy(user => user.DisplayName)
            .ToList();

        // Include ALL source users in the lookup, suspended ones too,
        // so that contacts belonging to real users are never flagged as deletion candidates.
        var allSourceEmails = sourceUsers
            .Where(user => !string.IsNullOrWhiteSpace(user.Email) && !IsGoogleGuestAccount(user.Email))
            .Select(user => user.Email.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A contact is a deletion candidate only when its email belongs to no source user
        // (suspended included, guests excluded) and its Company equals sourceCompany after
        // trimming, ignoring case. A blank sourceCompany yields no candidates, so nothing is
        // proposed for deletion.
        var deletionCandidates = destinationContacts
            .Where(contact => !string.IsNullOrWhiteSpace(contact.Email) &&
                              !allSourceEmails.Contains(contact.Email.Trim()) &&
                              !string.IsNullOrWhiteSpace(sourceCompany) &&
                              string.Equals(contact.Company?.Trim() ?? string.Empty, sourceCompany.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(contact => contact.DisplayName)
            .ToList();
        // Counts one unit per active user plus one per deletion candidate; for example, 30 users
        // and 15 candidates give 45.
        var totalWork = sourceUserList.Count + deletionCandidates.Count;
        var completedWork = 0;

        progress?.Report(new DirectoryCompareProgress(0, totalWork, "Preparing comparison..."));

        foreach (var user in sourceUserList)
        {
            completedWork++;
            // Reports on the first item, the last item and every twentieth item to limit updates;
            // with totalWork 45 this fires at 1, 20, 40 and 45.
            if (completedWork == 1 || completedWork == totalWork || completedWork % 20 == 0)
            {
                progress?.Report(new DirectoryCompareProgress(completedWork, totalWork, $"Comparing {completedWork:N0} of {totalWork:N0}..."));
                // Yields so the awaiting context can run other queued work, such as handling the
                // progress report, before the loop continues.
                await Task.Yield();
            }

            // Exclusion is checked before contact matching, so an excluded user is listed as
            // Excluded, never as Create or Update, and starts unselected.
            if (exclusionsByEmail.TryGetValue(user.Email, out var exclusion))
            {
                results.Add(new SyncPreviewItem
                {
                    Action = SyncAction.Excluded,
                    SourceUser = user,
                    ExcludedReason = exclusion.Reason,
                    IsSelected = false
                });
                continue;
            }

            // With no contact for this email, creation is proposed and preselected.
            if (!contactsByEmail.TryGetValue(user.Email, out var contact))
            {
                results.Add(new SyncPreviewItem
                {
                    Action = SyncAction.Create,
                    SourceUser = user,
                    ChangedFields = new[] { "New contact" },
                    IsSelected = true
                });

                continue;
            }

            // A matched contact becomes Update, preselected, when any compared field differs;
            // otherwise it becomes NoChange, unselected.
            var changedFields = GetChangedFields(user, contact);
            results.Add(new SyncPreviewItem
            {
                Action = changedFields.Count > 0 ? SyncAction.Update : SyncAction.NoChange,
                SourceUser = user,
                ExistingContact = contact,
                ChangedFields = changedFields,
                IsSelected = changedFields.Count > 0
            });
        }

        foreach (var contact in deletionCandidates)
        {
            completedWork++;
            // Same throttling as the user loop but without a first-item case; the count carries on
            // from where the user loop stopped.
            if (completedWork == totalWork || completedWork % 20 == 0)
            {
                progress?.Report(new DirectoryCompareProgress(completedWork, totalWork, $"Comparing {completedWork:N0} of {totalWork:N0}..."));
                await Task.Yield();
            }

            // A stale contact on the Never Sync list is shown as Excluded rather than Deleted. A
            // DirectoryUser is built from the contact's own fields so the row's name, email and
            // other columns have values.
            if (exclusionsByEmail.TryGetValue(contact.Email, out var neverSyncEntry))
            {
                results.Add(new SyncPreviewItem
                {
                    Action = SyncAction.Excluded,
                    SourceUser = new DirectoryUser
                    {
                        Email = contact.Email,
                        DisplayName = contact.DisplayName,
                        Department = contact.Department,
                        Title = contact.Title,
                        Phone = contact.Phone
                    },
                    ExistingContact = contact,
                    ExcludedReason = neverSyncEntry.Reason,
                    IsSelected = false
                });
                continue;
            }

            // Otherwise the stale contact is proposed for removal and preselected, with a
            // DirectoryUser built from the contact's own fields as above.
            results.Add(new SyncPreviewItem
            {
                Action = SyncAction.Deleted,
                SourceUser = new DirectoryUser
                {
                    Email = contact.Email,
                    DisplayName = contact.DisplayName,
                    Department = contact.Department,
                    Title = contact.Title,
                    Phone = contact.Phone
                },
                ExistingContact = contact,
                ChangedFields = new[] { "Source user no longer exists" },
                IsSelected = true
            });
        }

        return results;
    }

    /// <summary>
    /// Emails ending in .guest.google, after trimming and ignoring case, are left out of both the
    /// active list and the deletion lookup.
    /// </summary>
    private static bool IsGoogleGuestAccount(string email)
    {
        return !string.IsNullOrWhiteSpace(email) &&
               email.Trim().EndsWith(".guest.google", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only display name, department and title are compared, so phone differences produce no entry.
    /// Names are added in a fixed order: a changed title and display name give "Display name",
    /// "Title".
    /// </summary>
    private static IReadOnlyList<string> GetChangedFields(DirectoryUser user, SharedContact contact)
    {
        var changedFields = new List<string>();
        if (!Same(user.DisplayName, contact.DisplayName)) changedFields.Add("Display name");
        if (!Same(user.Department, contact.Department)) changedFields.Add("Department");
        if (!Same(user.Title, contact.Title)) changedFields.Add("Title");
        return changedFields;
    }

    /// <summary>
    /// Null counts as empty, and surrounding spaces and case are ignored: null against "  " and "
    /// Sales" against "sales" both count as the same.
    /// </summary>
    private static bool Same(string? left, string? right) =>
        string.Equals(left?.Trim() ?? string.Empty, right?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);
}
