/*
 * Scrubs secrets from text with four regex replacements applied in order: named key/value secrets,
 * bearer tokens, ya29.-prefixed tokens, then PEM private-key blocks. Null input yields an empty
 * string.
 */
using System.Text.RegularExpressions;

namespace WorkspaceAdminTools.Services.Security;

/// <summary>Redacts common credential patterns before diagnostics, reports, and endpoint errors leave the process.</summary>
public static partial class SensitiveDataSanitizer
{
    public static string Redact(string? value)
    {
        var result = value ?? string.Empty;
        // $1 keeps the key name and separator and replaces only the value, so "password": "abc"
        // becomes "password": [REDACTED], with the value's quotes removed too.
        result = NamedSecret().Replace(result, "$1[REDACTED]");
        result = BearerToken().Replace(result, "$1[REDACTED]");
        result = OAuthAccessToken().Replace(result, "[REDACTED]");
        result = PrivateKey().Replace(result, "[REDACTED PRIVATE KEY]");
        return result;
    }

    [GeneratedRegex("(?i)([\\\"]?(?:password|recoveryCode|access_token|refresh_token|id_token|client_secret|private_key)[\\\"]?\\s*(?::|=|\\s)\\s*)(\\\"(?:\\\\.|[^\\\"])*\\\"|'[^']*'|[^\\s,}]+)", RegexOptions.CultureInvariant)]
    private static partial Regex NamedSecret();

    /// <summary>
    /// A token shorter than 12 characters after bearer does not match and is left as is.
    /// </summary>
    [GeneratedRegex("(?i)(authorization\\s*:\\s*bearer\\s+|bearer\\s+)[A-Za-z0-9._~+/-]{12,}={0,2}", RegexOptions.CultureInvariant)]
    private static partial Regex BearerToken();

    [GeneratedRegex("\\bya29\\.[A-Za-z0-9_-]+", RegexOptions.CultureInvariant)]
    private static partial Regex OAuthAccessToken();

    [GeneratedRegex("-----BEGIN (?:RSA |EC |OPENSSH )?PRIVATE KEY-----[\\s\\S]*?-----END (?:RSA |EC |OPENSSH )?PRIVATE KEY-----", RegexOptions.CultureInvariant)]
    private static partial Regex PrivateKey();
}
