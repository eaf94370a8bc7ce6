/*
 * Extra checks for files whose manifest role is a binary: a PE/MZ header, the FileVersion the
 * manifest names, and the Authenticode publisher when one is named. A named publisher with no
 * verifier fails, so an unchecked signature never passes.
 */
namespace Zalvivia.UpdateEngine;

/// <summary>Checks a file's Authenticode signature and that it was signed by the publisher.</summary>
public interface IAuthenticodeVerifier
{
    Task<bool> VerifyAsync(string path, string expectedPublisher, CancellationToken token);
}

public static class CriticalFileVerifier
{
    /// <exception cref="InvalidDataException">A check failed.</exception>
    public static async Task VerifyAsync(string path, ManifestFile file, IAuthenticodeVerifier? authenticode, CancellationToken token = default)
    {
        if (!Hashing.IsPortableExecutable(path))
            throw new InvalidDataException("Binary PE/MZ validation failed: " + file.Path);
        if (!string.IsNullOrWhiteSpace(file.FileVersion) &&
            !string.Equals(Hashing.FileVersion(path), Version.Parse(file.FileVersion).ToString(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Binary FileVersion mismatch: " + file.Path);
        if (!string.IsNullOrWhiteSpace(file.Publisher) &&
            (authenticode is null || !await authenticode.VerifyAsync(path, file.Publisher, token)))
            throw new InvalidDataException("Authenticode publisher verification failed: " + file.Path);
    }
}
