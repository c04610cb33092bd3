using System.Text;
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core;

public static class ClipChime
{
    public const string ScriptFileName = "clip-chime.lua";
    public const string FallbackFileName = "clip-chime.wav";
    public const string MoveNotice = "Restart OBS once to finish moving the clip chime";

    // NVIDIA's local Instant Replay cue, when it is on this PC
    public const string NvidiaRelativePath = @"NVIDIA Corporation\NVIDIA App\CEF\assets\audio\instant_replay.wav";

    // the canonical NVIDIA cue, at its fixed home under Program Files.
    public static string PrimaryNvidiaPath(string programFiles) =>
        Path.Combine(programFiles, "NVIDIA Corporation", "NVIDIA App", "CEF", "assets", "audio", "instant_replay.wav");

    public static ChimeResult Apply(SetupRoots roots, string configRoot, bool enabled)
    {
        var log = new List<string>();
        try
        {
            return ApplyCore(roots, configRoot, enabled, log);
        }
        catch (Exception ex)
        {
            // Every failure is caught. The note becomes both the message and the warning, and the
            // log gathered so far is kept.
            var name = ex.GetType().Name + ": " + ex.Message;
            log.Add("chime: " + name);
            var note = "Clip chime was left alone (" + name + ").";
            return Finish(log, note, note);
        }
    }

    // point saved scene copies at a path. Used to move them off a copy
    // that is about to disappear.
    public static int Retarget(SetupRoots roots)
    {
        var canonical = Path.Combine(roots.CompanionDir, "chime", ScriptFileName);
        // Without the canonical script there is nothing to point scenes at, so 0 scenes are
        // reported.
        if (!File.Exists(canonical)) return 0;
        int done = 0;
        foreach (var stale in StaleScenes(roots, canonical))
        {
            // The clone leaves the parsed root in the StaleScene record unchanged.
            var scene = (JsonObject)stale.Root.DeepClone();
            Upsert(scene, canonical);
            GameScenes.Save(stale.File, scene);
            done++;
        }
        return done;
    }

    // Report chime state for the recorder's fix check. Files that were only
    // a compatibility copy are cleaned when a recorder start is not itself
    // serving them. The recorder's own restart is the retarget point.
    public static ChimePathStatus Ensure(SetupRoots roots, bool recorderRunning)
    {
        var log = new List<string>();
        var canonical = Path.Combine(roots.CompanionDir, "chime", ScriptFileName);
        if (!File.Exists(canonical))
            return ChimePathStatus.Clear;  // chime off; a stray copy serves no scene on purpose

        var stale = StaleScenes(roots, canonical);
        if (stale.Count == 0)
        {
            if (!recorderRunning && RemoveCompatibilityCopies(roots))
                log.Add("chime: removed compatibility copy");
            return log.Count == 0 ? ChimePathStatus.Clear : new ChimePathStatus { Log = log };
        }

        var current = MicPtt.ScenePath(roots.RecorderConfigRoot);
        // An unknown current scene counts as stale, so the caller is told to wait rather than
        // assume the open scene is fine.
        var currentStale = current == null || stale.Exists(s => PathRules.Same(s.File, current));

        // While the recorder runs, copies are planted where each stale scene points, so scenes
        // that stay open keep loading the script. The move itself waits for a restart.
        if (recorderRunning)
        {
            // OBS is alive and holds every scene it has open with their
            // compatibility copy. Protect that scene's folder and repair once after restart.
            var copyLeft = false;
            foreach (var s in stale)
                if (PlantCompatibility(s.Registered, roots)) copyLeft = true;
            if (currentStale) log.Add("chime: obs open, " + MoveNotice);
            if (copyLeft) log.Add("chime: compatibility copy left");
            return new ChimePathStatus
            {
                NeedsRepair = true,
                WaitingOnObs = currentStale,
                CompatibilityLeft = copyLeft,
                Log = log
            };
        }

        // obs is closed, so nothing holds the files: move every stale scene.
        int repaired = 0;
        var removed = false;
        foreach (var s in stale)
        {
            var scene = (JsonObject)s.Root.DeepClone();
            Upsert(scene, canonical);
            // Each scene is saved on the canonical path before its old copy is deleted, so no
            // saved scene points at a file that is already gone.
            GameScenes.Save(s.File, scene);
            log.Add("chime: repath " + Path.GetFileName(s.File));
            // This never deletes from the canonical folder; DeleteRegisteredCopy skips it.
            if (DeleteRegisteredCopy(s.Registered, canonical)) removed = true;
            repaired++;
        }
        if (RemoveCompatibilityCopies(roots)) removed = true;
        if (removed) log.Add("chime: removed compatibility copy");
        return new ChimePathStatus { NeedsRepair = true, Repaired = repaired > 0, Scenes = repaired, Log = log };
    }

