namespace WorkspaceAdminTools.Services.Security;

public sealed record ServiceAccountFileSecurityResult(
    bool IsValidServiceAccount,
    bool PermissionsAreRestricted,
    bool CanHarden,
    string Message);

/// <summary>
/// Checks that a service-account JSON file is a service account and that only its owner can read
/// or change it (no group or other bits on Unix). On Windows the file keeps the user profile's
/// ACLs, which this check accepts.
/// </summary>
public static class ServiceAccountFileSecurityService
{
    private const UnixFileMode GroupOrOther =
        UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
        UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;

    public static ServiceAccountFileSecurityResult Inspect(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new(false, false, false, "The service-account JSON file was not found.");
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            return new(false, false, false, "Service-account credentials cannot be links.");

        bool valid;
        try
        {
            var data = ManagedGoogleCredentialStore.Read(path);
            try { valid = ManagedGoogleCredentialStore.IsServiceAccount(data); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(data); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException)
        {
            return new(false, false, false, "The service-account JSON file could not be read: " + exception.Message);
        }

        if (!valid)
            return new(false, false, false, "The file is not a Google service-account JSON key (type \"service_account\" with a private key).");
        if (OperatingSystem.IsWindows())
            return new(true, true, false, "The service-account file is kept under the current user's Windows permissions.");

        var mode = File.GetUnixFileMode(path);
        return (mode & GroupOrOther) == 0
            ? new(true, true, false, "Only the current user can read or modify the service-account file.")
            : new(true, false, true, $"Other users on this computer can access the service-account file ({Convert.ToString((int)mode, 8)}).");
    }

    /// <summary>Restricts the file to its owner, then reports the state read back from disk.</summary>
    public static ServiceAccountFileSecurityResult Harden(string path)
    {
        try
        {
            LocalStoragePermissions.RestrictFile(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            var failed = Inspect(path);
            return failed with { PermissionsAreRestricted = false, Message = "The file permissions could not be restricted: " + exception.Message };
        }

        return Inspect(path);
    }

    /// <summary>
    /// Files in WAT-managed storage belong to the application and are restricted before the check;
    /// files elsewhere are only inspected, never changed.
    /// </summary>
    public static ServiceAccountFileSecurityResult EnsureSafeForUse(string path, bool managed) =>
        managed && File.Exists(path) ? Harden(path) : Inspect(path);
}
