/*
 * Keeps a JSON snapshot of the DockState and geometry keys from the recorder's user.ini in the
 * companion folder, and checks the live file against it. CaptureFirst and TryAdoptPriorBackup
 * create that snapshot only while none exists: the first takes it from the live file, the second
 * from a backup folder's copy. Drifted and RestoreIfDrifted then compare the live DockState values
 * with the snapshot. When the snapshot, the ini or a DockState key is missing, each public method
 * returns false or null and writes nothing.
 */
using System.Text;
using System.Text.Json;

namespace VelriFen.Setup.Core;

// Recorder user.ini DockState/geometry.
//
// Bad dock state can make OBS crash on startup, before VelriFen runs.
// We snapshot the layout before writing, and can put it back when it has
// drifted from that snapshot.
public static class DockLayout
{
    public const string SnapshotFile = "dock-layout.json";

    public static string SnapshotPath(SetupRoots roots)
        => Path.Combine(roots.CompanionDir, SnapshotFile);

    // True when we captured the pre-setup layout for the first time.
    public static bool CaptureFirst(SetupRoots roots, string? configRoot)
    {
        // An existing snapshot is never overwritten here, so the first layout captured is the one
        // kept.
        if (File.Exists(SnapshotPath(roots))) return false;
        var ini = UserIni(configRoot);
        if (ini is null || !File.Exists(ini)) return false;
        var keys = ReadKeys(ini);
        // A user.ini with no DockState key, or one that failed to load and so reads as empty,
        // produces no snapshot.
        if (!keys.Exists(IsDockState)) return false;
        WriteSnapshot(roots, keys);
        return true;
    }

    // When no snapshot exists yet, adopt one from the backup folders: the sample
    // just before the latest dock change among them, or, when all agree, the
    // newest one if it differs from the current layout. Returns the backup id.
    public static string? TryAdoptPriorBackup(SetupRoots roots, string? configRoot)
    {
        if (File.Exists(SnapshotPath(roots))) return null;
        var ini = UserIni(configRoot);
        if (ini is null || !File.Exists(ini)) return null;
        var current = ReadKeys(ini);
        if (!current.Exists(IsDockState)) return null;

        var backups = ReadBackupSamples(roots);
        if (backups.Count == 0) return null;

        // Samples are ordered by folder name, oldest first. Each point where a sample's DockState
        // differs from the one before it records that earlier sample, so the last such change
        // wins. For example, samples A, A, B give changed = the second A.
        DockSample? changed = null;
        for (var index = 1; index < backups.Count; index++)
            if (!SameDock(backups[index].Keys, backups[index - 1].Keys))
                changed = backups[index - 1];
        var candidate = changed ??
            (!SameDock(current, backups[^1].Keys) ? backups[^1] : null);
        // A candidate whose DockState matches the live file is not adopted.
        if (candidate is null || SameDock(current, candidate.Keys)) return null;

        WriteSnapshot(roots, candidate.Keys);
        return candidate.Id;
    }

    // True when DockState differs from the last snapshot.
    public static bool Drifted(SetupRoots roots, string? configRoot)
    {
        var snapshot = ReadSnapshot(roots);
        // A snapshot that is unreadable or holds no DockState counts as no drift.
        if (snapshot is null || !snapshot.Exists(IsDockState)) return false;
        var ini = UserIni(configRoot);
        if (ini is null || !File.Exists(ini)) return false;
        return !SameDock(ReadKeys(ini), snapshot);
    }

    // Put snapshot DockState/geometry back into the recorder user.ini profile.
    // Returns true when something was written.
    public static bool RestoreIfDrifted(SetupRoots roots, string? configRoot)
    {
        var snapshot = ReadSnapshot(roots);
        if (snapshot is null || !snapshot.Exists(IsDockState)) return false;
        var ini = UserIni(configRoot);
        if (ini is null || !File.Exists(ini)) return false;
        // A change in geometry alone does not cause a restore, because SameDock compares DockState
        // only.
        if (SameDock(ReadKeys(ini), snapshot)) return false;

        IniDocument doc;
        try { doc = IniFiles.Load(ini); }
        catch { return false; }
        // Only the snapshot's DockState and geometry keys are set back, each into its own section.
        // Every other entry in the ini keeps its current value.
        foreach (var key in snapshot)
        {
            if (!IsDockState(key) && !IsGeometry(key)) continue;
            doc.Set(key.Section, key.Name, key.Value);
        }
        IniFiles.SaveAtomic(ini, doc);
        return true;
    }

