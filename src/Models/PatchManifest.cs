/*
 * Describes a published patch: client and launcher versions, the launcher blob, and one entry per
 * game file with hash, sizes, blob path and a critical flag. BuildCanonicalPayload flattens these
 * fields into one fixed-order string that sits beside the stored Signature.
 */
using System.Collections.Generic;
using System.Linq;

namespace CysaFen.Launcher.Models;

public sealed class PatchManifest
{
    public int FormatVersion { get; set; } = 1;
    public string ClientVersion { get; set; } = string.Empty;
    public string LauncherVersion { get; set; } = "1.0.0";
    public string MinimumLauncherVersion { get; set; } = "1.0.0";

    public string? LauncherBlobPath { get; set; }
    public string? LauncherSha256 { get; set; }
    public long LauncherSize { get; set; }
    public string CriticalBuildHash { get; set; } = string.Empty;
    public string BlobBaseUrl { get; set; } = string.Empty;
    public DateTime PublishedAtUtc { get; set; }
    public List<ManifestFileEntry> Files { get; set; } = [];
    public string Signature { get; set; } = string.Empty;

    /// <summary>
    /// Files are sorted by path ignoring case, so entries with distinct paths give the same string
    /// in any list order. Null launcher fields become empty, the date uses the round-trip format,
    /// and Signature and BlobBaseUrl are left out. Example entry: a.dll, size 10, hash ab,
    /// compressed 5, blob x, critical gives a.dll:10:ab:5:x:1.
    /// </summary>
    public string BuildCanonicalPayload()
    {
        var filePayload = Files.OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(f => $"{f.RelativePath}:{f.Size}:{f.Sha256}:{f.CompressedSize}:{f.BlobPath}:{(f.IsCritical ? 1 : 0)}");

        return $"v{FormatVersion}|{ClientVersion}|{LauncherVersion}|{MinimumLauncherVersion}|{LauncherBlobPath ?? string.Empty}|{LauncherSha256 ?? string.Empty}|{LauncherSize}|{CriticalBuildHash}|{PublishedAtUtc:O}|" + string.Join(";", filePayload);
    }
}

public sealed class ManifestFileEntry
{
    public string RelativePath { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
    public string BlobPath { get; set; } = string.Empty;
    public long CompressedSize { get; set; }
    public bool IsCritical { get; set; }
}
