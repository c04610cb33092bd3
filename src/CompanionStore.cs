using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core;

/// <summary>
/// The user-data root the product uses is <c>VelriFenConfig</c>, and earlier versions
/// used other names. Each legacy folder found beside it is brought into the current root.
///
/// If the current root does not exist yet, the legacy folder is simply renamed to it. If it
/// does, only the files it lacks are copied across and the legacy folder is renamed with a
/// <c>.migrated</c> suffix. The one exception is the identity of the old configurator folder:
/// its <c>state.json</c> and <c>license.json</c> replace the ones already in the new root.
/// </summary>
public static class CompanionStore
{
    public static void Migrate(SetupRoots roots, bool recorderRunning = false)
    {
        if (string.IsNullOrWhiteSpace(roots.AppData)) return;
        // OBS loads the Lua script into a running recorder once, so the chime stubs are
        // read before the folders move and put back afterwards where the recorder expects them.
        var saved = recorderRunning ? CaptureChimes(roots.AppData) : new List<ChimeStub>();
        var moved = Migrate(roots.AppData);
        var restored = recorderRunning && RestoreChimes(saved);
        var chime = 0;
        if (!recorderRunning)
        {
            // A running recorder holds that stub in memory, so rewriting a stale entry
            // beside it could never be read by anything, only confuse the next run.
            chime = ClipChime.Retarget(roots);
            ClipChime.RemoveCompatibilityCopies(roots);
        }
        // The timing links that have to follow the companion root.
        var cadence = CadenceLinks.Retarget(roots);

        // Only a run that changed something writes to setup.log.
        if (moved || chime > 0 || cadence > 0 || restored)
        {
            Note(roots.CompanionDir, "migrated to VelriFenConfig"
                + (recorderRunning && restored ? ", chime: obs open, compatibility copy" : "")
                + (!recorderRunning && chime > 0 ? ", chime: repath " + chime : "")
                + (cadence > 0 ? ", cadence: retarget " + cadence : ""));
        }
    }

    /// <summary>Moves the legacy folders into the current root. Never fails outwards; a folder it cannot move is left where it is.</summary>
    public static bool Migrate(string appData)
    {
        if (string.IsNullOrWhiteSpace(appData)) return false;
        var target = Path.Combine(appData, "VelriFenConfig");
        var moved = false;

        // The order of LegacyFolders matters: the first folder found while VelriFenConfig is
        // absent becomes the root by rename, and every later one only fills gaps.
        foreach (var legacy in Product.LegacyFolders)
        {
            var folder = Path.Combine(appData, legacy);
            // The compatibility stub is not a second copy of anything. It is a Lua script
            // telling an old recorder profile where the chime has moved to, and every run
            // until a profile is resaved depends on it being found.
            if (!Directory.Exists(folder)) continue;
            if (ClipChime.IsCompatibilityStub(folder, target)) continue;

            // The identity files of the old configurator folder replace the ones already
            // in the new root rather than being skipped.
            var preferIdentity = legacy.Equals("ClipperConfigurator", StringComparison.OrdinalIgnoreCase);

            try
            {
                if (!Directory.Exists(target))
                {
                    Directory.Move(folder, target);
                    moved = true;
                    continue;
                }

                CopyMissing(folder, target, preferIdentity);
                var retired = folder + ".migrated";
                // An existing .migrated folder is never overwritten; the legacy folder takes the
                // next free numbered name instead, so it is not copied again on the next run.
                for (var n = 2; Directory.Exists(retired); n++) retired = folder + ".migrated" + n;
                Directory.Move(folder, retired);
                moved = true;
            }
            catch
            {
                // Left where it is.
            }
        }

        // A registration written by an earlier run carries the earlier product name. The
        // identity is untouched, so only the label is brought across.
        if (RewriteLicense(Path.Combine(target, "license.json"))) moved = true;
        return moved;
    }

    /// <summary>A chime script and its sound, read out of a legacy folder.</summary>
    private sealed record ChimeStub(string Directory, byte[] Lua, byte[]? Wav);

    /// <summary>
    /// Reads the chime script and sound out of each legacy folder before the folders are
    /// moved.
    /// </summary>
    private static List<ChimeStub> CaptureChimes(string appData)
    {
        var stubs = new List<ChimeStub>();
        foreach (var legacy in Product.LegacyFolders)
        {
            var chime = Path.Combine(appData, legacy, "chime");
            var luaPath = Path.Combine(chime, "clip-chime.lua");
            if (!File.Exists(luaPath)) continue;
            var wavPath = Path.Combine(chime, "clip-chime.wav");
            stubs.Add(new ChimeStub(chime, File.ReadAllBytes(luaPath),
                File.Exists(wavPath) ? File.ReadAllBytes(wavPath) : null));
        }
        return stubs;
    }

    /// <summary>Put each stub back where it was read from, with the content it held.</summary>
    private static bool RestoreChimes(List<ChimeStub> stubs)
    {
        var restored = false;
        foreach (var (directory, lua, wav) in stubs)
        {
            try
            {
                // The move took the directory away, so it is recreated before writing.
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(Path.Combine(directory, "clip-chime.lua"), lua);
                if (wav is not null) File.WriteAllBytes(Path.Combine(directory, "clip-chime.wav"), wav);
                // The method returns true if any stub was written back.
                restored = true;
            }
            catch
            {
                // A stub that could not be put back does not fail the run.
            }
        }
        return restored;
    }

    /// <summary>
    /// Appends a timestamped line to setup.log in the companion folder.
    /// </summary>
    private static void Note(string companion, string line)
    {
        // A failed note does not fail a run.
        try
        {
            Directory.CreateDirectory(companion);
            // UTC round-trip timestamps, written as UTF-8 without a byte order mark.
            File.AppendAllText(
                Path.Combine(companion, "setup.log"),
                DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine,
                new UTF8Encoding(false));
        }
        catch
        {
            // Not worth failing the caller over.
        }
    }

    private static void CopyMissing(string source, string dest, bool preferIdentity)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(dest, relative);
            var name = Path.GetFileName(file);
            // The match is on the file name at any depth, not only at the top of the folder.
            var overwrite = preferIdentity
                && (name.Equals("state.json", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("license.json", StringComparison.OrdinalIgnoreCase));
            if (File.Exists(target) && !overwrite) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // overwrite is false only when the target is absent, so this never replaces a file
            // other than the two identity names.
            File.Copy(file, target, overwrite);
        }
    }

    private static bool RewriteLicense(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root is null) return false;
            var product = root["product"]?.GetValue<string>();
            // Already the current name has to be compared before anything else, because it
            // is also one of the recognised names.
            if (string.Equals(product, "VelriFen Configurator", StringComparison.Ordinal)) return false;
            if (!Product.IsLicenseProduct(product)) return false;
            root["product"] = "VelriFen Configurator";

            // The new content goes to a temp file and is swapped in with File.Replace, so
            // license.json is never left half written. Replace needs the destination to exist, and
            // it does here.
            var temp = path + ".tmp";
            File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Replace(temp, path, null);
            return true;
        }
        catch
        {
            // Unparsable JSON or a non-string product leaves the file untouched.
            return false;
        }
    }
}
