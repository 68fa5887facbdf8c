/*
 * Maps a job's status string to whether it may be recovered, cancelled or cleared. Matching is
 * exact and case-sensitive, so any unlisted or differently cased status allows no action.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using WorkspaceAdminTools.Models.Admin;

namespace WorkspaceAdminTools.Services.Admin;

/// <summary>Which job states allow each action. Running and Queued jobs cannot be recovered.</summary>
public static class GmailArchiveJobActions
{
    public static bool CanRecover(string status) => status is "Paused" or "Failed" or "Interrupted"
        or "CompletedWithFailures" or "RetryScheduled" or "GroupImporting";
    /// <summary>
    /// Every recoverable state can also be cancelled, along with the two active states.
    /// </summary>
    public static bool CanCancel(string status) => status is "Running" or "Queued" || CanRecover(status);
    public static bool CanClear(string status) => status is "Completed" or "CompletedWithFailures" or "Cancelled";
}
