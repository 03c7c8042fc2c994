/*
 * Describes an available client update: latest version, full package URL and hash, download URL,
 * release notes, and an optional incremental package URL and hash.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jalnetia.Network.LegendPlatform;

public sealed record ClientUpdateInfo(
    string LatestVersion,
    string PackageUrl,
    string PackageSha256,
    string DownloadUrl,
    string ReleaseNotes,
    string? IncrementalPackageUrl = null,
    string? IncrementalPackageSha256 = null);
