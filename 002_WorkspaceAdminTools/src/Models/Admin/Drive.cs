/*
 * Models the Drive items an admin browser lists, along with display helpers that derive a type
 * label and an icon from the MIME type. Also holds records for an item's inherited-permission
 * flags and for the processed and failed counts of a batch operation.
 */
namespace WorkspaceAdminTools.Models.Admin;

public sealed record WorkspaceDriveBrowserItem(
    string Id,
    string Name,
    string MimeType,
    string Owner,
    string Modified,
    string WebLink,
    bool Trashed,
    string RestrictedDisplay = "Unknown",
    string LimitedAccessDisplay = "Unknown")
{
    /// <summary>
    /// The static comparison ignores case, and a null MimeType gives false instead of throwing.
    /// </summary>
    public bool IsFolder => string.Equals(MimeType, "application/vnd.google-apps.folder", StringComparison.OrdinalIgnoreCase);

    public string ItemTypeDisplay => IsFolder ? "Folder" : "File";

    public string IconGlyph
    {
        get
        {
            if (IsFolder)
            {
                return "📁";
            }

            // A null MIME type becomes empty, so it falls through every check to the generic page
            // icon.
            var mimeType = (MimeType ?? string.Empty).ToLowerInvariant();

            // Checks run in order and the first match wins, so an Office sheet type such as
            // "spreadsheetml.sheet" shows 📊 even though its full name also contains "document".
            if (mimeType.Contains("spreadsheet") || mimeType.Contains("excel") || mimeType.Contains("csv"))
            {
                return "📊";
            }

            if (mimeType.Contains("presentation") || mimeType.Contains("powerpoint"))
            {
                return "📽\uFE0F";
            }

            if (mimeType.Contains("pdf"))
            {
                return "📕";
            }

            if (mimeType.StartsWith("image/"))
            {
                return "🖼\uFE0F";
            }

            if (mimeType.Contains("document") || mimeType.Contains("word") || mimeType.StartsWith("text/"))
            {
                return "📝";
            }

            if (mimeType.Contains("zip") || mimeType.Contains("compressed") || mimeType.Contains("archive"))
            {
                return "🗜\uFE0F";
            }

            return "📄";
        }
    }
}

public sealed record DriveItemAccessState(
    string Id,
    string Name,
    bool IsFolder,
    bool InheritedPermissionsDisabled,
    bool CanDisableInheritedPermissions,
    bool CanEnableInheritedPermissions);

public sealed record DriveBatchOperationResult(
    bool Success,
    int Processed,
    int Failed,
    string Message);
