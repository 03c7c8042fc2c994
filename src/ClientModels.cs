/*
 * Carries an update check's result, with tests of whether each package's URL and SHA-256 hash are
 * usable, plus a download progress snapshot.
 */
using System;
using System.Linq;

namespace Jalnetia.Network.LegendPlatform;

public sealed record ClientUpdateResult(
    bool UpdateAvailable,
    string LatestVersion,
    string PackageUrl,
    string PackageSha256,
    string DownloadUrl,
    string ReleaseNotes,
    string IncrementalPackageUrl,
    string IncrementalPackageSha256)
{
    /// <summary>
    /// True only for an absolute http or https URL and a hash of exactly 64 hex digits once
    /// whitespace and hyphens are removed, so hyphen-grouped hashes pass but a 63-digit or non-hex
    /// hash fails.
    /// </summary>
    public bool HasIncrementalPackage => Uri.TryCreate(IncrementalPackageUrl, UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https"
        && IncrementalPackageSha256 is not null
        && IncrementalPackageSha256.Where(c => !char.IsWhiteSpace(c) && c != '-').Count() == 64
        && IncrementalPackageSha256.Where(c => !char.IsWhiteSpace(c) && c != '-').All(Uri.IsHexDigit);

    /// <summary>
    /// Applies the same test to the full package's URL and hash.
    /// </summary>
    public bool HasFullPackage => Uri.TryCreate(PackageUrl, UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https"
        && PackageSha256 is not null
        && PackageSha256.Where(c => !char.IsWhiteSpace(c) && c != '-').Count() == 64
        && PackageSha256.Where(c => !char.IsWhiteSpace(c) && c != '-').All(Uri.IsHexDigit);
}

/// <summary>
/// Only Status is required; the counts and rate default to zero and TotalBytes to null.
/// </summary>
public sealed record ClientUpdateProgress(
    string Status,
    long BytesReceived = 0,
    long? TotalBytes = null,
    double BytesPerSecond = 0,
    string PackageType = "完整包");
