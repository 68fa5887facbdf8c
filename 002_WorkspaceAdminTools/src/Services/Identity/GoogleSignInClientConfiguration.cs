using WorkspaceAdminTools.Services.Security;

namespace WorkspaceAdminTools.Services.Identity;

/// <summary>
/// The Google OAuth desktop client (client_secret JSON) that Workspace Admin Tools signs in with.
/// It is read from "google-signin-client.json" beside the program, or else from the application
/// data folder.
/// </summary>
public static class GoogleSignInClientConfiguration
{
    public const string FileName = "google-signin-client.json";

    public static Stream Open()
    {
        foreach (var path in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, FileName),
                     Path.Combine(LocalStoragePermissions.ApplicationDataDirectory, FileName)
                 })
        {
            if (File.Exists(path)) return File.OpenRead(path);
        }

        throw new InvalidOperationException(
            $"The Google sign-in client configuration ({FileName}) was not found beside the program or in the application data folder.");
    }
}
