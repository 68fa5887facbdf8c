/*
 * Collects every problem with an organization profile into a list of messages rather than stopping
 * at the first one, so an empty list means the profile passed. Validate checks the name and
 * domain, then runs checks specific to the Google API or GAM connector, then rejects custom
 * endpoints. The domain is normalized before its format checks.
 */
using System.Net.Mail;
using WorkspaceAdminTools.Core.Connectors;
using WorkspaceAdminTools.Models.Organizations;

namespace WorkspaceAdminTools.Services.Organizations;

/// <summary>Validates connector identity and endpoint settings before a profile can become active.</summary>
public static class OrganizationProfileValidator
{
    public static IReadOnlyList<string> Validate(OrganizationProfile profile)
    {
        // A null profile throws instead of producing an error list.
        ArgumentNullException.ThrowIfNull(profile);
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(profile.Name))
        {
            errors.Add("Organization name is required.");
        }

        if (string.IsNullOrWhiteSpace(profile.Domain))
        {
            errors.Add("Primary domain is required.");
        }

        // This runs even for a blank domain. In that case ValidatePrimaryDomain returns quietly,
        // so the "required" message is not reported twice.
        ValidatePrimaryDomain(profile.Domain, errors);

        switch (profile.ConnectorType)
        {
            case ConnectorType.GoogleApi:
                ValidateGoogleApi(profile, errors);
                break;
            case ConnectorType.Gam:
                ValidateGam(profile, errors);
                break;
            default:
                errors.Add("The selected connector type is not supported.");
                break;
        }

        ValidateEndpoints(profile, errors);

        return errors;
    }

    public static string NormalizeDomain(string? value)
    {
        var candidate = (value ?? string.Empty).Trim().TrimStart('@').TrimEnd('.').ToLowerInvariant();
        // Input containing whitespace skips IDN mapping and is returned as is, which lets
        // ValidatePrimaryDomain report the whitespace with its own message.
        if (candidate.Any(char.IsWhiteSpace))
        {
            return candidate;
        }

        try
        {
            // If GetAscii throws ArgumentException on input it cannot map, the unmapped candidate
            // is returned and the later checks judge it.
            return new System.Globalization.IdnMapping().GetAscii(candidate);
        }
        catch (ArgumentException)
        {
            return candidate;
        }
    }

    private static void ValidatePrimaryDomain(string? value, List<string> errors)
    {
        var domain = NormalizeDomain(value);
        // A blank domain has already been reported by Validate.
        if (string.IsNullOrWhiteSpace(domain))
        {
            return;
        }

        if (domain.Any(char.IsWhiteSpace))
        {
            errors.Add("Primary domain cannot contain spaces or other whitespace.");
            return;
        }

        if (domain.Contains("://", StringComparison.OrdinalIgnoreCase) || domain.Contains('/') || domain.Contains('\\') || domain.Contains('@'))
        {
            errors.Add("Enter only a domain such as example.com, not a URL or email address.");
            return;
        }

        // 253 is the DNS name length limit. Requiring a dot rejects single-label names such as
        // "localhost". CheckHostName returns IPv4 or IPv6 rather than Dns for IP addresses, so
        // those are rejected too.
        if (domain.Length > 253 || !domain.Contains('.') || Uri.CheckHostName(domain) != UriHostNameType.Dns)
        {
            errors.Add("Primary domain must be a valid DNS name such as example.com.");
        }
    }

    private static void ValidateGoogleApi(OrganizationProfile profile, List<string> errors)
    {
        // Either credential path satisfies this check, and neither path is checked for existence
        // here.
        if (string.IsNullOrWhiteSpace(profile.GoogleApi.CredentialsPath) &&
            string.IsNullOrWhiteSpace(profile.GoogleApi.PrimaryServiceAccountPath))
        {
            errors.Add("Select either a primary service-account JSON or legacy OAuth credentials JSON.");
        }

        var administratorEmail = profile.GoogleApi.AdministratorEmail?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(administratorEmail))
        {
            errors.Add("API administrator email is required for Google Directory and Reports impersonation.");
            return;
        }

        try
        {
            var address = new MailAddress(administratorEmail);
            if (!string.Equals(address.Address, administratorEmail, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("API administrator email must be a valid email address.");
            }
        }
        catch
        {
            // MailAddress throws on malformed input, and every exception here produces the same
            // message as the mismatch case.
            errors.Add("API administrator email must be a valid email address.");
        }
    }

    private static void ValidateGam(OrganizationProfile profile, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(profile.Gam.ExecutablePath))
        {
            errors.Add("The GAM executable path is required.");
        }
    }

    private static void ValidateEndpoints(OrganizationProfile profile, List<string> errors)
    {
        if (!profile.GoogleApi.UseCustomEndpoints)
        {
            return;
        }

        // Any profile with custom endpoints turned on fails, whatever its connector type.
        errors.Add("Custom Google API endpoints are not supported. Workspace Admin Tools only sends authenticated requests to Google's fixed service endpoints.");
    }
}
