namespace WorkspaceAdminTools.Services.Security;

/// <summary>An organization's Sensitive Users list and policy as just read from WAT.</summary>
internal sealed record SensitiveUserProtectionState(
    IReadOnlyList<string> Emails,
    bool Enabled,
    IReadOnlyList<string> RestrictedTasks);
