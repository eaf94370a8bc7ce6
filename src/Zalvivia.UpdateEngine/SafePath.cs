/*
 * Keeps manifest paths inside the folders they name: a relative path may not be rooted, hold a
 * colon or climb out of its root, and the updater's own folders may not be links elsewhere.
 */
namespace Zalvivia.UpdateEngine;

public static class SafePath
{
    /// <exception cref="IOException">The folder is a junction or symbolic link.</exception>
    public static void EnsureOwnedDirectory(string path)
    {
        var info = Directory.CreateDirectory(path);
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Refusing linked directory: " + path);
    }

    /// <exception cref="InvalidDataException">The path is empty, rooted or leaves the root.</exception>
    public static string Resolve(string root, string relativePath)
    {
        var normalized = (relativePath ?? "").Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized) || normalized.Contains(':'))
            throw new InvalidDataException("Unsafe relative path: " + relativePath);
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, normalized));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) || full.Length == fullRoot.Length)
            throw new InvalidDataException("Unsafe relative path: " + relativePath);
        return full;
    }
}
