/*
 * Named filter presets stored as one JSON array in history-filter-presets.json under the user's
 * application data folder. Each preset pairs a Show* flag with the value for that filter, and the
 * date bounds are kept as strings. Load and Save swallow their exceptions, and Save rewrites the
 * whole list each time.
 */
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Configuration;

public sealed class HistoryFilterPreset
{
    public string Name { get; set; } = string.Empty;
    public string Search { get; set; } = string.Empty;
    public bool ShowDateRange { get; set; }
    public string FromDate { get; set; } = string.Empty;
    public string ThroughDate { get; set; } = string.Empty;
    public bool ShowActor { get; set; }
    public string Actor { get; set; } = string.Empty;
    public bool ShowCategory { get; set; }
    public string Category { get; set; } = string.Empty;
    public bool ShowResult { get; set; }
    public string Result { get; set; } = string.Empty;
    public bool ShowTarget { get; set; }
    public string Target { get; set; } = string.Empty;

    /// <summary>
    /// Returns Name so that controls relying on ToString show the preset's name.
    /// </summary>
    public override string ToString() => Name;
}

public static class HistoryFilterPresetService
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WorkspaceAdminTools");
    private static readonly string PresetPath = Path.Combine(
        DirectoryPath,
        "history-filter-presets.json");

    public static IReadOnlyList<HistoryFilterPreset> Load()
    {
        try
        {
            // A missing, unreadable or malformed file and a JSON null all give an empty list.
            if (!File.Exists(PresetPath)) return [];
            return JsonSerializer.Deserialize<List<HistoryFilterPreset>>(File.ReadAllText(PresetPath)) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Replaces the stored list with exactly the presets passed in; write failures are swallowed.
    /// </summary>
    public static void Save(IEnumerable<HistoryFilterPreset> presets)
    {
        try
        {
            WorkspaceAdminTools.Services.Security.LocalStoragePermissions.RestrictDirectory(DirectoryPath);
            File.WriteAllText(
                PresetPath,
                JsonSerializer.Serialize(
                    presets,
                    new JsonSerializerOptions { WriteIndented = true }));
            WorkspaceAdminTools.Services.Security.LocalStoragePermissions.RestrictFile(PresetPath);
        }
        catch
        {
        }
    }
}
