/*
 * Data shapes for a release manifest: release fields, optional full-installer identity, per-file
 * entries and signature fields. Every property is settable with an initializer, so a value never
 * assigned when the object is filled keeps the default shown.
 */
namespace Zalvivia.UpdateEngine;
public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string AppVersion { get; set; } = "";
    public string MinUpdaterVersion { get; set; } = "1.1.0";
    public string ReleaseId { get; set; } = "";
    public DateTimeOffset TimestampUtc { get; set; }
    public string? PayloadBaseUrl { get; set; }
    public FullInstallerInfo? FullInstaller { get; set; }
    public List<ManifestFile> Files { get; set; } = [];
    public List<string> Remove { get; set; } = [];
    public string? Signature { get; set; }
    public string SignatureAlgorithm { get; set; } = "RSA-PSS-SHA256";
    public string KeyId { get; set; } = "zalvivia-release-2026-01";
}
public sealed class FullInstallerInfo
{
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string? FileVersion { get; set; }
}
public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// DownloadAsync and ApplyAsync give the "binary" and "critical-binary" roles, in any letter
    /// case, the extra CriticalFileVerifier check; the default "data" skips it.
    /// </summary>
    public string Role { get; set; } = "data";
    public string? Url { get; set; }
    public string? FileVersion { get; set; }
    public string? Publisher { get; set; }
}
