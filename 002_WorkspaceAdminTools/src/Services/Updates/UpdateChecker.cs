/*
 * Immutable records: one carries the outcome of an update check, the other describes a release
 * channel and its allowed manifest host suffixes.
 */
using System;
using System.Collections.Generic;

namespace WorkspaceAdminTools.Services.Updates;

/// <summary>
/// DownloadedPath and ReleaseUrl default to null, so callers may omit them.
/// </summary>
public sealed record UpdateCheckResult(
    bool UpdateAvailable,
    string CurrentVersion, string LatestVersion, string Message,
    string? DownloadedPath = null, string? ReleaseUrl = null);

internal sealed record ReleaseChannelConfiguration(
    int SchemaVersion, Uri ManifestUri, string ReleaseRepository,
    IReadOnlyList<string> AllowedManifestHostSuffixes);