    public static string? UserIni(string? configRoot)
    {
        // A blank config root gives null, and every caller treats that as nothing to read.
        if (string.IsNullOrWhiteSpace(configRoot)) return null;
        return Path.Combine(configRoot, "user.ini");
    }

    /// <summary>
    /// Serializes with camel-case property names, and reads them back regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private sealed class DockSnapshot
    {
        public List<DockKey> Keys { get; set; } = new();
    }

    private sealed class DockSample
    {
        public DockSample(string id, List<DockKey> keys) { Id = id; Keys = keys; }
        public string Id { get; }
        public List<DockKey> Keys { get; }
    }

    private static List<DockSample> ReadBackupSamples(SetupRoots roots)
    {
        var backups = Path.Combine(roots.CompanionDir, "backups");
        var samples = new List<DockSample>();
        if (!Directory.Exists(backups)) return samples;

        foreach (var directory in Directory.GetDirectories(backups).OrderBy(
            Path.GetFileName, StringComparer.Ordinal))
        {
            // Each backup folder is read from obs/user.ini. Folders without that file, or whose
            // file has no DockState, are skipped.
            var ini = Path.Combine(directory, "obs", "user.ini");
            if (!File.Exists(ini)) continue;
            var keys = ReadKeys(ini);
            if (keys.Exists(IsDockState))
                samples.Add(new DockSample(Path.GetFileName(directory), keys));
        }
        return samples;
    }

    private static void WriteSnapshot(SetupRoots roots, List<DockKey> keys)
    {
        var filtered = keys.Where(key => IsDockState(key) || IsGeometry(key)).ToList();
        Directory.CreateDirectory(roots.CompanionDir);
        var path = SnapshotPath(roots);
        // The JSON goes to a .tmp file first and is then swapped in with File.Replace or
        // File.Move, so a failed write leaves any existing snapshot whole.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(
            new DockSnapshot { Keys = filtered }, Json), new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(tmp, path, null);
        else File.Move(tmp, path);
    }

    private static List<DockKey>? ReadSnapshot(SetupRoots roots)
    {
        var path = SnapshotPath(roots);
        if (!File.Exists(path)) return null;
        try
        {
            // Corrupt JSON or a read error returns null, which callers treat the same as having no
            // snapshot.
            return JsonSerializer.Deserialize<DockSnapshot>(File.ReadAllText(path), Json)?.Keys;
        }
        catch { return null; }
    }

    private static List<DockKey> ReadKeys(string userIni)
    {
        var result = new List<DockKey>();
        IniDocument doc;
        // A load failure returns an empty list, which callers see as having no DockState.
        try { doc = IniFiles.Load(userIni); }
        catch { return result; }
        foreach (var section in doc.Sections)
        {
            foreach (var entry in section.Entries)
            {
                if (entry.Key is null) continue;
                // Keeps only DockState and geometry entries, matched by name in any case, from any
                // section.
                if (!IsDockStateName(entry.Key) && !IsGeometryName(entry.Key)) continue;
                result.Add(new DockKey
                {
                    Section = section.Name,
                    Name = entry.Key,
                    Value = entry.Value ?? "",
                });
            }
        }
        return result;
    }

    private static bool SameDock(List<DockKey> left, List<DockKey> right)
        => string.Equals(DockText(left), DockText(right), StringComparison.Ordinal);

    /// <summary>
    /// Builds one section=value line per DockState key, sorted by section and then by name, so the
    /// order of keys in the file does not matter. Geometry keys and the key names are left out of
    /// the text.
    /// </summary>
    private static string DockText(List<DockKey> keys)
        => string.Join("\n", keys
            .Where(IsDockState)
            .OrderBy(key => key.Section, StringComparer.OrdinalIgnoreCase)
            .ThenBy(key => key.Name, StringComparer.OrdinalIgnoreCase)
            .Select(key => key.Section + "=" + key.Value));

    private static bool IsDockState(DockKey key) => IsDockStateName(key.Name);
    private static bool IsGeometry(DockKey key) => IsGeometryName(key.Name);

    private static bool IsDockStateName(string name)
        => name.Equals("DockState", StringComparison.OrdinalIgnoreCase);

    private static bool IsGeometryName(string name)
        => name.Equals("geometry", StringComparison.OrdinalIgnoreCase);
}

// One DockState or geometry key from user.ini.
public sealed class DockKey
{
    public string Section { get; set; } = "";
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}
