/*
 * Loads and saves the SavedConfiguration as indented JSON in config.json under the user's
 * application data folder. Saving creates the folder and writes to a .tmp file first, then moves
 * it over the target, so config.json is replaced in one step rather than rewritten in place. On
 * non-Windows systems the folder is limited to owner read, write and execute, and the file to
 * owner read and write.
 */
using System.Text.Json;
using WorkspaceAdminTools.Models.Configuration;
using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Configuration;

public sealed class ConfigurationService
{
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public string ConfigurationPath { get; }

    public ConfigurationService()
    {
        var basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var directory = Path.Combine(basePath, "WorkspaceAdminTools");
        ConfigurationPath = Path.Combine(directory, "config.json");
    }

    public async Task<SavedConfiguration> LoadAsync()
    {
        // A missing file or a JSON null yields defaults; malformed JSON and read errors are not
        // caught and reach the caller.
        if (!File.Exists(ConfigurationPath)) return new SavedConfiguration();
        await using var stream = File.OpenRead(ConfigurationPath);
        return await JsonSerializer.DeserializeAsync<SavedConfiguration>(stream, _options)
            ?? new SavedConfiguration();
    }

    public async Task SaveAsync(SavedConfiguration configuration)
    {
        var directory = Path.GetDirectoryName(ConfigurationPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
            RestrictDirectoryPermissions(directory);
        }

        // A .tmp file left from an earlier save is overwritten by File.Create.
        var temporaryPath = ConfigurationPath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, configuration, _options);
        }
        File.Move(temporaryPath, ConfigurationPath, overwrite: true);
        RestrictFilePermissions(ConfigurationPath);
    }

    private static void RestrictDirectoryPermissions(string directory)
    {
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(
            directory,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static void RestrictFilePermissions(string file)
    {
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(
            file,
            UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