    // Remove the old chime folder(s). The current chime folder is skipped, so the
    // current chime is unaffected. Scene references are handled separately.
    public static bool RemoveCompatibilityCopies(SetupRoots roots)
    {
        if (string.IsNullOrWhiteSpace(roots.AppData)) return false;
        var current = Path.Combine(roots.CompanionDir, "chime");
        var removed = false;
        foreach (var name in Product.LegacyFolders)
        {
            var legacy = Path.Combine(roots.AppData, name);
            var legacyChime = Path.Combine(legacy, "chime");
            // The current chime folder is skipped even when a legacy name resolves to it.
            if (SameDir(legacyChime, current)) continue;
            // Deletion runs bottom-up: the chime files first, then the chime folder, then the
            // legacy folder, each only once empty.
            if (DeleteChimePair(legacyChime)) removed = true;
            if (RemoveIfEmpty(legacyChime)) removed = true;
            if (RemoveIfEmpty(legacy)) removed = true;
        }
        return removed;
    }

    // a copy holds nothing but the chime itself - the canonical script and
    // its fallback - and those two files. Anything else filed under it
    // belongs to someone else, and that folder is left alone.
    internal static bool IsCompatibilityStub(string source, string dest)
    {
        if (!File.Exists(Path.Combine(dest, "chime", ScriptFileName))) return false;   // not a copy of ours
        List<string> files;
        try { files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToList(); }
        catch { return false; }
        if (files.Count == 0 || files.Count > 2) return false;
        var scripts = 0;
        foreach (var f in files)
        {
            var name = Path.GetFileName(f);
            var lua = name.Equals(ScriptFileName, StringComparison.OrdinalIgnoreCase);
            var wav = name.Equals(FallbackFileName, StringComparison.OrdinalIgnoreCase);
            if (!lua && !wav) return false;
            if (!Path.GetRelativePath(source, f).Equals(Path.Combine("chime", name), StringComparison.OrdinalIgnoreCase)) return false;
            if (lua) scripts++;
        }
        return scripts > 0;
    }

    // every saved scene that loads the chime from a copy instead of the
    // canonical path. Those copies are what OBS locks, so they are what
    // has to be moved. Scenes already on the canonical path are not here,
    // and a scene that does not use the chime is not here either.
    private static List<StaleScene> StaleScenes(SetupRoots roots, string canonical)
    {
        var stale = new List<StaleScene>();
        var scenes = Path.Combine(roots.RecorderConfigRoot, "basic", "scenes");
        if (!Directory.Exists(scenes)) return stale;
        foreach (var file in Directory.EnumerateFiles(scenes, "*.json"))
        {
            // Files that do not parse are skipped and never rewritten.
            if (!GameScenes.TryParse(file, out var root, out _)) continue;
            if (!HasOurs(root)) continue;
            var registered = RegisteredPath(root) ?? "";
            // A scene with our entry but no readable path registers as "" and so is always stale.
            if (!IsCanonical(registered, canonical)) stale.Add(new StaleScene(file, root, registered));
        }
        return stale;
    }

