/*
 * Startup self-check for the demo. It throws InvalidOperationException at the first failed check
 * and resets the demo runtime only after every check passes.
 */
namespace WorkspaceAdminTools.Services.Demo;

public static class DemoExperienceSelfTest
{
    public static void Run()
    {
        DemoIsolationGate.AssertActive();
        var organizations = DemoOrganizationCatalog.GetProfiles();
        // Exactly two profiles are required, in this order: demo.example first, then
        // demo2.example.
        if (organizations.Count != 2 ||
            organizations[0].Domain != "demo.example" ||
            organizations[1].Domain != "demo2.example")
        {
            throw new InvalidOperationException("Synthetic Demo organizations are invalid.");
        }
        // Starting as Owner on the first domain should fill the synthetic directory; fewer than 10
        // users fails.
        DemoModeRuntime.Start("Owner", organizations[0].Domain);
        if (DemoModeRuntime.Current.Users.Count < 10)
            throw new InvalidOperationException("Synthetic Demo user directory is not populated.");
        var plaintext = System.Text.Encoding.UTF8.GetBytes("demo encrypted package self-test");
        var encrypted = DemoEncryptedPackageService.EncryptForSelfTest(plaintext);
        // Fails if the plaintext bytes appear as one contiguous run anywhere in the ciphertext.
        if (encrypted.AsSpan().IndexOf(plaintext) >= 0)
            throw new InvalidOperationException("Demo export ciphertext unexpectedly contains plaintext.");
        var decrypted = DemoEncryptedPackageService.DecryptForSelfTest(encrypted);
        if (!plaintext.SequenceEqual(decrypted))
            throw new InvalidOperationException("Demo encrypted package round-trip failed.");
        DemoModeRuntime.Reset();
    }
}
