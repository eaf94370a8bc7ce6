/*
 * Tests the incremental update engine end to end: planning against an install folder, downloading
 * payloads, verifying them, applying them with a journal and backup, recovering, and choosing or
 * checking a full installer. Most tests share the same path: UpdatePlan.CreateAsync, then
 * IncrementalUpdater.DownloadAsync into a staging folder, then ApplyAsync with a transaction
 * folder, and sometimes RecoverAsync on that same folder. Release builds a fresh install and
 * manifest for each call, and Serving answers payload URLs through a fake HttpMessageHandler.
 * RunUpdater drives the updater program's Main instead, against a loopback LocalServer. Every test
 * takes new folders from TestEnvironment, so tests share no files.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zalvivia.UpdateEngine;

namespace Zalvivia.Tests;

public class UpdateEngineTests
{
    /// <summary>Answers payload requests from a dictionary keyed by absolute URL, 404 otherwise.</summary>
    private sealed class PayloadHandler(Dictionary<string, Func<HttpResponseMessage>> routes) : HttpMessageHandler
    {
        /// <summary>
        /// Every requested URL is recorded, misses included, so a test can count download attempts.
        /// </summary>
        public readonly List<string> Requests = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!.AbsoluteUri);
            // Routes match on the exact absolute URI, so keys must be built the same way Serving
            // builds them.
            return Task.FromResult(routes.TryGetValue(request.RequestUri.AbsoluteUri, out var route)
                ? route() : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    private static HttpResponseMessage Ok(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    /// <summary>
    /// Size and lowercase hex SHA-256 come from the given content, so a download verifies only if
    /// it is byte-identical to it; BinaryPayloads passes the role "Binary" to turn on executable
    /// checks.
    /// </summary>
    private static ManifestFile Entry(string path, byte[] content, string role = "data") => new()
    {
        Path = path, Size = content.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(content)), Role = role
    };

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>An install folder with app.dll (old), keep.txt (current) and old.txt (to remove).</summary>
    private static (string Root, UpdateManifest Manifest) Release()
    {
        var root = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(root, "app.dll"), "old app");
        File.WriteAllText(Path.Combine(root, "keep.txt"), "same");
        File.WriteAllText(Path.Combine(root, "old.txt"), "obsolete");
        // The folder is built to give one case of each kind. app.dll differs ("old app" against
        // "new app"), so it is replaced. keep.txt already matches. lang/tr.json and Updater.exe
        // are missing, and old.txt is listed for removal.
        var manifest = new UpdateManifest
        {
            PayloadBaseUrl = "https://updates.example/2.1.0/",
            Files = [Entry("app.dll", Bytes("new app")), Entry("keep.txt", Bytes("same")), Entry("lang/tr.json", Bytes("{}")), Entry("Updater.exe", Bytes("new updater"))],
            Remove = ["old.txt"]
        };
        return (root, manifest);
    }

    private static PayloadHandler Serving(UpdateManifest manifest, params string[] texts)
    {
        var routes = new Dictionary<string, Func<HttpResponseMessage>>();
        foreach (var text in texts)
        {
            // The entry is found by hashing the text, so each served text must equal the content
            // of exactly one entry, or Single throws. "same" is never served because keep.txt
            // needs no download.
            var file = manifest.Files.Single(f => f.Sha256 == Convert.ToHexStringLower(SHA256.HashData(Bytes(text))));
            routes[manifest.PayloadBaseUrl + file.Path] = () => Ok(Bytes(text));
        }
        return new PayloadHandler(routes);
    }

    [Fact]
    public async Task Update_PlansDownloadsVerifiesAndApplies()
    {
        var (root, manifest) = Release();
        var work = TestEnvironment.NewFolder();
        var handler = Serving(manifest, "new app", "{}", "new updater");

        // The third argument names the running updater, and Updater.exe is then expected to be
        // planned as a deferred self-update.
        var plan = await UpdatePlan.CreateAsync(manifest, root, "updater.exe");
        // Items are expected in manifest order, followed by the removals.
        Assert.Equal(new[] { PlanAction.Replace, PlanAction.None, PlanAction.Add, PlanAction.DeferredSelfUpdate, PlanAction.Remove },
            plan.Items.Select(i => i.Action));
        // 20 bytes is "new app" (7) plus "{}" (2) plus "new updater" (11). keep.txt adds nothing,
        // and the deferred self-update payload is still counted.
        Assert.Equal(20, plan.DownloadBytes);

        await new IncrementalUpdater(new HttpClient(handler)).DownloadAsync(manifest, plan, Path.Combine(work, "staging"));
        // Apply reads the payloads from the same staging folder the download filled.
        var result = await IncrementalUpdater.ApplyAsync(plan, root, Path.Combine(work, "staging"), Path.Combine(work, "tx"));

        // The result means success, no rollback and no error.
        Assert.Equal(new ApplyResult(true, false, null), result);
        Assert.Equal("new app", File.ReadAllText(Path.Combine(root, "app.dll")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(root, "lang", "tr.json")));
        Assert.False(File.Exists(Path.Combine(root, "old.txt")));
        // The deferred self-update does not reach the install root; its verified payload stays in
        // staging, as the next assertion checks.
        Assert.False(File.Exists(Path.Combine(root, "Updater.exe")));
        Assert.Equal("new updater", File.ReadAllText(Path.Combine(work, "staging", "Updater.exe")));
        // A successful apply leaves a journal in the transaction folder marked as committed.
        Assert.True(JsonSerializer.Deserialize<IncrementalUpdater.JournalDocument>(File.ReadAllText(Path.Combine(work, "tx", "journal.json")))!.Committed);
        // With a committed journal, recovery has nothing to undo and returns false.
        Assert.False(await IncrementalUpdater.RecoverAsync(root, Path.Combine(work, "tx")));
    }

    private static async Task<(int Exit, string Root, JsonElement Result)> RunUpdater(Func<string, string> payload)
    {
        var (root, manifest) = Release();
        // The request path without its leading slash is the manifest path, so "/lang/tr.json" asks
        // payload for "lang/tr.json". With ranges off, every answer is a whole 200 body.
        using var server = new LocalServer(c => LocalServer.ServeAsync(c, Bytes(payload(c.Request.Url!.AbsolutePath[1..])), ranges: false));
        // The base URL is set before the manifest is written to disk, so the program downloads
        // from the loopback server.
        manifest.PayloadBaseUrl = server.BaseUrl;
        var work = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(work, "manifest.json"), JsonSerializer.Serialize(manifest));

        var exit = await Zalvivia.Updater.Program.Main(["--manifest", Path.Combine(work, "manifest.json"),
            "--install-root", root, "--staging-root", Path.Combine(work, "staging"), "--transaction-root", Path.Combine(work, "tx"),
            "--version", "2.1.0", "--log", Path.Combine(work, "log.txt"), "--result", Path.Combine(work, "result.json")]);
        // The program reports through a JSON result file as well as its exit code. The test reads
        // both.
        return (exit, root, JsonDocument.Parse(File.ReadAllText(Path.Combine(work, "result.json"))).RootElement);
    }

    [Fact]
    public async Task UpdaterHelper_AppliesTheReleaseAndReportsSuccess()
    {
        // keep.txt is not listed because its content already matches and it should not be fetched.
        var payloads = new Dictionary<string, string> { ["app.dll"] = "new app", ["lang/tr.json"] = "{}", ["Updater.exe"] = "new updater" };

        var (exit, root, result) = await RunUpdater(path => payloads[path]);

        Assert.Equal(0, exit);
        Assert.True(result.GetProperty("Success").GetBoolean());
        Assert.Equal("2.1.0", result.GetProperty("TargetVersion").GetString());
        Assert.Equal("new app", File.ReadAllText(Path.Combine(root, "app.dll")));
        // Unlike the direct ApplyAsync test, the full updater program ends with the new
        // Updater.exe in the install root.
        Assert.Equal("new updater", File.ReadAllText(Path.Combine(root, "Updater.exe")));
        Assert.False(File.Exists(Path.Combine(root, "old.txt")));
    }

    [Fact]
    public async Task UpdaterHelper_ReportsABadPayloadAndLeavesTheInstallAlone()
    {
        // Every payload comes back as "tampered", whose hash matches no manifest entry.
        var (exit, root, result) = await RunUpdater(_ => "tampered");

        Assert.Equal(1, exit);
        Assert.False(result.GetProperty("Success").GetBoolean());
        Assert.Contains("Payload verification failed", result.GetProperty("Error").GetString());
        // The installer log is expected to record the fallback reason as a key=value pair.
        Assert.Contains("fallback_reason=PayloadVerificationFailed", result.GetProperty("InstallerLog").GetString());
        // A failed verification must stop before apply, so the old app.dll stays.
        Assert.Equal("old app", File.ReadAllText(Path.Combine(root, "app.dll")));
    }

    /// <summary>Downloads the release, lets prepare see the transaction folder, then applies it.</summary>
    private static async Task<(string Root, string Tx, ApplyResult Result)> Apply(Func<PlanItem, bool>? failBefore, Action<string>? prepare = null)
    {
        var (root, manifest) = Release();
        var work = TestEnvironment.NewFolder();
        // No updater name is passed here, so no item is expected to be deferred as a self-update.
        var plan = await UpdatePlan.CreateAsync(manifest, root);
        await new IncrementalUpdater(new HttpClient(Serving(manifest, "new app", "{}", "new updater")))
            .DownloadAsync(manifest, plan, Path.Combine(work, "staging"));
        // prepare runs after the download and before apply, so it can put files into the
        // transaction folder that ApplyAsync will use.
        prepare?.Invoke(Path.Combine(work, "tx"));
        // failBefore is consulted per plan item; returning true injects a failure just before that
        // item is applied.
        var result = await IncrementalUpdater.ApplyAsync(plan, root, Path.Combine(work, "staging"), Path.Combine(work, "tx"), failBefore);
        return (root, Path.Combine(work, "tx"), result);
    }

    /// <summary>Applies the release with a failure injected before the removal.</summary>
    private static Task<(string Root, string Tx, ApplyResult Result)> FailedApply() => Apply(item => item.Action == PlanAction.Remove);

    [Fact]
    public async Task Apply_KeepsTheCommittedUpdate_WhenTheBackupCannotBeDeleted()
    {
        // chattr exists only on Linux; on other systems the test returns early and passes without
        // checking anything.
        if (!OperatingSystem.IsLinux()) return;
        // An immutable file keeps the backup folder from being deleted, even for root.
        var held = "";
        // The local function reads held when it is called, so the finally block clears the flag on
        // whichever file prepare created.
        void Chattr(string flag) => System.Diagnostics.Process.Start("chattr", [flag, held]).WaitForExit();
        try
        {
            var (root, _, result) = await Apply(null, tx =>
            {
                // The backup folder is created ahead of ApplyAsync, with an immutable file inside
                // it.
                held = Path.Combine(Directory.CreateDirectory(Path.Combine(tx, "backup")).FullName, "held.txt");
                File.WriteAllText(held, "");
                Chattr("+i");
            });

            // Failing to delete the backup after the commit must not turn a finished update into a
            // failure.
            Assert.Equal(new ApplyResult(true, false, null), result);
            Assert.Equal("new app", File.ReadAllText(Path.Combine(root, "app.dll")));
            Assert.False(File.Exists(Path.Combine(root, "old.txt")));
        }
        finally { Chattr("-i"); }
    }

    [Fact]
    public async Task FailedApply_RollsEveryChangeBack()
    {
        // The failure comes before the removal, after the replace and the adds have already run.
        var (root, _, result) = await FailedApply();

        Assert.False(result.Success);
        Assert.True(result.RolledBack);
        Assert.Equal("old app", File.ReadAllText(Path.Combine(root, "app.dll")));
        // Rollback must delete files the update added, as well as restore replaced ones.
        Assert.False(File.Exists(Path.Combine(root, "lang", "tr.json")));
        Assert.False(File.Exists(Path.Combine(root, "Updater.exe")));
        // old.txt was never removed because the failure came first.
        Assert.Equal("obsolete", File.ReadAllText(Path.Combine(root, "old.txt")));
    }

    [Fact]
    public async Task Recover_AfterAFailedApply_KeepsTheRestoredFiles()
    {
        var (root, tx, _) = await FailedApply();

        // Recovering after a rollback must not overwrite the restored files with staged or backup
        // copies.
        await IncrementalUpdater.RecoverAsync(root, tx);

        Assert.Equal("old app", File.ReadAllText(Path.Combine(root, "app.dll")));
    }

    [Fact]
    public async Task Recover_UndoesAnUncommittedJournal()
    {
        var root = TestEnvironment.NewFolder();
        var tx = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(root, "app.dll"), "half-written");
        File.WriteAllText(Path.Combine(root, "new.txt"), "added");
        // This builds by hand the state of an interrupted apply: a journal that is not committed,
        // app.dll overwritten with its original in backup, and new.txt added.
        Directory.CreateDirectory(Path.Combine(tx, "backup"));
        File.WriteAllText(Path.Combine(tx, "backup", "app.dll"), "original");
        // The first field is the committed flag, as read back in the first test. The entry flag is
        // true only for app.dll, which has a backup copy.
        File.WriteAllText(Path.Combine(tx, "journal.json"), JsonSerializer.Serialize(new IncrementalUpdater.JournalDocument(false,
            [new("app.dll", true, PlanAction.Replace), new("new.txt", false, PlanAction.Add)])));

        // RecoverAsync returns true when it undid something. Here that means restoring app.dll
        // from backup and deleting the added file.
        Assert.True(await IncrementalUpdater.RecoverAsync(root, tx));
        Assert.Equal("original", File.ReadAllText(Path.Combine(root, "app.dll")));
        Assert.False(File.Exists(Path.Combine(root, "new.txt")));
        // A second recovery finds nothing left to undo and leaves the restored file as it is.
        Assert.False(await IncrementalUpdater.RecoverAsync(root, tx));
        Assert.Equal("original", File.ReadAllText(Path.Combine(root, "app.dll")));
        // A transaction folder with no journal is not treated as an interrupted apply.
        Assert.False(await IncrementalUpdater.RecoverAsync(root, TestEnvironment.NewFolder()));
    }

    [Fact]
    public async Task Download_RetriesTransientFailures_AndGivesUpOnABadPayload()
    {
        var content = Bytes("payload");
        var manifest = new UpdateManifest { Files = [Entry("a.bin", content)] };
        // The entry's own Url is used, since this manifest sets no PayloadBaseUrl.
        manifest.Files[0].Url = "https://mirror.example/a.bin";
        var plan = await UpdatePlan.CreateAsync(manifest, TestEnvironment.NewFolder());
        var staging = TestEnvironment.NewFolder();
        var calls = 0;
        // The first call answers 502 Bad Gateway and every later call succeeds, so exactly one
        // retry is needed.
        var flaky = new PayloadHandler(new() { ["https://mirror.example/a.bin"] = () => ++calls == 1 ? new HttpResponseMessage(HttpStatusCode.BadGateway) : Ok(content) });

        await new IncrementalUpdater(new HttpClient(flaky)).DownloadAsync(manifest, plan, staging);
        Assert.Equal(2, calls);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(staging, "a.bin")));

        // "PAYLOAD" has the right length but the wrong hash.
        var corrupt = new PayloadHandler(new() { ["https://mirror.example/a.bin"] = () => Ok(Bytes("PAYLOAD")) });
        var empty = TestEnvironment.NewFolder();
        await Assert.ThrowsAsync<InvalidDataException>(() => new IncrementalUpdater(new HttpClient(corrupt)).DownloadAsync(manifest, plan, empty));
        // A hash mismatch is also retried: three requests in all before the InvalidDataException.
        Assert.Equal(3, corrupt.Requests.Count);
        // A rejected payload must leave nothing in the staging folder.
        Assert.Empty(Directory.GetFiles(empty));
    }

    /// <summary>
    /// This is the smallest header the structure check accepts. "MZ" sits at offset 0, and the
    /// e_lfanew field at 0x3C points to offset 64, where the "PE\0\0" signature sits. The remaining
    /// bytes are zero.
    /// </summary>
    private static byte[] MinimalPe()
    {
        var bytes = new byte[128];
        bytes[0] = (byte)'M'; bytes[1] = (byte)'Z';
        bytes[0x3C] = 64;
        "PE\0\0"u8.CopyTo(bytes.AsSpan(64));
        return bytes;
    }

    [Fact]
    public async Task BinaryPayloads_MustBeSignedExecutables()
    {
        var pe = MinimalPe();
        // The content's hash matches its entry, so the failure can only come from the Binary
        // role's executable check.
        var manifest = new UpdateManifest { PayloadBaseUrl = "https://updates.example/", Files = [Entry("tool.exe", Bytes("not a binary"), "Binary")] };
        var plan = await UpdatePlan.CreateAsync(manifest, TestEnvironment.NewFolder());
        var handler = new PayloadHandler(new() { ["https://updates.example/tool.exe"] = () => Ok(Bytes("not a binary")) });
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new IncrementalUpdater(new HttpClient(handler)).DownloadAsync(manifest, plan, TestEnvironment.NewFolder()));
        Assert.Contains("PE/MZ", error.Message);

        var path = Path.Combine(TestEnvironment.NewFolder(), "tool.exe");
        File.WriteAllBytes(path, pe);
        var signed = new ManifestFile { Path = "tool.exe", Publisher = "Zalvivia" };
        // Without an expected publisher, a valid PE passes even with no signature verifier.
        await CriticalFileVerifier.VerifyAsync(path, new ManifestFile { Path = "tool.exe" }, null);
        // Once a publisher is required, a missing verifier is a failure, as is a verifier that
        // rejects the file.
        await Assert.ThrowsAsync<InvalidDataException>(() => CriticalFileVerifier.VerifyAsync(path, signed, null));
        await Assert.ThrowsAsync<InvalidDataException>(() => CriticalFileVerifier.VerifyAsync(path, signed, new Publisher(false)));
        await CriticalFileVerifier.VerifyAsync(path, signed, new Publisher(true));
    }

    /// <summary>
    /// This stub returns a fixed answer and ignores both the path and the publisher name.
    /// </summary>
    private sealed class Publisher(bool valid) : IAuthenticodeVerifier
    {
        public Task<bool> VerifyAsync(string path, string expectedPublisher, CancellationToken token) => Task.FromResult(valid);
    }

    [Fact]
    public async Task Plan_RejectsMalformedEntriesAndEscapingPaths()
    {
        var root = TestEnvironment.NewFolder();
        var good = Entry("a.txt", Bytes("a"));
        // A malformed hash must be rejected while planning, before anything is downloaded.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePlan.CreateAsync(new UpdateManifest { Files = [new ManifestFile { Path = "a.txt", Sha256 = "abc" }] }, root));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePlan.CreateAsync(new UpdateManifest { Files = [Entry("../a.txt", Bytes("a"))] }, root));
        // Removal paths are checked as strictly as file paths; "C:evil" is a drive-relative path.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdatePlan.CreateAsync(new UpdateManifest { Files = [good], Remove = ["C:evil"] }, root));
        Assert.Throws<InvalidDataException>(() => SafePath.Resolve(root, "/etc/passwd"));
        // "sub/.." resolves to the install root itself, which is expected to be rejected as well.
        Assert.Throws<InvalidDataException>(() => SafePath.Resolve(root, "sub/.."));
        // Backslashes count as separators on every platform, so Windows-style manifest paths map
        // to nested folders here too.
        Assert.Equal(Path.Combine(root, "sub", "a.txt"), SafePath.Resolve(root, "sub\\a.txt"));
    }

    [Fact]
    public void Fallback_UsesTheFullInstallerOnlyForUnrecoverableReasons()
    {
        var incremental = new[] { FallbackReason.None, FallbackReason.DownloadFailed, FallbackReason.Cancelled };
        // Every enum value is checked, so a reason added later falls under the full installer
        // unless it joins this list of three.
        foreach (var reason in Enum.GetValues<FallbackReason>())
            Assert.Equal(!incremental.Contains(reason), FallbackPolicy.UseFullInstaller(reason));
    }

    [Fact]
    public async Task FullInstaller_IsCheckedForSizeStructureAndHash()
    {
        var pe = MinimalPe();
        var path = Path.Combine(TestEnvironment.NewFolder(), "setup.exe");
        File.WriteAllBytes(path, pe);
        // The hash here is uppercase hex, unlike Entry's lowercase, and is still expected to pass.
        var expected = new FullInstallerInfo { Size = pe.Length, Sha256 = Convert.ToHexString(SHA256.HashData(pe)) };

        await FallbackPolicy.VerifyFullInstallerAsync(path, expected);
        async Task<string> Failure(FullInstallerInfo info, string file) =>
            (await Assert.ThrowsAsync<InvalidDataException>(() => FallbackPolicy.VerifyFullInstallerAsync(file, info))).Message;
        Assert.Equal("Full installer size mismatch.", await Failure(new FullInstallerInfo { Size = 1, Sha256 = expected.Sha256 }, path));
        // A missing file is reported as a size mismatch.
        Assert.Equal("Full installer size mismatch.", await Failure(expected, path + ".missing"));
        Assert.Equal("Full installer SHA-256 mismatch.", await Failure(new FullInstallerInfo { Size = pe.Length, Sha256 = new string('0', 64) }, path));
        File.WriteAllBytes(path, new byte[pe.Length]);
        // An all-zero file of the right size also has the wrong hash, yet the structure failure is
        // reported. The checks therefore run in the order size, structure, hash.
        Assert.Equal("Full installer PE/MZ validation failed.", await Failure(expected, path));
    }
}
