/*
 * Maps the running OS and architecture to an update platform and derives the exact package and
 * .sha256 names from version and platform. It then validates either a storage manifest
 * (ParseBoxManifest) or GitHub release JSON (ParseRelease). Both paths require a three-part stable
 * version newer than the current one, throwing UpdateRollbackException otherwise, and pin each
 * download URL to one expected location. ParseChecksum checks a fetched checksum file against the
 * chosen package name. Failed checks throw, mostly InvalidDataException, instead of returning a
 * partial result.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WorkspaceAdminTools.Services.Updates;

internal static partial class UpdateReleasePolicy
{
    internal const string EvtetixDownloadBase = "https://storage.googleapis.com/example-app-downloads/wat";
    /// <summary>
    /// The package cap is 1 GiB (1024³ bytes). MaximumChecksumBytes caps the checksum asset size
    /// and, in ParseChecksum, the checksum text length.
    /// </summary>
    internal const long MaximumPackageBytes = 1024L * 1024 * 1024;
    internal const long MaximumChecksumBytes = 512;

    /// <summary>
    /// Only x64 and Arm64 on macOS or Windows map to a platform. Any other combination throws
    /// PlatformNotSupportedException.
    /// </summary>
    internal static UpdatePlatform DetectCurrentPlatform()
    {
        Architecture architecture = RuntimeInformation.ProcessArchitecture;
        if (OperatingSystem.IsMacOS())
        {
            return architecture switch
            {
                Architecture.X64 => UpdatePlatform.MacIntel,
                Architecture.Arm64 => UpdatePlatform.MacAppleSilicon,
                _ => throw new PlatformNotSupportedException(
                    $"macOS {architecture} updates are not supported.")
            };
        }
        if (OperatingSystem.IsWindows())
        {
            return architecture switch
            {
                Architecture.X64 => UpdatePlatform.WindowsX64,
                Architecture.Arm64 => UpdatePlatform.WindowsArm64,
                _ => throw new PlatformNotSupportedException(
                    $"Windows {architecture} updates are not supported.")
            };
        }
        throw new PlatformNotSupportedException("Automatic updates are available only for supported macOS and Windows architectures.");
    }

    /// <summary>
    /// For example, version "2.4.1" on WindowsX64 gives
    /// "WorkspaceAdminTools-2.4.1-Windows-x64-Setup.exe". The version is inserted exactly as
    /// passed.
    /// </summary>
    internal static string GetAssetName(string version, UpdatePlatform platform)
    {
        return platform switch
        {
            UpdatePlatform.MacAppleSilicon => $"WorkspaceAdminTools-{version}-macOS-Apple-Silicon.dmg",
            UpdatePlatform.MacIntel => $"WorkspaceAdminTools-{version}-macOS-Intel.dmg",
            UpdatePlatform.WindowsX64 => $"WorkspaceAdminTools-{version}-Windows-x64-Setup.exe",
            UpdatePlatform.WindowsArm64 => $"WorkspaceAdminTools-{version}-Windows-ARM64-Setup.exe",
            _ => throw new ArgumentOutOfRangeException(nameof(platform))
        };
    }

    internal static ValidatedBoxUpdateManifest ParseBoxManifest(
        JsonElement root,
        string releaseRepository,
        UpdatePlatform platform,
        Version currentVersion)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The release manifest is malformed.");
        // schemaVersion must be the JSON number 1. A string "1" or a missing field is rejected.
        if (!root.TryGetProperty("schemaVersion", out JsonElement schema) ||
            !schema.TryGetInt32(out int schemaVersion) ||
            schemaVersion != 1)
            throw new InvalidDataException("The release manifest schema is not supported.");

        string product = GetRequiredString(root, "product");
        if (!string.Equals(product, "Workspace Admin Tools", StringComparison.Ordinal))
            throw new InvalidDataException("The release manifest is for a different product.");
        // Unlike ParseRelease, the manifest version is used without trimming, so "v2.4.1" fails
        // the stable-version check.
        string tag = GetRequiredString(root, "version");
        if (!TryParseStableVersion(tag, out Version? parsedVersion))
            throw new InvalidDataException("The release manifest version is not a supported stable version.");
        Version releaseVersion = parsedVersion!;
        // An equal or older version throws UpdateRollbackException, and its second argument
        // records whether the version was equal.
        if (releaseVersion <= currentVersion)
            throw new UpdateRollbackException(tag, releaseVersion == currentVersion);
        if (!root.TryGetProperty("packages", out JsonElement packages) ||
            packages.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The release manifest package map is missing or malformed.");
        string platformName = GetPlatformKey(platform);
        if (!packages.TryGetProperty(platformName, out JsonElement package) ||
            package.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException($"The release manifest does not contain a package for {platformName}.");

        // The package name is derived from version and platform, and the manifest must repeat it
        // exactly, so its file field cannot name some other file for this platform.
        string expectedName = GetAssetName(tag, platform);
        string fileName = GetRequiredString(package, "file");
        if (!string.Equals(fileName, expectedName, StringComparison.Ordinal) ||
            fileName.IndexOfAny(['/', '\\']) >= 0)
            throw new InvalidDataException("The release manifest package filename does not match the expected platform package.");
        // The size must be a JSON integer from 1 to MaximumPackageBytes.
        if (!package.TryGetProperty("sizeBytes", out JsonElement size) ||
            !size.TryGetInt64(out long sizeBytes) ||
            sizeBytes <= 0 || sizeBytes > MaximumPackageBytes)
            throw new InvalidDataException("The release manifest package size is missing or invalid.");
        Uri downloadUri = ParseManifestDownloadUri(
            GetRequiredString(package, "downloadUrl"),
            releaseRepository,
            tag,
            expectedName);
        // Lowercasing first lets uppercase hex pass. The stored result is exactly 64 lowercase hex
        // characters.
        string sha256 = GetRequiredString(package, "sha256").ToLowerInvariant();
        if (!Regex.IsMatch(sha256, @"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant))
            throw new InvalidDataException("The release manifest SHA-256 is malformed.");
        // The checksum file must be named after the package, for example
        // "WorkspaceAdminTools-2.4.1-macOS-Intel.dmg.sha256".
        string checksumName = GetRequiredString(package, "sha256File");
        if (!string.Equals(checksumName, expectedName + ".sha256", StringComparison.Ordinal))
            throw new InvalidDataException("The release manifest checksum filename is not bound to the selected package.");

        return new ValidatedBoxUpdateManifest(
            tag,
            releaseVersion,
            platformName,
            fileName,
            sizeBytes,
            downloadUri,
            sha256,
            checksumName);
    }

    /// <summary>
    /// These are the property names looked up in the manifest's packages object, one per platform.
    /// </summary>
    internal static string GetPlatformKey(UpdatePlatform platform)
    {
        return platform switch
        {
            UpdatePlatform.MacAppleSilicon => "macos-arm64",
            UpdatePlatform.MacIntel => "macos-x64",
            UpdatePlatform.WindowsX64 => "windows-x64",
            UpdatePlatform.WindowsArm64 => "windows-arm64",
            _ => throw new ArgumentOutOfRangeException(nameof(platform))
        };
    }

    internal static ValidatedUpdateRelease ParseRelease(
        JsonElement root,
        string repository,
        UpdatePlatform platform,
        Version currentVersion)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("GitHub returned malformed release metadata.");
        // Both flags must be present as JSON booleans. GetBoolean throws when either is missing
        // rather than treating it as false.
        if (GetBoolean(root, "draft") || GetBoolean(root, "prerelease"))
            throw new InvalidDataException("Draft or prerelease updates are not accepted by this release channel.");

        string tag = GetRequiredString(root, "tag_name");
        // Whitespace is trimmed and every leading v or V is removed, so "v1.4.0" becomes "1.4.0".
        // The raw tag is still used in the URL path checks, while the normalized one names the
        // assets.
        string normalizedTag = tag.Trim().TrimStart('v', 'V');
        if (!TryParseStableVersion(normalizedTag, out Version? parsedVersion))
            throw new InvalidDataException("The release tag is not a supported stable version.");
        Version releaseVersion = parsedVersion!;
        if (releaseVersion <= currentVersion)
            throw new UpdateRollbackException(normalizedTag, releaseVersion == currentVersion);

        Uri releasePage = ParseReleasePageUri(GetRequiredString(root, "html_url"), repository, tag);
        if (!root.TryGetProperty("assets", out JsonElement assetsElement) ||
            assetsElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("The release asset list is missing or malformed.");

        string packageName = GetAssetName(normalizedTag, platform);
        string checksumName = packageName + ".sha256";
        // Every asset is parsed, so one malformed asset anywhere in the list fails the whole
        // release, not only the two that are needed.
        var assets = assetsElement.EnumerateArray()
            .Select(asset => ParseAsset(asset, repository, tag))
            .ToList();
        // Exactly one package and one checksum asset must match by ordinal name, each within its
        // own size cap.
        ValidatedReleaseAsset package = GetExactlyOne(assets, packageName, MaximumPackageBytes);
        ValidatedReleaseAsset checksum = GetExactlyOne(assets, checksumName, MaximumChecksumBytes);
        return new ValidatedUpdateRelease(normalizedTag, releaseVersion, releasePage, package, checksum);
    }

    /// <summary>
    /// Accepts only a single line: 64 hex digits, two spaces, then the file name, with at most one
    /// trailing line break, e.g. "&lt;64 hex&gt;
    /// WorkspaceAdminTools-2.4.1-Windows-x64-Setup.exe\n". The length cap counts characters and is
    /// checked before the regex runs. The name must equal expectedFileName ordinally, and the hash
    /// is returned lowercase.
    /// </summary>
    internal static string ParseChecksum(string content, string expectedFileName)
    {
        if (string.IsNullOrWhiteSpace(content) || content.Length > MaximumChecksumBytes)
            throw new InvalidDataException("The SHA-256 checksum file is missing or malformed.");
        Match match = StrictChecksumLine().Match(content);
        if (!match.Success ||
            !string.Equals(match.Groups[2].Value, expectedFileName, StringComparison.Ordinal))
            throw new InvalidDataException("The SHA-256 checksum is not bound to the selected update package.");
        return match.Groups[1].Value.ToLowerInvariant();
    }

    internal static bool TryParseStableVersion(string text, out Version? version)
    {
        version = null;
        if (!StableVersion().IsMatch(text)) return false;
        if (!Version.TryParse(text, out var parsed)) return false;
        version = parsed;
        return true;
    }

    /// <summary>
    /// Names containing a slash or backslash, or equal to "." or "..", are refused. Here the size
    /// only has to be positive; the caps are applied later in GetExactlyOne.
    /// </summary>
    private static ValidatedReleaseAsset ParseAsset(JsonElement asset, string repository, string tag)
    {
        if (asset.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("A GitHub release asset is malformed.");
        string name = GetRequiredString(asset, "name");
        if (name.IndexOfAny(['/', '\\']) >= 0 || name is "." or "..")
            throw new InvalidDataException("A release asset name is unsafe.");
        if (!asset.TryGetProperty("size", out JsonElement size) ||
            !size.TryGetInt64(out long sizeBytes) || sizeBytes <= 0)
            throw new InvalidDataException($"Release asset '{name}' has an invalid size.");
        Uri downloadUri = ParseAssetUri(
            GetRequiredString(asset, "browser_download_url"), repository, tag, name);
        return new ValidatedReleaseAsset(name, downloadUri, sizeBytes);
    }

    private static ValidatedReleaseAsset GetExactlyOne(
        IEnumerable<ValidatedReleaseAsset> assets,
        string expectedName,
        long maximumBytes)
    {
        ValidatedReleaseAsset[] matches = assets
            .Where(asset => string.Equals(asset.Name, expectedName, StringComparison.Ordinal))
            .ToArray();
        // Zero matches and duplicates get distinct messages. A duplicated name is refused rather
        // than one copy being picked.
        if (matches.Length != 1)
            throw new InvalidDataException(matches.Length == 0
                ? $"Required release asset '{expectedName}' is missing."
                : $"Release asset '{expectedName}' is duplicated.");
        if (matches[0].Size > maximumBytes)
            throw new InvalidDataException($"Release asset '{expectedName}' exceeds the allowed size.");
        return matches[0];
    }

    private static Uri ParseManifestDownloadUri(
        string value, string releaseRepository, string version, string packageName)
    {
        Uri uri = ParseHttpsUri(value);
        // Checked on every manifest parse, yet the expected URL is built from EvtetixDownloadBase
        // and not from the repository.
        if (!Regex.IsMatch(releaseRepository, @"\A[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+\z",
            RegexOptions.CultureInvariant))
            throw new InvalidDataException("The release repository configuration is malformed.");
        // The check is an exact string comparison. For version "2.4.1" the URL must be
        // EvtetixDownloadBase followed by "/releases/2.4.1/" and the package name, with nothing
        // added or changed.
        string expected = $"{EvtetixDownloadBase}/releases/{version}/{packageName}";
        if (!string.Equals(uri.AbsoluteUri, expected, StringComparison.Ordinal))
            throw new InvalidDataException("The release manifest package URL does not belong to the Evtetix WAT release.");
        return uri;
    }

    private static Uri ParseReleasePageUri(string value, string repository, string tag)
    {
        Uri uri = ParseHttpsUri(value);
        // The host is compared ignoring case, and the path after percent-decoding must equal the
        // expected path exactly. An encoded path that decodes to the expected one is accepted; any
        // other path is not.
        string expectedPath = $"/{repository}/releases/tag/{tag}";
        if (!string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Uri.UnescapeDataString(uri.AbsolutePath), expectedPath, StringComparison.Ordinal))
            throw new InvalidDataException("The release page does not belong to the configured update repository.");
        return uri;
    }

    private static Uri ParseAssetUri(string value, string repository, string tag, string name)
    {
        Uri uri = ParseHttpsUri(value);
        // Uses the same rule as the release page, with the asset name as the last path segment,
        // e.g. "/owner/repo/releases/download/v1.4.0/<name>".
        string expectedPath = $"/{repository}/releases/download/{tag}/{name}";
        if (!string.Equals(uri.Host, "github.com", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Uri.UnescapeDataString(uri.AbsolutePath), expectedPath, StringComparison.Ordinal))
            throw new InvalidDataException($"Release asset '{name}' does not belong to the configured update release.");
        return uri;
    }

    private static Uri ParseHttpsUri(string value)
    {
        // Requires an absolute https URL with no user info, query or fragment. Relative strings
        // and other schemes throw.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException("Release metadata contains an unsafe download URL.");
        return uri;
    }

    private static string GetRequiredString(JsonElement element, string propertyName)
    {
        // A value that is not a JSON string, or that is empty or only whitespace, counts as
        // missing. Numbers are not converted.
        if (!element.TryGetProperty(propertyName, out JsonElement value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidDataException($"Release metadata field '{propertyName}' is missing or malformed.");
        return value.GetString()!;
    }

    private static bool GetBoolean(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value) ||
            value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new InvalidDataException($"Release metadata field '{propertyName}' is missing or malformed.");
        return value.GetBoolean();
    }

    /// <summary>
    /// Group 1 is the hash and group 2 is the file name. \A and \z anchor the whole content, so no
    /// other lines may follow.
    /// </summary>
    [GeneratedRegex(
        @"\A([0-9a-fA-F]{64})  ([^\r\n]+)\r?\n?\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex StrictChecksumLine();

    [GeneratedRegex(
        @"\A(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex StableVersion();
}

/// <summary>
/// Carries the rejected version text and whether it equals the current version, so a caller can
/// tell an up-to-date install apart from an older release.
/// </summary>
internal sealed class UpdateRollbackException : Exception
{
    public UpdateRollbackException(string version, bool sameVersion)
    {
        Version = version;
        SameVersion = sameVersion;
    }

    internal string Version { get; }
    internal bool SameVersion { get; }
}
