/*
 * Locates the yt-dlp, ffmpeg, ffprobe and deno executables and can restore them by running a
 * PowerShell install script. Tool directories are scanned in a fixed order: the app's own tools
 * folder first, then two folders under LocalAppData. A file counts only if it passes a size floor
 * and a Windows PE header check. Each path property rescans disk on every read and falls back to
 * the bare tool name, which IsExecutableAvailable then looks up on PATH. EnsureVideoToolchainAsync
 * checks the tools, runs at most one repair at a time through a process-wide semaphore, and then
 * checks again.
 */
using System.Diagnostics;

namespace Zalvivia.Core.Services;

public static class ExternalToolLocator
{
    /// <summary>
    /// Allows one repair at a time in the process. Callers that wait re-check IsFullyBundled after
    /// entering, so a repair that already succeeded is not run again.
    /// </summary>
    private static readonly SemaphoreSlim RepairGate = new(1, 1);

    /// <summary>
    /// The tools folder under the app's base directory. It is both the first search location and
    /// the folder the repair script is told to fill.
    /// </summary>
    private static string PrimaryToolsDir => Path.Combine(AppContext.BaseDirectory, "tools");
    /// <summary>
    /// Yields directories in priority order. Callers apply Distinct case-insensitively, so a
    /// LocalAppData path equal to the primary one is scanned once. Both LocalAppData entries are
    /// skipped when that folder can't be resolved.
    /// </summary>
    private static IEnumerable<string> CandidateToolsDirs()
    {
        yield return PrimaryToolsDir;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(local))
        {
            yield return Path.Combine(local, "Zalvivia Download Manager", "tools");
            yield return Path.Combine(local, "Zalvivia", "tools");
        }
    }
    /// <summary>
    /// Each read scans the tool folders again and opens candidate files. The result is either the
    /// full path of a healthy copy or the bare name, e.g. "yt-dlp", to be found on PATH.
    /// </summary>
    public static string YtDlpPath => ResolveExe("yt-dlp.exe", "yt-dlp");
    public static string FfmpegPath => ResolveExe("ffmpeg.exe", "ffmpeg");
    public static string FfprobePath => ResolveExe("ffprobe.exe", "ffprobe");
    public static string DenoPath => ResolveExe("deno.exe", "deno");
    public static bool HasBundledYtDlp => FindHealthyManagedExecutable("yt-dlp.exe") is not null;
    public static bool HasBundledFfmpeg => FindHealthyManagedExecutable("ffmpeg.exe") is not null;
    public static bool HasBundledFfprobe => FindHealthyManagedExecutable("ffprobe.exe") is not null;
    public static bool HasBundledDeno => FindHealthyManagedExecutable("deno.exe") is not null;
    /// <summary>
    /// True only when a single directory holds healthy yt-dlp, ffmpeg and ffprobe together. Deno is
    /// not required, and copies spread across different directories don't count.
    /// </summary>
    public static bool IsFullyBundled => FindManagedToolchainDirectory() is not null;
    /// <summary>
    /// Returns the first directory where both ffmpeg and ffprobe pass the health check, so the pair
    /// always comes from the same folder; otherwise null.
    /// </summary>
    public static string? BundledFfmpegDirectory
    {
        get
        {
            foreach (var dir in CandidateToolsDirs().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (IsHealthyExecutable(Path.Combine(dir, "ffmpeg.exe"), "ffmpeg.exe") &&
                    IsHealthyExecutable(Path.Combine(dir, "ffprobe.exe"), "ffprobe.exe"))
                    return dir;
            }
            return null;
        }
    }

    /// <summary>
    /// Size floors below which a file is treated as not healthy: 5 MiB for yt-dlp and deno, and 10
    /// MiB for any other name, ffmpeg and ffprobe included.
    /// </summary>
    private static long MinimumExpectedLength(string fileName) =>
        fileName.Equals("yt-dlp.exe", StringComparison.OrdinalIgnoreCase) ? 5L * 1024 * 1024 :
        fileName.Equals("deno.exe", StringComparison.OrdinalIgnoreCase) ? 5L * 1024 * 1024 :
        10L * 1024 * 1024;

    /// <summary>
    /// Checks size and the MZ DOS signature, then follows the 4-byte PE header offset stored at
    /// 0x3C and requires the PE\0\0 signature there. Any I/O error, such as a locked or unreadable
    /// file, yields false instead of throwing.
    /// </summary>
    private static bool LooksLikeWindowsPe(string path, long minimumLength)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < minimumLength) return false;
            // Sharing ReadWrite and Delete lets the check open a file that another process is
            // still writing or replacing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z') return false;
            // The DOS header is 64 bytes, so a shorter file can't contain the offset field at
            // 0x3C.
            if (stream.Length < 64) return false;
            stream.Position = 0x3C;
            Span<byte> header = stackalloc byte[4];
            if (stream.Read(header) != header.Length) return false;
            var peOffset = BitConverter.ToInt32(header);
            // The offset must point past the DOS header and leave room for the 4-byte signature.
            // For example, 0x80 in a 6 MB file passes, while a negative or out-of-file value
            // fails.
            if (peOffset < 64 || peOffset > stream.Length - 4) return false;
            stream.Position = peOffset;
            return stream.ReadByte() == 'P' && stream.ReadByte() == 'E' && stream.ReadByte() == 0 && stream.ReadByte() == 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsHealthyExecutable(string path, string fileName) =>
        LooksLikeWindowsPe(path, MinimumExpectedLength(fileName));

    /// <summary>
    /// Returns the first healthy copy in search order, so a good file in the primary tools folder
    /// takes precedence over any copy in LocalAppData.
    /// </summary>
    private static string? FindHealthyManagedExecutable(string fileName)
    {
        foreach (var dir in CandidateToolsDirs().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var managed = Path.Combine(dir, fileName);
            if (IsHealthyExecutable(managed, fileName))
                return managed;
        }
        return null;
    }

    private static string? FindManagedToolchainDirectory()
    {
        foreach (var dir in CandidateToolsDirs().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (IsHealthyExecutable(Path.Combine(dir, "yt-dlp.exe"), "yt-dlp.exe") &&
                IsHealthyExecutable(Path.Combine(dir, "ffmpeg.exe"), "ffmpeg.exe") &&
                IsHealthyExecutable(Path.Combine(dir, "ffprobe.exe"), "ffprobe.exe"))
                return dir;
        }
        return null;
    }

    /// <summary>
    /// Rooted paths get the full health check. Bare names only need an existing .exe in some PATH
    /// entry: "ffmpeg" is tried as dir\ffmpeg.exe for each entry. Malformed PATH entries that make
    /// Path.Combine throw are skipped.
    /// </summary>
    public static bool IsExecutableAvailable(string resolvedPath)
    {
        if (Path.IsPathRooted(resolvedPath)) return IsHealthyExecutable(resolvedPath, Path.GetFileName(resolvedPath));
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir.Trim(), resolvedPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? resolvedPath : resolvedPath + ".exe");
                if (File.Exists(candidate)) return true;
            }
            catch { }
        }
        return false;
    }

    public static async Task<bool> EnsureVideoToolchainAsync(CancellationToken token = default)
    {
        // Deno is not part of this check. The repair's own result is ignored and availability is
        // evaluated again, so a copy found on PATH can still satisfy the second check.
        if (IsExecutableAvailable(YtDlpPath) && IsExecutableAvailable(FfmpegPath) && IsExecutableAvailable(FfprobePath)) return true;
        await TryRepairBundledToolsAsync(token);
        return IsExecutableAvailable(YtDlpPath) && IsExecutableAvailable(FfmpegPath) && IsExecutableAvailable(FfprobePath);
    }

    /// <summary>
    /// Portable/self-contained kurulumlar installer kancasını çalıştırmaz. Tool exe yoksa ilk video indirmesi sessizce
    /// eksik toolchain ile devam etmesin; install-tools.ps1 uygulamanın kendi tools klasörüne indirmeyi dener.
    /// Başarısız olursa çağıran mevcut PATH/bare lookup davranışını korur ve hatayı normal UI'da gösterebilir.
    /// </summary>
    public static async Task<bool> TryRepairBundledToolsAsync(CancellationToken token = default)
    {
        // Fast path that skips the semaphore. The same test is repeated after acquiring it,
        // because another caller may have finished a repair while this one waited.
        if (IsFullyBundled) return true;
        // The wait sits outside the try, so a cancelled wait never reaches the finally and never
        // releases a slot it didn't take.
        await RepairGate.WaitAsync(token);
        try
        {
            if (IsFullyBundled) return true;
            var script = FindInstallToolsScript();
            if (script is null)
            {
                Logger.Warn("Tools", "Self-heal atlandı: install-tools.ps1 bulunamadı.");
                return false;
            }
            // Creates the tools folder before launch so the script receives an existing target
            // directory.
            Directory.CreateDirectory(PrimaryToolsDir);
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList quotes each entry separately, so paths containing spaces reach the
            // script as single arguments.
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-ExecutionPolicy");
            psi.ArgumentList.Add("Bypass");
            psi.ArgumentList.Add("-File");
            psi.ArgumentList.Add(script);
            psi.ArgumentList.Add("-ToolsDir");
            psi.ArgumentList.Add(PrimaryToolsDir);

            using var proc = Process.Start(psi);
            if (proc is null) return false;
            // Both redirected streams are drained concurrently before waiting, so the child can't
            // stall on a full pipe buffer.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(token);
            var stderrTask = proc.StandardError.ReadToEndAsync(token);
            try { await proc.WaitForExitAsync(token); }
            catch (OperationCanceledException)
            {
                // install-tools geçici dosyaları exe'lerden önce siler; uygulama kapanırken işlemi bırakmak
                // kullanıcının son tool dosyalarını sahipsiz bırakabilir. Bu self-heal geçicidir, process ağacını öldür.
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
                // Rethrown after the kill so callers see the cancellation. The outer catch lets it
                // pass without logging, and the finally still releases the gate.
                throw;
            }
            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            // Success is judged by re-checking the files, not by the exit code. The exit code and
            // captured output are logged only when the toolchain is still incomplete.
            var ok = IsFullyBundled;
            Logger.Info("Tools", ok
                ? "Self-heal tamamlandı; video araçları sağlıklı."
                : $"Self-heal sonrası toolchain eksik. Exit={proc.ExitCode}; stderr={stderr.Trim()}; stdout={stdout.Trim()}");
            return ok;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Logger.Warn("Tools", "Self-heal başarısız: " + ex.Message);
            return false;
        }
        finally
        {
            RepairGate.Release();
        }
    }

    private static string? FindInstallToolsScript()
    {
        // Searches the base directory only, directly and in a Setup subfolder; its parents are not
        // searched, since another user may write there. The first existing path in that order wins.
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "install-tools.ps1"),
            Path.Combine(AppContext.BaseDirectory, "Setup", "install-tools.ps1")
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Önce paketle gelen tools/ klasöründeki exe; yoksa PATH'te çalıştırılabilir isme düş.</summary>
    private static string ResolveExe(string managedFileName, string pathFallbackName) =>
        FindHealthyManagedExecutable(managedFileName) ?? pathFallbackName;
}