    // true when the scene already points at the chime where it will stay.
    // Anything else - a copy under another install, a path that no longer
    // resolves - is stale, including the exact string when the file is gone.
    private static bool IsCanonical(string registered, string canonical)
    {
        if (string.IsNullOrWhiteSpace(registered) || !File.Exists(canonical)) return false;
        return string.Equals(registered.Replace('\\', '/'), canonical.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    private static bool PlantCompatibility(string registered, SetupRoots roots)
    {
        var dir = DirectoryOf(registered);
        // Nothing is planted in the canonical folder itself, or for a scene with no path.
        if (dir is null || SameDir(dir, Path.Combine(roots.CompanionDir, "chime"))) return false;
        var canonical = Path.Combine(roots.CompanionDir, "chime", ScriptFileName);
        if (!File.Exists(canonical)) return false;
        try
        {
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, ScriptFileName);
            // The SameFile check keeps a file from being copied onto itself.
            if (!SameFile(dest, canonical)) File.Copy(canonical, dest, overwrite: true);
            var fallback = Path.Combine(roots.CompanionDir, "chime", FallbackFileName);
            if (File.Exists(fallback))
            {
                var target = Path.Combine(dir, FallbackFileName);
                if (!SameFile(target, fallback)) File.Copy(fallback, target, overwrite: true);
            }
            // Success means the script now exists at the old location. The fallback sound is
            // optional.
            return File.Exists(dest);
        }
        catch { return false; }
    }

    private static bool DeleteRegisteredCopy(string registered, string canonical)
    {
        var dir = DirectoryOf(registered);
        var keep = Path.GetDirectoryName(canonical);
        if (dir is null || keep is null || SameDir(dir, keep)) return false;
        var removed = DeleteChimePair(dir);
        if (RemoveIfEmpty(dir)) removed = true;
        return removed;
    }

    // only the two chime files are ours to delete; a directory holding
    // anything else is left in place and keeps its reference.
    private static bool DeleteChimePair(string dir)
    {
        var removed = false;
        foreach (var name in new[] { ScriptFileName, FallbackFileName })
        {
            var path = Path.Combine(dir, name);
            if (!File.Exists(path)) continue;
            try { File.Delete(path); removed = true; }
            catch { }
        }
        return removed;
    }

    private static bool RemoveIfEmpty(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return false;
            if (Directory.EnumerateFileSystemEntries(dir).Any()) return false;
            Directory.Delete(dir);
            return true;
        }
        catch { return false; }
    }

