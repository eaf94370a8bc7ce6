/*
 * The update helper the app copies out and starts before it closes. It waits for the app to exit,
 * then either applies an incremental release (--manifest with the install, staging and
 * transaction folders) or runs a full installer (--setup). A failed incremental update whose
 * reason calls for it falls back to the manifest's full installer. The outcome goes to the
 * --result file the app reads on its next start, and the app is started again.
 */
using System.Diagnostics;
using System.Text.Json;
using Zalvivia.UpdateEngine;

namespace Zalvivia.Updater;

internal static class Program
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    internal static async Task<int> Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
        string? Option(string name) => options.TryGetValue(name, out var value) ? value : null;
        var log = Option("log");
        void Log(string line)
        {
            if (log is not null) File.AppendAllText(log, $"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
        }

        if (int.TryParse(Option("parent"), out var parent))
        {
            try { using var app = Process.GetProcessById(parent); await app.WaitForExitAsync(); }
            catch (ArgumentException) { }
        }

        string? error = null;
        try
        {
            if (Option("setup") is { } setup) await RunInstallerAsync(setup, Log);
            else await ApplyIncrementalAsync(Option("manifest")!, Option("install-root")!, Option("staging-root")!, Option("transaction-root")!, Log);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Log("Update failed: " + ex);
        }

        if (Option("result") is { } result)
        {
            await File.WriteAllTextAsync(result, JsonSerializer.Serialize(new
            {
                Success = error is null,
                TargetVersion = Option("version") ?? "",
                Error = error,
                InstallerLog = log is not null && File.Exists(log) ? await File.ReadAllTextAsync(log) : null,
                CompletedUtc = DateTime.UtcNow
            }));
        }
        if (Option("target") is { } target)
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            catch (Exception ex) { Log("Restart failed: " + ex.Message); }
        }
        return error is null ? 0 : 1;
    }

    private static async Task ApplyIncrementalAsync(string manifestPath, string installRoot, string stagingRoot, string transactionRoot, Action<string> log)
    {
        if (await IncrementalUpdater.RecoverAsync(installRoot, transactionRoot)) log("Rolled back an unfinished earlier update.");
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(await File.ReadAllTextAsync(manifestPath), Json)
                       ?? throw new InvalidDataException("Empty manifest.");
        using var http = new HttpClient();
        var authenticode = new AuthenticodeVerifier();
        var reason = FallbackReason.None;
        string? failure = null;
        try
        {
            var plan = await UpdatePlan.CreateAsync(manifest, installRoot);
            reason = FallbackReason.PayloadVerificationFailed;
            await new IncrementalUpdater(http, authenticode).DownloadAsync(manifest, plan, stagingRoot);
            reason = FallbackReason.ApplyFailed;
            var applied = await IncrementalUpdater.ApplyAsync(plan, installRoot, stagingRoot, transactionRoot, authenticodeVerifier: authenticode);
            if (applied.Success)
            {
                log($"Incremental update {manifest.AppVersion} applied: {plan.Items.Count(i => i.Action != PlanAction.None)} changes.");
                return;
            }
            failure = applied.Error;
        }
        catch (Exception ex)
        {
            if (reason == FallbackReason.None) reason = FallbackReason.ManifestInvalid;
            else if (ex is HttpRequestException) reason = FallbackReason.DownloadFailed;
            failure = ex.Message;
        }
        log($"fallback_reason={reason} detail={failure}");
        if (!FallbackPolicy.UseFullInstaller(reason) || manifest.FullInstaller is not { } full)
            throw new IOException(failure);

        Directory.CreateDirectory(stagingRoot);
        var setup = Path.Combine(stagingRoot, "ZalviviaSetup.exe");
        await using (var output = File.Create(setup))
        await using (var input = await http.GetStreamAsync(full.Url))
            await input.CopyToAsync(output);
        await FallbackPolicy.VerifyFullInstallerAsync(setup, full);
        await RunInstallerAsync(setup, log);
    }

    private static async Task RunInstallerAsync(string setup, Action<string> log)
    {
        using var installer = Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true })
                              ?? throw new IOException("Installer could not be started.");
        await installer.WaitForExitAsync();
        log($"Installer exit code {installer.ExitCode}.");
        if (installer.ExitCode != 0) throw new IOException($"Installer failed with exit code {installer.ExitCode}.");
    }
}
