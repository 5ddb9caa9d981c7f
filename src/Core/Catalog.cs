/*
 * The catalogue as a tree: folders made from the parts of the recordings' keys, in the order the
 * manifest first names them, and the recordings as leaves. Also the sums of a selection and the
 * rule that keeps every file inside the download folder.
 */
namespace Obrazo.Downloads.Core;

public sealed class CatalogNode(string key, string name, IReadOnlyDictionary<string, ManifestFile>? files)
{
    private readonly List<CatalogNode> _children = new();

    /// <summary>The path from the top, such as "Chumash/Bereishis"; the root's is empty.</summary>
    public string Key { get; } = key;
    public string Name { get; } = name;
    public bool IsRecording => files is not null;
    public IReadOnlyList<CatalogNode> Children => _children;

    /// <summary>A recording's file in each version (version id → file); a folder has none.</summary>
    public IReadOnlyDictionary<string, ManifestFile> Files { get; } = files ?? new Dictionary<string, ManifestFile>();

    /// <summary>The recordings at or under this node, in catalogue order.</summary>
    public IEnumerable<CatalogNode> Recordings() =>
        IsRecording ? [this] : _children.SelectMany(c => c.Recordings());

    internal CatalogNode Add(CatalogNode child)
    {
        _children.Add(child);
        return child;
    }
}

public static class CatalogTree
{
    public static CatalogNode Build(Manifest m)
    {
        var root = new CatalogNode("", "", null);
        var folders = new Dictionary<string, CatalogNode>(StringComparer.Ordinal) { [""] = root };
        foreach (var r in m.Recordings)
        {
            var parts = r.Key.Split('/');
            var parent = root;
            for (var i = 0; i < parts.Length - 1; i++)
            {
                var key = string.Join('/', parts[..(i + 1)]);
                if (!folders.TryGetValue(key, out var folder))
                    folders[key] = folder = parent.Add(new CatalogNode(key, parts[i], null));
                parent = folder;
            }
            parent.Add(new CatalogNode(r.Key, parts[^1], r.Files));
        }
        return root;
    }

    /// <summary>One file per given recording and version that it offers, in manifest order.</summary>
    public static IReadOnlyList<ManifestFile> Files(Manifest m, IEnumerable<CatalogNode> recordings,
        IReadOnlyList<string> versions)
    {
        var keys = recordings.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        return m.Recordings.Where(r => keys.Contains(r.Key))
            .SelectMany(r => versions.Select(v => r.Files.GetValueOrDefault(v)))
            .OfType<ManifestFile>().ToList();
    }
}

public readonly record struct Selection(int Files, long Bytes)
{
    /// <summary>Files whose size is not known count with no bytes.</summary>
    public static Selection Sum(IEnumerable<ManifestFile> files) =>
        files.Aggregate(new Selection(), (s, f) => new Selection(s.Files + 1, s.Bytes + (f.Size ?? 0)));
}

public static class SafePath
{
    /// <summary>The full path of <paramref name="relative"/> inside <paramref name="folder"/>.</summary>
    /// <exception cref="ArgumentException">The path is rooted or leads out of the folder.</exception>
    public static string Join(string folder, string relative)
    {
        if (Path.IsPathRooted(relative))
            throw new ArgumentException("rooted path: " + relative, nameof(relative));
        var root = Path.GetFullPath(folder);
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(root, StringComparison.Ordinal) || full.Length == root.Length)
            throw new ArgumentException("path outside the folder: " + relative, nameof(relative));
        return full;
    }
}
