/*
 * Stores one choice, "Standard" or "Detailed", in history-preferences.json under the user's
 * application data folder. Load and Save both swallow every exception. A missing, unreadable or
 * malformed file therefore reads as "Standard", and a failed write leaves no error behind.
 */
using System.IO;
using System.Text.Json;
using WorkspaceAdminTools.Models.Configuration;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Configuration;

public static class AuditVisibilityPreferenceService
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WorkspaceAdminTools");
    private static readonly string PreferencePath = Path.Combine(
        DirectoryPath,
        "history-preferences.json");

    public static string Load()
    {
        try
        {
            if (!File.Exists(PreferencePath)) return "Standard";
            using var document = JsonDocument.Parse(File.ReadAllText(PreferencePath));
            // Only a string "Detailed" in any letter case selects detailed mode. An absent
            // property or another string yields "Standard", as does a non-string value, whose
            // GetString throws into the catch.
            if (document.RootElement.TryGetProperty("AuditVisibility", out var value) &&
                string.Equals(value.GetString(), "Detailed", StringComparison.OrdinalIgnoreCase))
            {
                return "Detailed";
            }
        }
        catch
        {
        }

        return "Standard";
    }

    public static void Save(string mode)
    {
        try
        {
            // Normalizes the input so Save writes only one of the two canonical spellings; for
            // example, "detailed" is saved as "Detailed" and "full" as "Standard".
            var value = string.Equals(mode, "Detailed", StringComparison.OrdinalIgnoreCase)
                ? "Detailed"
                : "Standard";
            LocalStoragePermissions.RestrictDirectory(DirectoryPath);
            File.WriteAllText(
                PreferencePath,
                JsonSerializer.Serialize(
                    new { AuditVisibility = value },
                    new JsonSerializerOptions { WriteIndented = true }));
            LocalStoragePermissions.RestrictFile(PreferencePath);
        }
        catch
        {
        }
    }
}
