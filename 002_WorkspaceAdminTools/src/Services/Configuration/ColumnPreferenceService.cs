/*
 * Persists DataGrid column visibility to column-preferences.json and reapplies it, unless
 * settings.json sets RememberVisibleColumns to false. The file is loaded once into the static
 * _preferences cache, which every read and write goes through, and each change rewrites the whole
 * file from that cache. Keys come in two forms. Set writes a grid-scoped "GridName::Header" key.
 * The checkbox chooser writes a bare header key, which applies to every grid with that header that
 * has no scoped entry.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;

namespace WorkspaceAdminTools.Services.Configuration;

/// <summary>
/// Remembers DataGrid column visibility by stable column key.
/// </summary>
public static class ColumnPreferenceService
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WorkspaceAdminTools");
    private static readonly string PreferencesPath = Path.Combine(
        DirectoryPath,
        "column-preferences.json");
    private static readonly string SettingsPath = Path.Combine(DirectoryPath, "settings.json");
    /// <summary>
    /// Null until the first Load; Reset replaces it with an empty map so later writes start from
    /// nothing.
    /// </summary>
    private static Dictionary<string, bool>? _preferences;

    /// <summary>
    /// Applies saved visibility by grid-scoped key, then bare header key; columns with no saved entry
    /// keep their current visibility.
    /// </summary>
    public static void Apply(DataGrid grid)
    {
        if (!RememberColumns()) return;
        var preferences = Load();
        foreach (var column in grid.Columns)
        {
            var key = Key(column);
            // The scoped key wins. For example, grid "UsersGrid" with header " Email " checks
            // "UsersGrid::Email" and then "Email".
            if (preferences.TryGetValue(ScopedKey(grid, column), out var visible) ||
                preferences.TryGetValue(key, out visible))
            {
                column.IsVisible = visible;
            }
        }
    }

    /// <summary>
    /// Looks up the grid-scoped key, which Apply reads before the bare header key.
    /// </summary>
    public static bool HasPreference(DataGrid grid, DataGridColumn column)
    {
        return RememberColumns() && Load().ContainsKey(ScopedKey(grid, column));
    }

    /// <summary>
    /// Changes the column immediately even when remembering is off; only the save depends on
    /// RememberColumns, and it stores the scoped key.
    /// </summary>
    public static void Set(DataGrid grid, DataGridColumn column, bool visible)
    {
        column.IsVisible = visible;
        if (!RememberColumns()) return;
        var preferences = Load();
        preferences[ScopedKey(grid, column)] = visible;
        WorkspaceAdminTools.Services.Security.LocalStoragePermissions.RestrictDirectory(DirectoryPath);
        File.WriteAllText(
            PreferencesPath,
            JsonSerializer.Serialize(
                preferences,
                new JsonSerializerOptions { WriteIndented = true }));
        WorkspaceAdminTools.Services.Security.LocalStoragePermissions.RestrictFile(PreferencesPath);
    }

    private static string ScopedKey(DataGrid grid, DataGridColumn column)
    {
        // An unnamed grid falls back to "Grid", so all unnamed grids share the same scoped keys.
        return (grid.Name ?? "Grid") + "::" + Key(column);
    }

    public static void ShowChooser(Avalonia.Controls.Control placementTarget, DataGrid grid)
    {
        var panel = new StackPanel
        {
            Spacing = 6,
            Margin = new Avalonia.Thickness(10),
            MinWidth = 210
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Visible columns",
            FontWeight = Avalonia.Media.FontWeight.SemiBold
        });
        foreach (var column in grid.Columns)
        {
            var checkBox = new CheckBox
            {
                Content = column.Header?.ToString() ?? "Column",
                IsChecked = column.IsVisible
            };
            checkBox.IsCheckedChanged += (_, _) =>
            {
                // A null checked state is treated as visible.
                column.IsVisible = checkBox.IsChecked ?? true;
                // Saves under the bare header key, not the scoped one, so Apply picks it up for
                // every grid with this header that lacks a scoped entry.
                Save(Key(column), column.IsVisible);
            };
            panel.Children.Add(checkBox);
        }

        new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedLeft }.ShowAt(placementTarget);
    }

    public static void Reset()
    {
        _preferences = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Does not consult RememberColumns; it always clears the cache and deletes the file if
        // present.
        if (File.Exists(PreferencesPath)) File.Delete(PreferencesPath);
    }

    private static string Key(DataGridColumn column)
    {
        // Headers are trimmed so surrounding whitespace does not split entries; a missing header
        // maps to "Column".
        return column.Header?.ToString()?.Trim() ?? "Column";
    }

    private static void Save(string key, bool visible)
    {
        if (!RememberColumns()) return;
        var preferences = Load();
        preferences[key] = visible;
        WorkspaceAdminTools.Services.Security.LocalStoragePermissions.RestrictDirectory(DirectoryPath);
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
            // A dictionary read from the file uses the default case-sensitive key comparison, and
            // only the freshly created fallback ignores case. A missing, malformed or null-valued
            // file leaves an empty map.
            _preferences = File.Exists(PreferencesPath)
                ? JsonSerializer.Deserialize<Dictionary<string, bool>>(
                    File.ReadAllText(PreferencesPath))
                : null;
        }
        catch
        {
            _preferences = null;
        }
        _preferences ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        return _preferences;
    }

    private static bool RememberColumns()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return true;
            using var document = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            // A missing file, a missing property, or any read or parse failure counts as true;
            // only an explicit false turns remembering off.
            return !document.RootElement.TryGetProperty("RememberVisibleColumns", out var value) ||
                value.GetBoolean();
        }
        catch
        {
            return true;
        }
    }
}
