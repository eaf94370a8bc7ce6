/*
 * What an update does to each file: a plan compares every manifest entry with the file installed
 * under the same relative path and lists the files to add or replace, those the manifest asks to
 * remove, and the ones already current. The updater's own file is marked for a deferred self
 * update instead of a replace.
 */
namespace Zalvivia.UpdateEngine;

public enum PlanAction { None, Add, Replace, Remove, DeferredSelfUpdate }

public sealed record PlanItem(string RelativePath, string FullPath, PlanAction Action, ManifestFile File);

public sealed class UpdatePlan
{
    public UpdatePlan(List<PlanItem> items)
    {
        Items = items;
        Downloads = items.Where(x => x.Action is PlanAction.Add or PlanAction.Replace or PlanAction.DeferredSelfUpdate).ToList();
        DownloadBytes = Downloads.Sum(x => x.File.Size);
    }

    public IReadOnlyList<PlanItem> Items { get; }
    /// <summary>Files to fetch into staging, in manifest order.</summary>
    public IReadOnlyList<PlanItem> Downloads { get; }
    public long DownloadBytes { get; }

    /// <exception cref="InvalidDataException">A path leaves the install root or an entry is malformed.</exception>
    public static async Task<UpdatePlan> CreateAsync(UpdateManifest manifest, string installRoot, string? selfRelativePath = null, CancellationToken token = default)
    {
        var items = new List<PlanItem>();
        foreach (var file in manifest.Files)
        {
            if (file.Size < 0 || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid manifest entry: " + file.Path);
            var target = SafePath.Resolve(installRoot, file.Path);
            var current = File.Exists(target)
                          && new FileInfo(target).Length == file.Size
                          && string.Equals(await Hashing.Sha256Async(target, token), file.Sha256, StringComparison.OrdinalIgnoreCase);
            var action = current ? PlanAction.None
                : string.Equals(file.Path, selfRelativePath, StringComparison.OrdinalIgnoreCase) ? PlanAction.DeferredSelfUpdate
                : File.Exists(target) ? PlanAction.Replace : PlanAction.Add;
            items.Add(new PlanItem(file.Path, target, action, file));
        }
        foreach (var path in manifest.Remove)
            items.Add(new PlanItem(path, SafePath.Resolve(installRoot, path), PlanAction.Remove, new ManifestFile { Path = path }));
        return new UpdatePlan(items);
    }
}
