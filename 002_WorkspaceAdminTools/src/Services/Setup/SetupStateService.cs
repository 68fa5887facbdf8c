/*
 * Computes first-launch step navigation from a fixed list of step numbers, and records whether
 * setup has finished in a JSON file under the application data directory. SetupStateService reads,
 * writes and deletes that completion file.
 */
using System.Text.Json;

namespace WorkspaceAdminTools.Services.Setup;

public static class FirstLaunchStepFlow
{
    /// <summary>
    /// Step 1 is never shown, and step 7 is shown only when notifications are required.
    /// </summary>
    public static int[] VisibleSteps(bool notificationsRequired) =>
        notificationsRequired ? [0,2,3,4,5,6,7,8] : [0,2,3,4,5,6,8];

    /// <summary>
    /// When no step is later, the result is 8, so Next(6, false) gives 8 and Next(8, true) stays at
    /// 8.
    /// </summary>
    public static int Next(int current, bool notificationsRequired) =>
        VisibleSteps(notificationsRequired).FirstOrDefault(step => step > current, 8);

    /// <summary>
    /// When no step is earlier, the result is the int default 0, so Previous(2, x) and Previous(0,
    /// x) both give 0.
    /// </summary>
    public static int Previous(int current, bool notificationsRequired) =>
        VisibleSteps(notificationsRequired).LastOrDefault(step => step < current);
}

public sealed class SetupStateService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string ApplicationDataDirectory { get; }
    public string SetupStatePath { get; }

    public SetupStateService(string? applicationDataDirectory = null)
    {
        ApplicationDataDirectory = string.IsNullOrWhiteSpace(applicationDataDirectory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WorkspaceAdminTools")
            : Path.GetFullPath(applicationDataDirectory);
        SetupStatePath = Path.Combine(ApplicationDataDirectory, "setup-complete.json");
    }

    public bool IsSetupComplete()
    {
        if (!File.Exists(SetupStatePath)) return false;
        try
        {
            string json = File.ReadAllText(SetupStatePath);
            // A file whose SetupCompleted is not true still counts as complete if it carries a
            // Completed property set to true. Unreadable or malformed files count as not complete.
            if (JsonSerializer.Deserialize<SetupState>(json, JsonOptions)?.SetupCompleted == true)
                return true;

            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("Completed", out JsonElement legacy) &&
                legacy.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    private bool HasConfiguredOrganization()
    {
        string path = Path.Combine(ApplicationDataDirectory, "organizations.json");
        if (!File.Exists(path)) return false;
        try
        {
            var document = JsonSerializer.Deserialize<Models.Organizations.OrganizationConfigurationDocument>(
                File.ReadAllText(path), JsonOptions);
            // Returns true only when at least one enabled organization passes validation with no
            // errors. A missing or unparsable file gives false.
            return document?.Organizations?.Any(organization => organization.IsEnabled &&
                Services.Organizations.OrganizationProfileValidator.Validate(organization).Count == 0) == true;
        }
        catch { return false; }
    }

    public async Task MarkSetupCompleteAsync(string setupMethod)
    {
        Services.Security.LocalStoragePermissions.RestrictDirectory(ApplicationDataDirectory);
        var state = new SetupState { SetupCompleted = true, SetupMethod = setupMethod, CompletedAt = DateTimeOffset.Now };
        // File.Create truncates an existing file, and permissions are narrowed after the stream is
        // closed.
        await using (FileStream stream = File.Create(SetupStatePath))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOptions);
        }
        Services.Security.LocalStoragePermissions.RestrictFile(SetupStatePath);
    }

    public void ResetSetupState()
    {
        if (File.Exists(SetupStatePath)) File.Delete(SetupStatePath);
    }
}

public sealed class SetupState
{
    public bool SetupCompleted { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
    public string SetupMethod { get; set; } = string.Empty;
}
