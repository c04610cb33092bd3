using System.Globalization;
using System.Text;
using System.Text.Json;

namespace VelriFen.Setup.Core;

/// <summary>
/// What one backup holds, saved as manifest.json in its folder.
/// </summary>
public sealed class BackupManifest
{
    public string Id { get; set; } = "";
    public string CreatedUtc { get; set; } = "";
    public string Reason { get; set; } = "";
    /// <summary>The recorder config folder the files came from; null for a watch-only backup.</summary>
    public string? SourceRoot { get; set; }
    /// <summary>Paths relative to SourceRoot, each copied under the backup's obs folder.</summary>
    public List<string> Files { get; set; } = new();
    public bool HasWatchSnapshot { get; set; }
    /// <summary>Whether Testicle's settings.ini existed when the snapshot was taken.</summary>
    public bool WatchFileExisted { get; set; }
}

/// <summary>
/// Backups under CompanionDir\backups, one folder per id, ordered by name. Each holds the
/// recorder's settings (the .ini files at the config root and the basic folder with its
/// profiles and scenes) under obs\, Testicle's settings.ini under watch\ when a snapshot was
/// added, and manifest.json. Restore copies the files back where they came from.
/// </summary>
public sealed class BackupStore
{
    private const string ManifestName = "manifest.json";

    private readonly SetupRoots _roots;
    private readonly Func<DateTimeOffset> _clock;

    public BackupStore(SetupRoots roots, Func<DateTimeOffset> clock)
    {
        _roots = roots;
        _clock = clock;
    }

    private string Folder => Path.Combine(_roots.CompanionDir, "backups");

    /// <summary>
    /// Copies the recorder's settings. Throws when the config folder is missing or a file cannot
    /// be copied, and then leaves no backup behind.
    /// </summary>
    public BackupManifest Create(string configRoot, string reason)
    {
        if (!Directory.Exists(configRoot))
        {
            throw new DirectoryNotFoundException("The recorder settings folder was not found: " + configRoot);
        }
        var files = Directory.EnumerateFiles(configRoot, "*.ini")
            .Concat(Directory.Exists(Path.Combine(configRoot, "basic"))
                ? Directory.EnumerateFiles(Path.Combine(configRoot, "basic"), "*", SearchOption.AllDirectories)
                : Enumerable.Empty<string>())
            .Select(file => Path.GetRelativePath(configRoot, file))
            .ToList();
        return Write(reason, configRoot, files);
    }

