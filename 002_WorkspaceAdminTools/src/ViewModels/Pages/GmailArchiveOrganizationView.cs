using WorkspaceAdminTools.Services.Admin;

namespace WorkspaceAdminTools.ViewModels.Pages;

/// <summary>
/// The archive jobs one organization may see: a job belongs to the organization whose id it was
/// queued under.
/// </summary>
internal sealed class GmailArchiveOrganizationView
{
    private GmailArchiveOrganizationView(GmailArchiveJobState[] queued, GmailArchiveJobState[] returning)
    {
        Queued = queued;
        Returning = returning;
    }

    public GmailArchiveJobState[] Queued { get; }
    public GmailArchiveJobState[] Returning { get; }

    public static bool BelongsTo(Guid? organizationId, GmailArchiveJobState job) =>
        organizationId is { } id && string.Equals(job.OrganizationId, id.ToString("D"), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only the organization's jobs; the current job is shown as a run, not as a queued row.
    /// </summary>
    public static GmailArchiveOrganizationView Create(Guid? organizationId, GmailArchiveJobState? current,
        IEnumerable<GmailArchiveJobState> queued, IEnumerable<GmailArchiveJobState> returning) =>
        new(queued.Where(job => BelongsTo(organizationId, job) && job.JobId != current?.JobId).ToArray(),
            returning.Where(job => BelongsTo(organizationId, job)).ToArray());
}
