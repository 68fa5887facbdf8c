/*
 * Remembers, per organization, whether a card is collapsed, in unassigned-card-preferences.json
 * under the user's application data folder. The file is read once into the static _preferences
 * cache. Each SetCollapsed updates the cache and rewrites the whole file. Cards default to
 * collapsed.
 */
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Configuration;

public static class UnassignedCardPreferenceService
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WorkspaceAdminTools");
    private static readonly string PreferencesPath = Path.Combine(
        DirectoryPath,
        "unassigned-card-preferences.json");
    private static Dictionary<string, bool>? _preferences;

    public static bool GetCollapsed(Guid organizationId)
    {
        // Guid.Empty is never stored and always reads as collapsed, and any organization without
        // an entry is collapsed too.
        if (organizationId == Guid.Empty) return true;
        // Keys use the "D" format of 32 hex digits in hyphenated groups, matching what
        // SetCollapsed writes.
        return Load().TryGetValue(organizationId.ToString("D"), out var collapsed)
            ? collapsed
            : true;
    }

    public static void SetCollapsed(Guid organizationId, bool collapsed)
    {
        if (organizationId == Guid.Empty) return;
        var preferences = Load();
        preferences[organizationId.ToString("D")] = collapsed;
        WorkspaceAdminTools.Services.Security.LocalStoragePermissions.RestrictDirectory(DirectoryPath);
        // Unlike the read path in Load, exceptions from this write are not caught.
        File.WriteAllText(
            PreferencesPath,
            JsonSerializer.Serialize(
                preferences,
                new JsonSerializerOptions { WriteIndented = true }));
        WorkspaceAdminTools.Services.Security.LocalStoragePermissions.RestrictFile(PreferencesPath);
    }

    private static Dictionary<string, bool> Load()
    {
        if (_preferences != null) return _preferences;
        try
        {
            _preferences = File.Exists(PreferencesPath)
                ? JsonSerializer.Deserialize<Dictionary<string, bool>>(
                    File.ReadAllText(PreferencesPath))
                : null;
        }
        catch
        {
            _preferences = null;
        }
        // A missing, malformed or null-valued file leaves an empty, case-insensitive map, while a
        // map read from the file keeps the default key comparison.
        _preferences ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        return _preferences;
    }
}