    /// <summary>
    /// Keeps a copy of one file as it is, such as a profile that could not be parsed. Returns
    /// where the copy went.
    /// </summary>
    public string BackupRawFile(string configRoot, string file, string reason)
    {
        var relative = Path.GetRelativePath(configRoot, file);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new ArgumentException("The file is outside the recorder settings folder: " + file, nameof(file));
        }
        var manifest = Write(reason, configRoot, new List<string> { relative });
        return Path.Combine(Folder, manifest.Id, "obs", relative);
    }

    /// <summary>
    /// A backup of Testicle's settings alone, taken before its watch folder is changed.
    /// </summary>
    public BackupManifest CreateWatchOnly(string reason)
    {
        var manifest = Write(reason, null, new List<string>());
        AddWatchSnapshot(manifest.Id);
        return manifest;
    }

    /// <summary>
    /// Adds Testicle's current settings.ini to an existing backup.
    /// </summary>
    public void AddWatchSnapshot(string id)
    {
        var manifest = Read(id) ?? throw new InvalidOperationException("Backup " + id + " was not found.");
        var source = TesticleWatch.FilePath(_roots);
        var target = Path.Combine(Folder, id, "watch", "settings.ini");
        manifest.WatchFileExisted = File.Exists(source);
        if (manifest.WatchFileExisted)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }
        manifest.HasWatchSnapshot = true;
        SaveManifest(Path.Combine(Folder, id), manifest);
    }

    public bool Exists(string id) => Read(id) != null;

    public string? SourceRoot(string id) => Read(id)?.SourceRoot;

    /// <summary>Newest first.</summary>
    public IReadOnlyList<BackupSummary> List()
    {
        if (!Directory.Exists(Folder)) return Array.Empty<BackupSummary>();
        return Directory.GetDirectories(Folder)
            .Select(Path.GetFileName)
            .OrderByDescending(name => name, StringComparer.Ordinal)
            .Select(name => Read(name!))
            .Where(manifest => manifest != null)
            .Select(manifest => new BackupSummary
            {
                Id = manifest!.Id,
                CreatedUtc = manifest.CreatedUtc,
                Reason = manifest.Reason,
                FileCount = manifest.Files.Count,
                HasWatchSnapshot = manifest.HasWatchSnapshot,
            })
            .ToList();
    }

    /// <summary>
    /// Puts the recorder's files back byte for byte; Testicle's settings.ini only when includeWatch
    /// is set and the backup has a snapshot of it.
    /// </summary>
    public RestoreResult Restore(string id, bool includeWatch = false)
    {
        var manifest = Read(id);
        if (manifest == null)
        {
            return RestoreResult.Fail("Backup " + id + " was not found.", "not-found");
        }
        var folder = Path.Combine(Folder, manifest.Id);
        if (manifest.Files.Count > 0 && string.IsNullOrWhiteSpace(manifest.SourceRoot))
        {
            return RestoreResult.Fail("Backup " + id + " does not say where its files came from.", "not-found");
        }
        foreach (var relative in manifest.Files)
        {
            var target = Path.Combine(manifest.SourceRoot!, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(folder, "obs", relative), target, overwrite: true);
        }
        var watchRestored = includeWatch && manifest.HasWatchSnapshot;
        if (watchRestored)
        {
            var target = TesticleWatch.FilePath(_roots);
            if (manifest.WatchFileExisted)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(folder, "watch", "settings.ini"), target, overwrite: true);
            }
            else if (File.Exists(target))
            {
                File.Delete(target);
            }
        }
        return new RestoreResult
        {
            Ok = true,
            Message = "Restored " + manifest.Files.Count.ToString(CultureInfo.InvariantCulture)
                + " recorder files from the backup taken " + manifest.CreatedUtc + "."
                + (watchRestored ? " Testicle's watch folder was restored too." : ""),
        };
    }

    private BackupManifest Write(string reason, string? sourceRoot, List<string> files)
    {
        var now = _clock().ToUniversalTime();
        var stamp = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var id = stamp;
        for (var n = 2; Directory.Exists(Path.Combine(Folder, id)); n++)
        {
            id = stamp + "-" + n.ToString("00", CultureInfo.InvariantCulture);
        }
        var manifest = new BackupManifest
        {
            Id = id,
            CreatedUtc = now.ToString("o", CultureInfo.InvariantCulture),
            Reason = reason,
            SourceRoot = sourceRoot,
            Files = files,
        };
        // Filled beside the final name and moved into place, so a failed copy leaves no backup.
        var partial = Path.Combine(Folder, id + ".partial");
        try
        {
            foreach (var relative in files)
            {
                var target = Path.Combine(partial, "obs", relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(sourceRoot!, relative), target);
            }
            SaveManifest(partial, manifest);
            Directory.Move(partial, Path.Combine(Folder, id));
        }
        catch
        {
            if (Directory.Exists(partial)) Directory.Delete(partial, recursive: true);
            throw;
        }
        return manifest;
    }

    /// <summary>Null for an id that is not a backup folder with a readable manifest.</summary>
    private BackupManifest? Read(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id is "." or ".." || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || id.Contains('\\') || id.Contains('/'))
        {
            return null;
        }
        var path = Path.Combine(Folder, id, ManifestName);
        if (!File.Exists(path)) return null;
        try
        {
            var manifest = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(path), Json);
            return manifest != null && manifest.Id == id ? manifest : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void SaveManifest(string folder, BackupManifest manifest)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, ManifestName), JsonSerializer.Serialize(manifest, Json), new UTF8Encoding(false));
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}
