/*
 * Turns a directory user into a read-only set of display strings for one report row, all worked
 * out in the constructor. Most optional text fields fall back to "Not available" when they are
 * blank.
 */
using System;
using System.Linq;
using WorkspaceAdminTools.Core.Models;

namespace WorkspaceAdminTools.Models.Admin;

public sealed class UserReportRow
{
    public UserReportRow(DirectoryUser user)
    {
        // A blank DisplayName falls back to the first and last name joined and trimmed. For
        // example, FirstName "Ana" with a null LastName gives "Ana".
        Name = string.IsNullOrWhiteSpace(user.DisplayName)
            ? $"{user.FirstName} {user.LastName}".Trim()
            : user.DisplayName;
        FirstName = user.FirstName;
        LastName = user.LastName;
        PrimaryEmail = user.Email;
        GoogleId = Empty(user.Id);
        // Drops blank aliases and any that contain a fixed domain string, merges case-insensitive
        // duplicates (the first one seen is kept), sorts them and joins them with "; ". For
        // example, "b@x", "A@x", "a@x" gives "A@x; b@x".
        Aliases = string.Join("; ", user.Aliases
            .Where(alias => !string.IsNullOrWhiteSpace(alias))
            .Where(alias => !alias.Contains("test-google-a.com", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(alias => alias, StringComparer.OrdinalIgnoreCase));
        OrganizationalUnit = Empty(user.OrganizationalUnit);
        Department = Empty(user.Department);
        JobTitle = Empty(user.Title);
        AccountStatus = user.Suspended ? "Suspended" : "Active";
        // Uses the current culture's short date and time pattern in local time.
        LastLogin = user.LastLogin?.ToLocalTime().ToString("g") ?? "Not available";
        // A null value means the enrollment is unknown, which is kept separate from not enrolled.
        TwoStepVerification = user.IsEnrolledInTwoStepVerification switch
        {
            true => "Enrolled",
            false => "Not enrolled",
            null => "Not available"
        };
    }

    public string Name { get; }
    public string FirstName { get; }
    public string LastName { get; }
    public string PrimaryEmail { get; }
    public string GoogleId { get; }
    public string Aliases { get; }
    public string OrganizationalUnit { get; }
    public string Department { get; }
    public string JobTitle { get; }
    public string AccountStatus { get; }
    public string LastLogin { get; }
    public string TwoStepVerification { get; }

    /// <summary>
    /// Text that is not blank is returned as it is, without trimming.
    /// </summary>
    private static string Empty(string? value) => string.IsNullOrWhiteSpace(value) ? "Not available" : value;
}
