/*
 * Describes one Gmail archive request: a source mailbox, an optional mailbox destination with a
 * root label, an optional group destination, chosen source labels and a flag for converting after
 * completion. Validate checks the draft against the organization's connector and throws
 * InvalidOperationException with a user-facing message at the first rule that fails. Matches
 * compares two drafts field by field and ignores the order of the selected labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Admin;

internal sealed record GmailArchiveDraft(
    string Source,
    string Target,
    string Root,
    bool MailboxEnabled,
    string GroupTarget,
    IReadOnlyList<GmailArchiveSourceLabel> SelectedLabels,
    bool ConvertAfterCompletion = false)
{
    public void Validate(OrganizationProfile org)
    {
        // Converting after completion needs a group target, no selected labels (so all mail is
        // archived) and the Google API connector. This rule is checked first, so its message wins
        // over the others.
        if (ConvertAfterCompletion && (GroupTarget.Length == 0 || SelectedLabels.Count > 0 ||
                org.ConnectorType != ConnectorType.GoogleApi))
            throw new InvalidOperationException("Automatic deletion and group reassignment requires an all-mail Google API archive to a group.");
        if (!GroupAdminService.ValidArchiveAddress(Source))
            throw new InvalidOperationException("Choose a valid source employee email.");
        // At least one destination is required: the mailbox, the group, or both.
        if (!MailboxEnabled && GroupTarget.Length == 0)
            throw new InvalidOperationException("Select at least one copy destination.");
        // The comparison ignores case, so "A@x" as source and "a@x" as target is rejected.
        if (MailboxEnabled && (!GroupAdminService.ValidArchiveAddress(Target) ||
                Source.Equals(Target, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Choose a valid destination mailbox different from the source.");
        // A root label is only required when a mailbox copy is enabled. A blank root or one
        // containing a tab fails.
        if (MailboxEnabled && (string.IsNullOrWhiteSpace(Root) || Root.Any(char.IsControl)))
            throw new InvalidOperationException("Enter an archive label without control characters.");
        if (GroupTarget.Length > 0 && !GroupAdminService.ValidArchiveAddress(GroupTarget))
            throw new InvalidOperationException("Choose a valid destination group email.");
        if ((GroupTarget.Length > 0 || SelectedLabels.Count > 0) &&
            org.ConnectorType != ConnectorType.GoogleApi)
            throw new InvalidOperationException("Group history and selected labels require Google API.");
        // Each selected label needs a non-blank Id and Name.
        if (SelectedLabels.Any(label => string.IsNullOrWhiteSpace(label.Id) || string.IsNullOrWhiteSpace(label.Name)))
            throw new InvalidOperationException("Reload the selected source labels before queueing.");
    }

    /// <summary>
    /// Fields are compared ordinally with case. Labels are sorted by Id and then compared with the
    /// label type's default equality, so [b, a] matches [a, b], but a duplicated label does not
    /// match a single one.
    /// </summary>
    public bool Matches(GmailArchiveDraft other) =>
        Source == other.Source && Target == other.Target && Root == other.Root &&
        MailboxEnabled == other.MailboxEnabled && GroupTarget == other.GroupTarget &&
        ConvertAfterCompletion == other.ConvertAfterCompletion &&
        SelectedLabels.OrderBy(x => x.Id, StringComparer.Ordinal)
            .SequenceEqual(other.SelectedLabels.OrderBy(x => x.Id, StringComparer.Ordinal));
}
