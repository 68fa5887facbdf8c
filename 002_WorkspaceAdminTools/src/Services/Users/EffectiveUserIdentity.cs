namespace WorkspaceAdminTools.Services.Users;

/// <summary>Picks the identity text to show for a user or organization from several candidates.</summary>
public static class EffectiveUserIdentity
{
    /// <summary>The first value that is not null or blank, trimmed; empty when there is none.</summary>
    public static string FirstUseful(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
