/*
 * Immutable records holding directory user snapshots, an analysis built from two optional
 * snapshots, and per-user lists of findings; each finding derives a readable status from its two
 * repair flags.
 */
using System.Collections.Generic;

namespace WorkspaceAdminTools.Services.Admin;

public sealed record IxmelixDirectoryAnalysis(
    DirectoryUserSnapshot? Ixmelix,
    DirectoryUserSnapshot? Christine,
    bool IxmelixPrimaryCorrect,
    bool IxmelixNameCorrect,
    bool ChristineHasIxmelixAlias,
    bool ChristineHasIxmelixNonEditableAlias,
    string Summary);

public sealed record DirectoryUserSnapshot(
    string PrimaryEmail,
    string FullName,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<string> NonEditableAliases,
    bool Suspended);

public sealed record IxmelixUserScanResult(
    string UserEmail,
    IReadOnlyList<IxmelixFinding> Findings);

public sealed record IxmelixFinding(
    string UserEmail,
    string Source,
    string DisplayName,
    string EmailAddresses,
    string ResourceName,
    bool CanDelete,
    bool SafeBatchRepair,
    string Detail)
{
    /// <summary>
    /// SafeBatchRepair wins over CanDelete, so a finding with both true reads "Safe batch repair",
    /// and one with only CanDelete reads "Manual review".
    /// </summary>
    public string RepairStatus => SafeBatchRepair
        ? "Safe batch repair"
        : CanDelete
            ? "Manual review"
            : "Read-only";

    /// <summary>
    /// Sets Source to "Error", moves the given source into DisplayName and clears both flags, so
    /// RepairStatus gives "Read-only".
    /// </summary>
    public static IxmelixFinding Error(string userEmail, string source, string detail) =>
        new(userEmail, "Error", source, string.Empty, string.Empty, false, false, detail);
}
