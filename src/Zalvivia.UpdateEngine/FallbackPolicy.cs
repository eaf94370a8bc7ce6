/*
 * Decides from a failure reason whether to switch to the full installer, and checks a downloaded
 * installer against its manifest entry before use. The checks run cheapest first and stop at the
 * first mismatch with an InvalidDataException.
 */
namespace Zalvivia.UpdateEngine;

public static class FallbackPolicy
{
    /// <summary>
    /// True for exactly the eight reasons listed; any reason not listed returns false and keeps the
    /// incremental path.
    /// </summary>
    public static bool UseFullInstaller(FallbackReason reason)
        => reason is FallbackReason.ManifestInvalid or FallbackReason.SignatureInvalid or FallbackReason.PreconditionFailed
            or FallbackReason.PayloadVerificationFailed or FallbackReason.ApplyFailed or FallbackReason.PostApplyVerificationFailed
            or FallbackReason.SelfUpdateFailed or FallbackReason.UnknownUpdateError;

    /// <summary>Verifies the selected bootstrapper against its manifest identity.</summary>
    /// <exception cref="InvalidDataException">The executable does not match the expected size, PE/MZ structure, SHA-256, or FileVersion.</exception>
    public static async Task VerifyFullInstallerAsync(string path, FullInstallerInfo expected, CancellationToken token = default)
    {
        if (!File.Exists(path)) throw new InvalidDataException("Full installer size mismatch.");
        // Size is compared before hashing, so a truncated or oversized file is rejected without
        // reading it all.
        if (new FileInfo(path).Length != expected.Size) throw new InvalidDataException("Full installer size mismatch.");
        if (!Hashing.IsPortableExecutable(path)) throw new InvalidDataException("Full installer PE/MZ validation failed.");
        if (!string.Equals(await Hashing.Sha256Async(path, token), expected.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Full installer SHA-256 mismatch.");
        // Skipped when the manifest gives no version; otherwise Version.Parse normalizes the
        // expected string, so "01.2.0" is compared as "1.2.0", and an unparsable value throws
        // instead of mismatching.
        if (!string.IsNullOrWhiteSpace(expected.FileVersion) &&
            !string.Equals(Hashing.FileVersion(path), Version.Parse(expected.FileVersion).ToString(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Full installer FileVersion mismatch.");
    }
}
