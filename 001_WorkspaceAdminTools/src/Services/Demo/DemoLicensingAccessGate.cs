/*
 * Unlocks license-related demo roles with a PIN. The PIN is checked by a remote endpoint, and the
 * unlocked state is kept in a static property for the rest of the process.
 */
using System.Net.Http.Json;

namespace WorkspaceAdminTools.Services.Demo;

internal static class DemoLicensingAccessGate
{
    private sealed record DemoPinVerification(bool Valid);

    private static readonly Uri Endpoint = new(
        "https://licensing-api.example/api/demo/licensing-pin/");

    public static bool IsUnlocked { get; private set; }

    /// <summary>
    /// True only for a role containing "License" in any case, and only while the gate is not
    /// unlocked.
    /// </summary>
    public static bool RequiresUnlock(string role)
    {
        return !IsUnlocked && !string.IsNullOrWhiteSpace(role) && role.Contains("License", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<bool> TryUnlockAsync(string pin)
    {
        using var client = CreateClient();
        // The relative "verify" resolves against the base address, which ends in a slash, to
        // .../licensing-pin/verify.
        using var response = await client.PostAsJsonAsync("verify", new { pin });
        // A non-success status returns false and leaves IsUnlocked as it was.
        if (!response.IsSuccessStatusCode) return false;

        var verification = await response.Content.ReadFromJsonAsync<DemoPinVerification>();
        // Each successful response overwrites the flag, so a later invalid PIN locks the gate
        // again.
        IsUnlocked = verification?.Valid == true;
        return IsUnlocked;
    }

    private static HttpClient CreateClient()
    {
        // UseProxy is false, so this handler connects directly and ignores any default proxy.
        return new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            BaseAddress = Endpoint,
            Timeout = TimeSpan.FromSeconds(15)
        };
    }
}
