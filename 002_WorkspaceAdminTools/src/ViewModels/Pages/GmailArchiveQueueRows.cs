/*
 * These are view-model rows for a Gmail archive page. The recovery row holds one recovery item
 * with a decision index the user can change. The queue row turns an archive job into display text
 * and sends its move, remove and run-now buttons to callbacks given by the owning page. Each queue
 * row also stores a signature string built from the job's state.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkspaceAdminTools.Services.Admin;

namespace WorkspaceAdminTools.ViewModels.Pages;

public sealed partial class GmailArchiveRecoveryRow : ObservableObject
{
    public string MessageId { get; }
    public string Subject { get; }
    public string Detail { get; }

    [ObservableProperty]
    private int _decisionIndex;

    public GmailArchiveRecoveryRow(GmailArchiveRecoveryItem item)
    {
        MessageId = item.MessageId;
        Subject = item.Subject;
        Detail = item.Detail;
        // Index 0 is chosen only when ExactCopyFound equals false; any other value selects 1.
        DecisionIndex = item.ExactCopyFound == false ? 0 : 1;
    }
}

public sealed class GmailArchiveQueueRow
{
    public string Signature { get; }

    /// <summary>
    /// Joins job id, status, next attempt time and completed count with '|', so two rows share a
    /// signature only when all four values match.
    /// </summary>
    internal static string SignatureFor(GmailArchiveJobState job)
        => $"{job.JobId}|{job.Status}|{job.NextAttemptAt}|{job.Completed}";

    public string Id { get; }
    public string Title { get; }
    public string Destination { get; }
    public string Status { get; }
    public bool IsQueued { get; }
    public bool CanMoveUp { get; }
    public bool CanMoveDown { get; }
    public IRelayCommand MoveUpCommand { get; }
    public IRelayCommand MoveDownCommand { get; }
    public IAsyncRelayCommand RemoveCommand { get; }
    public IAsyncRelayCommand RunImmediatelyCommand { get; }

    public GmailArchiveQueueRow(
        GmailArchiveJobState job,
        int index,
        int count,
        bool queued,
        Action<string, int> move,
        Func<string, Task> remove,
        Func<string, Task> runNow)
    {
        Id = job.JobId;
        Signature = SignatureFor(job);
        // Only queued rows get a 1-based position: index 0 gives "1. source".
        Title = queued ? $"{index + 1}. {job.Source}" : job.Source;
        Destination = $"{job.Target} · {job.Root}";
        if (job.RequestedImmediately)
            Title = $"⚡ Run immediately · {Title}";
        // For example, a Queued job with 1234 copies reads "Queued — waiting for a worker · 1,234
        // copied". The organization name is appended only when it is not blank.
        Status = (job.Status == "RetryScheduled"
                    ? $"Waiting to retry automatically at {job.NextAttemptAt?.ToLocalTime():t}"
                    : job.Status == "Queued" ? "Queued — waiting for a worker" : job.Status) + $" · {job.Completed:N0} copied"
               + (string.IsNullOrWhiteSpace(job.OrganizationName) ? "" : $" · {job.OrganizationName}");
        IsQueued = queued;
        CanMoveUp = queued && index > 0;
        // With count 3, index 2 is last, so it can move up but not down.
        CanMoveDown = queued && index < count - 1;
        // Each command captures the job id. Move passes a delta of -1 or +1, and the owner does
        // the actual reordering.
        MoveUpCommand = new RelayCommand(() => move(job.JobId, -1));
        MoveDownCommand = new RelayCommand(() => move(job.JobId, 1));
        RemoveCommand = new AsyncRelayCommand(() => remove(job.JobId));
        RunImmediatelyCommand = new AsyncRelayCommand(() => runNow(job.JobId));
    }
}
