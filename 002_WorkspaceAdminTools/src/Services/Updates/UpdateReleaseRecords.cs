/*
 * Immutable records holding update data: a downloadable asset, a per-platform package manifest
 * with SHA-256 details, and a release pairing package and checksum assets.
 */
using System;

namespace WorkspaceAdminTools.Services.Updates;

internal sealed record ValidatedReleaseAsset
(
    string Name,
    Uri DownloadUri,
    long Size
);

/// <summary>
/// As records, two instances compare equal when all their fields match.
/// </summary>
internal sealed record ValidatedBoxUpdateManifest
(
    string VersionText,
    Version Version,
    string PlatformKey,
    string PackageName,
    long PackageSize,
    Uri DownloadUri,
    string Sha256,
    string Sha256FileName
);

internal sealed record ValidatedUpdateRelease
(
    string VersionText,
    Version Version,
    Uri ReleaseUri,
    ValidatedReleaseAsset Package,
    ValidatedReleaseAsset Checksum
);
