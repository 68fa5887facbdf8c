/*
 * Decides which audit actions show in the standard view and which only in the detailed view. After
 * trimming, an action is detailed-only if it imports a deployment package, adds or edits an audit
 * comment, or starts with a read-style verb; exports, empty actions and everything else stay
 * visible. Any mode other than Detailed, including null, counts as standard.
 */
namespace WorkspaceAdminTools.Services.History;

public static class AuditVisibilityService
{
    public const string Standard = "Standard";
    public const string Detailed = "Detailed";

    public static bool IsVisible(string action, string? mode)
    {
        if (string.Equals(mode, Detailed, StringComparison.OrdinalIgnoreCase)) return true;
        return !IsDetailedOnly(action);
    }

    public static bool IsDetailedOnly(string action)
    {
        var text = action?.Trim() ?? "";
        if (text.Length == 0) return false;
        // Export checks run first, so any action starting with "Export " stays visible.
        if (text.StartsWith("Export ", StringComparison.OrdinalIgnoreCase)) return false;
        if (text.StartsWith("Export Deployment Package", StringComparison.OrdinalIgnoreCase)) return false;
        if (text.StartsWith("Import Deployment Package", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(text, "Add Audit Comment", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "Edit Audit Comment", StringComparison.OrdinalIgnoreCase)) return true;
        // Each prefix ends in a space, so "Listing" does not match "List ".
        string[] detailedPrefixes = ["List ", "Get ", "Load ", "Read ", "View ",
            "Search ", "Lookup ", "Enumerate ", "Fetch ", "Refresh "];
        foreach (var prefix in detailedPrefixes)
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}

public sealed record AuditVerificationResult(bool IsValid, int EntryCount, string Message);