    // no file system calls, so a registered path that no longer resolves is
    // still a path to say where it points.
    private static string? DirectoryOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // GetFullPath can throw on malformed paths. The raw string is then used as-is.
        try { return Path.GetDirectoryName(Path.GetFullPath(path)); }
        catch { return Path.GetDirectoryName(path); }
    }

    private static bool SameDir(string a, string b)
    {
        var x = PathRules.Canonical(a);
        var y = PathRules.Canonical(b);
        return x is not null && y is not null && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameFile(string a, string b)
    {
        var x = PathRules.Canonical(a);
        var y = PathRules.Canonical(b);
        return x is not null && y is not null && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }

    private static string? RegisteredPath(JsonObject root)
    {
        if (root["modules"] is not JsonObject modules || modules["scripts-tool"] is not JsonArray arr) return null;
        foreach (var node in arr)
        {
            if (node is not JsonObject item) continue;
            if (!IsOurs(item)) continue;
            if (item["path"] is JsonValue v && v.TryGetValue<string>(out var p)) return p;
        }
        return null;
    }

    private readonly record struct StaleScene(string File, JsonObject Root, string Registered);

    private static ChimeResult ApplyCore(SetupRoots roots, string configRoot, bool enabled, List<string> log)
    {
        if (!enabled)
        {
            log.Add("chime: off");
            if (!GameScenes.TryRead(configRoot, out var currentRoot, out var currentPath, out var currentError))
            {
                log.Add("chime: " + currentError);
                return Finish(log, "No chime plays when a clip saves.");
            }
            if (!HasOurs(currentRoot))
                return Finish(log, "No chime plays when a clip saves.");
            // Turning the chime off only edits the scene when our entry is present. The script and
            // sound files stay on disk.
            return WriteScene(currentRoot, currentPath, false, "", log);
        }

        log.Add("chime: start");
        var scriptDir = Path.Combine(roots.CompanionDir, "chime");
        var scriptPath = Path.Combine(scriptDir, ScriptFileName);
        var wavPath = Path.Combine(scriptDir, FallbackFileName);
        var nvidia = FindNvidiaWave(roots);
        var playPath = nvidia ?? wavPath;
        Directory.CreateDirectory(scriptDir);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(scriptPath, ScriptText(nvidia), new UTF8Encoding(false));
        log.Add("chime: wrote lua");
        // The bundled sound is written even when the NVIDIA cue is used, so a fallback file always
        // exists.
        File.WriteAllBytes(wavPath, FallbackWav());
        log.Add("chime: wrote wav");
        if (nvidia != null) log.Add("chime: using " + nvidia.Replace('\\', '/')); else log.Add("chime: bundled wav");
        if (!GameScenes.TryRead(configRoot, out var root, out var scenePath, out var readError))
        {
            log.Add("chime: " + readError);
            var note = "Clip chime files were written, but the script was not added to the scene collection. " + readError;
            // The files are already in place, so the result still reports the sound path even
            // though the scene was not updated.
            return Finish(log, note, warning: note, soundPath: playPath, usedNvidia: nvidia != null);
        }
        log.Add("chime: scene " + Path.GetFileName(scenePath));
        return WriteScene(root, scenePath, true, scriptPath, log, playPath, nvidia != null);
    }

    private static ChimeResult WriteScene(JsonObject root, string scenePath,
        bool register, string scriptPath, List<string> log,
        string? sound = null, bool usedNvidia = false)
    {
        // Both copies are deep clones, so the caller's root is never changed, even when the edit
        // is refused.
        var original = (JsonObject)root.DeepClone();

        var edited = (JsonObject)root.DeepClone();
        if (register) Upsert(edited, scriptPath);
        else RemoveOurs(edited);

        // outside "modules", the edit must leave the scene exactly as it was.
        var expected = (JsonObject)edited.DeepClone();
        if (original.ContainsKey("modules"))
            expected["modules"] = original["modules"]!.DeepClone();
        else
            expected.Remove("modules");

        // Comparing with "modules" put back from the original proves the edit touched nothing
        // else. If any other key differs, the scene file is not saved.
        if (!JsonNode.DeepEquals(expected, original))
        {
            log.Add("chime: Clip chime was left alone because the edit would have changed more than the script list.");
            return Finish(log, "Clip chime was left alone because the edit would have changed more than the script list.",
                "Clip chime was left alone because the edit would have changed more than the script list.", soundPath: sound, usedNvidia: usedNvidia);
        }

        GameScenes.Save(scenePath, edited);

        if (!register)
        {
            log.Add("chime: removed from " + Path.GetFileName(scenePath));
            return Finish(log, "No chime plays when a clip saves.");
        }

        // The saved file is read back from disk, so success is reported only if the entry is
        // actually there.
        if (!GameScenes.TryParse(scenePath, out var readBack, out var error) || !HasOurs(readBack))
        {
            var warn = "Clip chime files were written, but the script entry was not in " + Path.GetFileName(scenePath)
                       + " after the write. " + error;
            log.Add("chime: " + warn);
            return Finish(log, warn, warn, soundPath: sound, usedNvidia: usedNvidia);
        }
        log.Add("chime: registered in " + Path.GetFileName(scenePath));

        var note = usedNvidia
            ? "A short chime plays when a clip saves, using the NVIDIA Instant Replay sound already on this PC."
            : "A short chime plays when a clip saves.";
        return Finish(log, note, registered: true, soundPath: sound, usedNvidia: usedNvidia);
    }

    private static ChimeResult Finish(List<string> log, string note, string? warning = null, bool registered = false,
        string? soundPath = null, bool usedNvidia = false)
        => new()
        {
            Registered = registered,
            UsedNvidia = usedNvidia,
            Note = note,
            Warning = warning,
            SoundPath = soundPath,
            Log = log
        };

    /// <summary>
    /// The bundled chime in the setup folder. Null when absent.
    /// </summary>
    public static string? PlaybackPath(SetupRoots roots)
    {
        // This is only the bundled sound; the NVIDIA cue is never returned here.
        var chime = Path.Combine(roots.CompanionDir, "chime", FallbackFileName);
        return File.Exists(chime) ? chime : null;
    }

    public static string? FindNvidiaWave(SetupRoots roots)
    {
        // The exact path is tried under both roots before any scan, so an exact hit under the x86
        // root beats any scanned match.
        foreach (var root in new[] { roots.ProgramFiles, roots.ProgramFilesX86 })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            var exact = PrimaryNvidiaPath(root);
            if (IsPlayableWave(exact)) return exact;
        }

        string? best = null; int bestRank = int.MaxValue; int seen = 0;
        foreach (var root in new[] { roots.ProgramFiles, roots.ProgramFilesX86 })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            var nv = Path.Combine(root, "NVIDIA Corporation");
            if (!Directory.Exists(nv)) continue;

            // only the product folders that would host the cue - never all of Program Files
            foreach (var product in new[] { "NVIDIA App", "NVIDIA Overlay", "NVIDIA Share", "NVIDIA GeForce Experience" })
            {
                var productDir = Path.Combine(nv, product);
                if (Directory.Exists(productDir))
                    Scan(productDir, 0, ref best, ref bestRank, ref seen);
            }
        }
        return best;
    }

    public static bool IsPlayableWave(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var h = new byte[12];
            if (fs.Read(h, 0, h.Length) != h.Length) return false;
            // Bytes 4 to 7 hold the chunk size and are not checked. Only the RIFF and WAVE tags
            // are compared.
            return h[0] == 'R' && h[1] == 'I' && h[2] == 'F' && h[3] == 'F'
                && h[8] == 'W' && h[9] == 'A' && h[10] == 'V' && h[11] == 'E';
        }
        catch { return false; }
    }

    private static void Scan(string dir, int depth, ref string? best, ref int bestRank, ref int seen)
    {
        // The depth limit and the shared 4000-file budget keep the scan bounded. The budget
        // carries across every product folder and both Program Files roots.
        if (depth > 5 || seen > 4000) return;
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(dir, "*.wav"); }
        catch { return; }
        foreach (var file in files)
        {
            seen++;
            if (seen > 4000) return;
            var rank = Rank(Path.GetFileName(file));
            if (rank < 0) continue;
            if (!IsPlayableWave(file)) continue;
            // The tie-break picks the ordinally smallest full path, so the choice does not depend
            // on enumeration order. Here best is never null, because a tie needs bestRank already
            // set from a real match.
            if (rank < bestRank || (rank == bestRank && string.CompareOrdinal(file, best) < 0))
            {
                bestRank = rank; best = file;
            }
        }

        // Files at depth 5 are still checked, but their subfolders are not, so six levels are
        // searched in all.
        if (depth == 5) return;
        IEnumerable<string> dirs;
        try { dirs = Directory.EnumerateDirectories(dir); }
        catch { return; }
        foreach (var child in dirs)
        {
            var name = Path.GetFileName(child);
            if (name.Equals("cache", StringComparison.OrdinalIgnoreCase) || name.Equals("logs", StringComparison.OrdinalIgnoreCase)) continue;
            Scan(child, depth + 1, ref best, ref bestRank, ref seen);
        }
    }

    private static int Rank(string fileName)
    {
        var lower = fileName.ToLowerInvariant();
        if (!lower.EndsWith(".wav", StringComparison.Ordinal)) return -1;
        // For example, "instant_replay.wav" ranks 0, "replay_saved.wav" ranks 1, and "replay.wav"
        // is ignored.
        if (lower.Contains("instant", StringComparison.Ordinal) && lower.Contains("replay", StringComparison.Ordinal)) return 0;
        if (lower.Contains("replay", StringComparison.Ordinal) && (lower.Contains("save", StringComparison.Ordinal) || lower.Contains("clip", StringComparison.Ordinal))) return 1;
        return -1;
    }

    // True when any scripts-tool entry points at our chime
    // clip-chime.lua. Matches by filename, never by string-equality on "path"
    private static bool HasOurs(JsonObject root)
    {
        if (root["modules"] is not JsonObject modules || modules["scripts-tool"] is not JsonArray arr) return false;
        foreach (var item in arr)
            if (IsOurs(item)) return true;
        return false;
    }

    private static bool IsOurs(JsonNode? item)
    {
        if (item is not JsonObject obj) return false;
        if (obj["path"] is not JsonValue v || !v.TryGetValue<string>(out var p) || string.IsNullOrEmpty(p)) return false;
        // A suffix match on the file name means entries pointing at copies in other folders also
        // count as ours.
        return p.EndsWith(ScriptFileName, StringComparison.OrdinalIgnoreCase);
    }

    // Drop every scripts-tool item that points at our chime.
    // Removes the "scripts-tool" key when it ends up empty, and "modules" likewise. Every other entry and its settings stay as they are.
    private static void RemoveOurs(JsonObject root)
    {
        if (root["modules"] is not JsonObject modules || modules["scripts-tool"] is not JsonArray arr) return;
        // Walking backwards keeps RemoveAt from shifting entries that are still to be checked.
        for (int i = arr.Count - 1; i >= 0; i--)
            if (IsOurs(arr[i])) arr.RemoveAt(i);
        if (arr.Count == 0) modules.Remove("scripts-tool");
        if (modules.Count == 0) root.Remove("modules");
    }

    // "path" is written as plain JSON with FORWARD slashes, never built via a native-path API.
    private static void Upsert(JsonObject root, string scriptPath)
    {
        // The new entry always ends up last in the list, with empty settings.
        RemoveOurs(root);   // idempotent: re-grafting never duplicates
        if (root["modules"] is not JsonObject modules)
        {
            modules = new JsonObject();
            root["modules"] = modules;
        }
        if (modules["scripts-tool"] is not JsonArray arr)
        {
            arr = new JsonArray();
            modules["scripts-tool"] = arr;
        }
        arr.Add(new JsonObject
        {
            ["path"] = scriptPath.Replace('\\', '/'),
            ["settings"] = new JsonObject()
        });
    }

    private static string ScriptText(string? preferred)
    {
        // A missing resource throws here. Apply turns that into a "left alone" result, but by then
        // the chime folder already exists.
        using var stream = typeof(ClipChime).Assembly.GetManifestResourceStream("VelriFen.Setup.Core.clip-chime.lua")
            ?? throw new InvalidOperationException("Clip chime script is missing from the app.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // embed forward slashes - never a backslash in the Lua string literal
        var forward = preferred is null ? "" : preferred.Replace('\\', '/');
        // "]=]" closes a level-one Lua long-bracket string, so splitting it keeps a path from
        // ending such a string early. A null cue path becomes an empty string.
        if (forward.Contains("]=]", StringComparison.Ordinal)) forward = forward.Replace("]=]", "]= ]", StringComparison.Ordinal);
        return reader.ReadToEnd().Replace("__CHIME_PREFERRED__", forward, StringComparison.Ordinal);
    }

    /// <summary>
    /// The bundled chime: a short two-tone 16-bit mono WAV at 22050 Hz.
    /// </summary>
    public static byte[] FallbackWav()
    {
        // 22050 samples per second times 0.36 s gives 7938 samples, or 15876 bytes at 2 bytes
        // each.
        const int count = 7938; // exactly 360 ms
        var samples = new byte[count * 2];
        for (int i = 0; i < count; i++)
        {
            double t = i / 22050.0;
            // A half-sine envelope: 0 at the start, 1 at 180 ms, back to 0 at 360 ms, so neither
            // end clicks.
            double gain = Math.Sin(Math.PI * Math.Min(1.0, t / 0.36));
            // The 784 Hz tone's phase stays at 0 for the first 80 ms, so it is silent and starts
            // after the 523.25 Hz tone. The two weights sum to 1, so peaks stay within about ±3932
            // (0.12 × 32767).
            int value = (int)((0.55 * Math.Sin(2.0 * Math.PI * 523.25 * t)
                             + 0.45 * Math.Sin(2.0 * Math.PI * 784.0 * Math.Max(0.0, t - 0.08))) * gain * 0.12 * short.MaxValue);
            short sample = (short)Math.Clamp(value, short.MinValue, short.MaxValue);
            // Little-endian, low byte first, as the WAV format requires.
            samples[i * 2] = (byte)(sample & 255);
            samples[i * 2 + 1] = (byte)(sample >> 8 & 255);
        }
        using var ms = new MemoryStream();
        using (var writer = new BinaryWriter(ms))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: 4 bytes for "WAVE", 24 for the fmt
            // chunk and 8 for the data header, plus the samples. Here that is 15912, for a
            // 15920-byte file.
            writer.Write(36 + samples.Length);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(22050);
            // Byte rate is 22050 × 1 channel × 2 bytes. The block align that follows is 1 channel
            // × 2 bytes.
            writer.Write(44100);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples.Length);
            writer.Write(samples);
            writer.Flush();
            return ms.ToArray();
        }
    }
}
