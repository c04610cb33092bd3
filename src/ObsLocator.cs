/*
 * Works out which OBS Studio copy to use and reports its active profile's output settings as a
 * DetectionResult. Detect finds obs64.exe candidates with FindExes, groups them into installs with
 * BuildInstalls, and keeps the installs whose config folder exists. With none or several left, it
 * returns a Kind and Note saying why it stops; with exactly one, it passes that copy to Inspect.
 * Inspect resolves the active profile folder, reads its basic.ini through ReadOutput and reads the
 * version through ReadVersion. Ini format, IO and access failures during inspection come back as
 * an Unreadable result instead of an exception.
 */
namespace VelriFen.Setup.Core;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Finds OBS Studio copies and reads the settings that matter from the active profile.
///
/// The active profile folder comes from [Basic] ProfileDir, then Profile, each looked up in
/// user.ini before global.ini.
///
/// A copy has no settings until OBS has been opened at least once in it.
///
/// This class touches the filesystem only and never writes. Roots are passed in, never
/// read from the environment at call time, so tests run on any machine.
/// </summary>
public sealed class ObsLocator
{
    /// <summary>
    /// Holds every base folder that FindExes and BuildInstalls search, read on each call.
    /// </summary>
    private readonly SetupRoots _roots;

    public ObsLocator(SetupRoots roots)
    {
        _roots = roots;
    }

    public DetectionResult Detect()
    {
        // The exe list is computed once and shared by BuildInstalls, the not-opened result and
        // LaunchExesFor, so all three see the same set.
        IReadOnlyList<string> exes = FindExes();
        List<RecorderInstall> installs = BuildInstalls(exes);

        // Only installs whose config folder exists on disk count; an install known only by its exe
        // has no settings to read.
        var configured = new List<RecorderInstall>();
        foreach (RecorderInstall i in installs)
        {
            if (i.ConfigExists && !string.IsNullOrEmpty(i.ConfigRoot))
            {
                configured.Add(i);
            }
        }

        if (configured.Count == 0)
        {
            // An exe with no config means OBS is present but was never opened; LaunchExes lets the
            // caller start it.
            if (exes.Count > 0)
            {
                return new DetectionResult {
                    Kind = DetectionKind.NotOpenedYet,
                    Note = "OBS Studio is installed but has not been opened yet. Open it once so it can create a profile, then come back. Nothing was changed.",
                    Installs = installs, LaunchExes = exes
                };
            }
            return new DetectionResult {
                Kind = DetectionKind.NotInstalled,
                Note = "OBS Studio was not found. Install it, open it once, then come back. This helper does not include the recorder.",
                Installs = installs
            };
        }

        // Several configured copies (for example the installed copy plus one portable copy) cannot
        // be chosen between automatically; the one-argument Inspect serves the user's choice.
        if (configured.Count > 1)
        {
            return new DetectionResult {
                Kind = DetectionKind.ChooseInstall,
                Note = "More than one copy was found. Choose the one you record with.",
                Installs = installs
            };
        }

        // ConfigRoot is non-null here because the filter above required it; launch candidates are
        // narrowed to this copy's own exes.
        return Inspect(configured[0].ConfigRoot!, LaunchExesFor(configured[0], exes), installs);
    }

    /// <summary>
    /// Inspect one specific config root - for when the user has chosen a copy. Launch
    /// candidates are the exes that belong to THAT copy: a portable copy never launches
    /// as if it were the installed one, and vice versa.
    /// </summary>
    public DetectionResult Inspect(string configRoot)
    {
        // Discovery runs again here, so the installs reflect the filesystem at the time of this
        // call.
        IReadOnlyList<string> exes = FindExes();
        List<RecorderInstall> installs = BuildInstalls(exes);

        RecorderInstall? chosen = null;
        foreach (RecorderInstall i in installs)
        {
            // The first install whose config root is the same path (by PathRules.Same) as the
            // chosen one wins.
            if (i.ConfigRoot != null && PathRules.Same(i.ConfigRoot, configRoot))
            {
                chosen = i;
                break;
            }
        }

        // A root that matches no known install still gets inspected, but with no launch
        // candidates.
        IReadOnlyList<string> launches = chosen != null ? LaunchExesFor(chosen, exes) : Array.Empty<string>();
        return Inspect(configRoot, launches, installs);
    }

    public DetectionResult Inspect(string configRoot, IReadOnlyList<string> launchExes, IReadOnlyList<RecorderInstall> installs)
    {
        // Every result from here on carries the same installs and launch list, so the caller can
        // still offer a launch whatever the outcome.
        try
        {
            // A config root that does not exist is treated as a copy that was never opened, not as
            // an error.
            if (!Directory.Exists(configRoot))
            {
                return new DetectionResult {
                    Kind = DetectionKind.NotOpenedYet,
                    Note = "That copy has no settings yet. Open it once, then come back.",
                    ConfigRoot = configRoot, Installs = installs, LaunchExes = launchExes
                };
            }

            string globalPath = Path.Combine(configRoot, "global.ini");
            string userPath = Path.Combine(configRoot, "user.ini");
            // A missing global.ini becomes an empty document so its lookups yield null; a missing
            // user.ini stays null and the ?. calls below skip it.
            IniDocument global = File.Exists(globalPath) ? IniFiles.Load(globalPath) : new IniDocument();
            IniDocument? user = File.Exists(userPath) ? IniFiles.Load(userPath) : null;

            // The first non-empty value wins, in this order: user ProfileDir, global ProfileDir,
            // user Profile, global Profile. For example, with no ProfileDir in user.ini and
            // ProfileDir=Streaming in global.ini, the result is "Streaming".
            string? folderName = First(user?.Get("Basic", "ProfileDir"), global.Get("Basic", "ProfileDir"),
                                       user?.Get("Basic", "Profile"), global.Get("Basic", "Profile"));

            // Profile parents: a custom [Locations] Profiles from global.ini first, then the config root's own.
            var locationParents = new List<string>();
            string? custom = PathRules.Canonical(global.Get("Locations", "Profiles"));
            // A blank or unusable Locations value gives null from Canonical, leaving only the
            // config root's own profiles folder.
            if (custom != null)
            {
                locationParents.Add(Path.Combine(custom, "obs-studio", "basic", "profiles"));
            }
            locationParents.Add(Path.Combine(configRoot, "basic", "profiles"));

            // Any subfolder of either parent that holds a basic.ini counts as a profile; the same
            // folder can be reached through both parents, which is why DistinctFolders is applied
            // below.
            var folders = new List<string>();
            foreach (string parent in locationParents)
            {
                if (!Directory.Exists(parent))
                {
                    continue;
                }
                foreach (string dir in Directory.GetDirectories(parent))
                {
                    if (File.Exists(Path.Combine(dir, "basic.ini")))
                    {
                        folders.Add(dir);
                    }
                }
            }

            string? activeFolder = null;
            if (!string.IsNullOrEmpty(folderName))
            {
                // The pointer is tried under each parent in order, so a match under the custom
                // Locations folder beats one under the config root.
                foreach (string parent in locationParents)
                {
                    string candidate = Path.Combine(parent, folderName!, "basic.ini");
                    if (File.Exists(candidate))
                    {
                        activeFolder = Path.GetDirectoryName(candidate);
                        break;
                    }
                }
            }

            var profiles = new List<RecorderProfile>();
            // IsActive here only reflects a pointer match; it is recomputed below once the
            // fallback has had its say.
            foreach (string folder in DistinctFolders(folders))
            {
                string fname = Path.GetFileName(folder);
                profiles.Add(new RecorderProfile {
                    Name = fname,
                    BasicIniPath = Path.Combine(folder, "basic.ini"),
                    IsActive = activeFolder != null && PathRules.Same(activeFolder, folder)
                });
            }

            // Fallback when the pointer found nothing: a single profile is taken as active, and
            // with several, a profile named Untitled is taken.
            if (activeFolder == null)
            {
                if (profiles.Count == 1)
                {
                    activeFolder = Path.GetDirectoryName(profiles[0].BasicIniPath)!;
                }
                else if (profiles.Count > 1)
                {
                    // With several profiles and none marked active, Untitled is taken as the active one.
                    RecorderProfile? untitled = null;
                    // The loop does not break, so if two parents each hold an Untitled folder the
                    // last one in folder order is chosen.
                    foreach (RecorderProfile p in profiles)
                    {
                        if (string.Equals(p.Name, "Untitled", StringComparison.OrdinalIgnoreCase))
                        {
                            untitled = p;
                        }
                    }
                    if (untitled != null)
                    {
                        activeFolder = Path.GetDirectoryName(untitled.BasicIniPath)!;
                    }
                    else
                    {
                        return new DetectionResult {
                            Kind = DetectionKind.ChooseProfile,
                            Note = "More than one profile was found and none is marked active. Choose the one you use.",
                            ConfigRoot = configRoot, Profiles = profiles, Installs = installs, LaunchExes = launchExes,
                            Version = ReadVersion(configRoot)
                        };
                    }
                }
            }

            // Reached with no profiles at all, or when the chosen folder's basic.ini has gone
            // since it was listed.
            if (activeFolder == null || !File.Exists(Path.Combine(activeFolder, "basic.ini")))
            {
                return new DetectionResult {
                    Kind = DetectionKind.NoProfile,
                    Note = "Open OBS Studio once so it can create a profile, then come back.",
                    ConfigRoot = configRoot, Profiles = profiles, Installs = installs, LaunchExes = launchExes,
                    Version = ReadVersion(configRoot)
                };
            }

            string basicPath = Path.Combine(activeFolder!, "basic.ini");
            string folderLeaf = Path.GetFileName(activeFolder!);
            // True only when the pointer named this exact folder (case-insensitively). For
            // example, with ProfileDir=Gaming missing on disk and a lone Untitled profile picked
            // by the fallback, it is false.
            bool pointerMatches = !string.IsNullOrEmpty(folderName)
                && string.Equals(folderName, folderLeaf, StringComparison.OrdinalIgnoreCase);

            // ReadOutput loads basic.ini again; an IniFormatException or IO error from it lands in
            // the catches below.
            OutputSnapshot output = ReadOutput(basicPath);
            string? resolved = PathRules.Canonical(output.RawPath);

            // The list is rebuilt so that IsActive marks the folder finally chosen, including one
            // picked by the fallback.
            var json = new List<RecorderProfile>();
            foreach (RecorderProfile p in profiles)
            {
                json.Add(new RecorderProfile {
                    Name = p.Name, BasicIniPath = p.BasicIniPath,
                    IsActive = PathRules.Same(p.BasicIniPath, basicPath)
                });
            }
            // This keeps Profiles non-empty on every Ready result.
            if (json.Count == 0)
            {
                json.Add(new RecorderProfile { Name = folderLeaf, BasicIniPath = basicPath, IsActive = true });
            }

            return new DetectionResult {
                Kind = DetectionKind.Ready,
                Note = "Found OBS Studio.",
                ConfigRoot = configRoot,
                BasicIniPath = basicPath,
                ProfileName = folderLeaf,
                RecordPath = resolved,
                ReplayOn = output.ReplayOn,
                ReplayAvailable = output.ReplayAvailable,
                AdvancedMode = output.Advanced,
                FilenameUsesSubdirs = output.Subdirs,
                ProfilePointerMatches = pointerMatches,
                Version = ReadVersion(configRoot),
                Installs = installs,
                Profiles = json,
                LaunchExes = launchExes
            };
        }
        catch (IniFormatException ex)
        {
            // Only ini format, IO and access errors are turned into Unreadable; any other
            // exception propagates to the caller.
            return new DetectionResult {
                Kind = DetectionKind.Unreadable,
                Note = "Settings could not be read (" + ex.Message + "). Nothing was changed.",
                ConfigRoot = configRoot, Installs = installs, LaunchExes = launchExes
            };
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return new DetectionResult {
                Kind = DetectionKind.Unreadable,
                Note = "Settings could not be read (" + ex.Message + "). Nothing was changed.",
                ConfigRoot = configRoot, Installs = installs, LaunchExes = launchExes
            };
        }
    }

    /// <summary>
    /// Callers outside Inspect get the load's exceptions directly; nothing is caught here.
    /// </summary>
    public static OutputSnapshot ReadOutput(string basicIniPath)
    {
        IniDocument ini = IniFiles.Load(basicIniPath);
        return ReadOutput(ini);
    }

    public static OutputSnapshot ReadOutput(IniDocument ini)
    {
        // Any Mode other than Advanced, including a missing one, is read as simple output mode.
        bool advanced = string.Equals(ini.Get("Output", "Mode"), "Advanced", StringComparison.OrdinalIgnoreCase);

        bool replayOn;
        bool replayAvailable;
        string? rawPath;
        if (advanced)
        {
            string? recType = ini.Get("AdvOut", "RecType");
            if (string.Equals(recType, "FFmpeg", StringComparison.OrdinalIgnoreCase))
            {
                // The FFmpeg recording type has no replay buffer.
                replayAvailable = false;
                replayOn = false;
                // FFOutputToFile defaults to true when it is absent; an explicit false means there
                // is no file path, so rawPath is null.
                rawPath = Bool(ini.Get("AdvOut", "FFOutputToFile"), true) ? ini.Get("AdvOut", "FFFilePath") : null;
            }
            else
            {
                replayAvailable = true;
                rawPath = ini.Get("AdvOut", "RecFilePath");
                // A missing RecRB means the replay buffer is off.
                replayOn = Bool(ini.Get("AdvOut", "RecRB"), false);
            }
        }
        else
        {
            replayAvailable = true;
            rawPath = ini.Get("SimpleOutput", "FilePath");
            replayOn = Bool(ini.Get("SimpleOutput", "RecRB"), false);
        }

        string format = ini.Get("Output", "FilenameFormatting") ?? "";
        // Any path separator in the filename pattern puts recordings in subfolders. For example,
        // "%CCYY-%MM/%hh-%mm" gives true.
        bool subdirs = format.Contains('/') || format.Contains('\\');

        return new OutputSnapshot(advanced, replayOn, replayAvailable, subdirs, rawPath);
    }

    /// <summary>
    /// OBS's version, read from the start of the newest log. Absent until OBS has
    /// been opened once - same condition as everything else here.
    /// </summary>
    public static ObsVersion? ReadVersion(string configRoot)
    {
        string logs = Path.Combine(configRoot, "logs");
        // No logs folder or no .txt log both give null, not an error.
        if (!Directory.Exists(logs))
        {
            return null;
        }

        FileInfo? newest = null;
        foreach (FileInfo f in new DirectoryInfo(logs).EnumerateFiles("*.txt"))
        {
            // The newest log is chosen by its last write time in UTC, with no reliance on file
            // names.
            if (newest == null || f.LastWriteTimeUtc > newest.LastWriteTimeUtc)
            {
                newest = f;
            }
        }
        if (newest == null)
        {
            return null;
        }

        // Only the first 4 KB are read, so a huge log can't make this slow.
        using FileStream stream = newest.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        char[] buffer = new char[4096];
        // A short log returns fewer than 4096 characters, and only those are parsed.
        int read = reader.Read(buffer, 0, buffer.Length);
        return ObsVersion.Parse(new string(buffer, 0, read));
    }

    // ------------------------------------------------------------------ finding

    /// <summary>Known install locations that hold obs64.exe, in this order.</summary>
    public IReadOnlyList<string> FindExes()
    {
        // Checked in this order: Program Files, Program Files (x86), LocalAppData\Programs, then
        // LocalAppData. Only existing files are kept, in this order, so the first entry is the one
        // preferred later.
        var candidates = new List<string>
        {
            Path.Combine(_roots.ProgramFiles, "obs-studio", "bin", "64bit", "obs64.exe"),
            Path.Combine(_roots.ProgramFilesX86, "obs-studio", "bin", "64bit", "obs64.exe"),
            Path.Combine(_roots.LocalAppData, "Programs", "obs-studio", "bin", "64bit", "obs64.exe"),
            Path.Combine(_roots.LocalAppData, "obs-studio", "bin", "64bit", "obs64.exe"),
        };

        var found = new List<string>();
        foreach (string c in candidates)
        {
            if (File.Exists(c))
            {
                found.Add(c);
            }
        }
        return found;
    }

    public static bool IsPortable(string exePath)
    {
        // The install root is taken as three levels above the exe, whatever folders those are.
        string installRoot = InstallRoot(exePath);
        string dir = Path.GetDirectoryName(exePath) ?? "";

        // A copy is portable if its install root holds config\obs-studio, or a portable_mode or
        // portable_mode.txt marker, or if a portable_mode marker sits next to the exe.
        if (Directory.Exists(Path.Combine(installRoot, "config", "obs-studio")))
        {
            return true;
        }
        if (File.Exists(Path.Combine(installRoot, "portable_mode"))
            || File.Exists(Path.Combine(installRoot, "portable_mode.txt"))
            || File.Exists(Path.Combine(dir, "portable_mode")))
        {
            return true;
        }
        return false;
    }

    /// <summary>Three levels up from obs64.exe: bin\64bit -> bin -> install root.</summary>
    public static string InstallRoot(string exePath)
    {
        // For example, C:\Tools\obs-studio\bin\64bit\obs64.exe gives C:\Tools\obs-studio. Each ??
        // stops the climb at a drive root instead of returning null.
        string dir = Path.GetDirectoryName(exePath) ?? exePath;     // bin\64bit
        string bin = Path.GetDirectoryName(dir) ?? dir;             // bin
        return Path.GetDirectoryName(bin) ?? bin;                   // the installed copy's folder
    }

    /// <summary>
    /// With the example above, this is C:\Tools\obs-studio\config\obs-studio, the folder
    /// BuildInstalls checks for ConfigExists.
    /// </summary>
    public static string PortableConfigRoot(string exePath) =>
        Path.Combine(InstallRoot(exePath), "config", "obs-studio");

    // ------------------------------------------------------------------ internals

    private List<RecorderInstall> BuildInstalls(IReadOnlyList<string> exes)
    {
        // The appdata entry, when present, comes first, followed by one entry per portable exe in
        // FindExes order.
        var installs = new List<RecorderInstall>();

        // Collects the exes for which IsPortable is false.
        var portableExes = new List<string>();
        foreach (string e in exes)
        {
            if (!IsPortable(e))
            {
                portableExes.Add(e);
            }
        }

        string appData = _roots.RecorderConfigRoot;
        // The installed-copy entry appears when its config root exists or any collected exe
        // exists. ExePath is the first such exe, and ConfigExists reflects the folder alone.
        if (Directory.Exists(appData) || portableExes.Count > 0)
        {
            installs.Add(new RecorderInstall {
                Id = "appdata",
                DisplayName = "Installed copy",
                ExePath = portableExes.Count > 0 ? portableExes[0] : null,
                ConfigRoot = appData,
                Portable = false,
                ConfigExists = Directory.Exists(appData)
            });
        }

        foreach (string exe in exes)
        {
            if (!IsPortable(exe))
            {
                continue;
            }
            string configRoot = PortableConfigRoot(exe);
            // Each portable copy is identified by its own config root path, which is what Inspect
            // later matches against.
            installs.Add(new RecorderInstall {
                Id = configRoot,
                DisplayName = "Portable copy (" + InstallRoot(exe) + ")",
                ExePath = exe,
                ConfigRoot = configRoot,
                Portable = true,
                ConfigExists = Directory.Exists(configRoot)
            });
        }
        return installs;
    }

    private static IReadOnlyList<string> LaunchExesFor(RecorderInstall install, IReadOnlyList<string> exes)
    {
        // A portable copy launches only with its own exe, and gets none if that exe is unknown.
        if (install.Portable)
        {
            if (!string.IsNullOrEmpty(install.ExePath))
            {
                return new[] { install.ExePath! };
            }
            return Array.Empty<string>();
        }

        // The installed copy launches with the non-portable exes only.
        var result = new List<string>();
        // The installed copy gets every non-portable exe, in FindExes order.
        foreach (string e in exes)
        {
            if (!IsPortable(e))
            {
                result.Add(e);
            }
        }
        return result;
    }

    /// <summary>
    /// Keeps the first occurrence of each folder and preserves order, comparing every pair with
    /// PathRules.Same.
    /// </summary>
    private static List<string> DistinctFolders(List<string> folders)
    {
        var result = new List<string>();
        foreach (string f in folders)
        {
            bool dup = false;
            foreach (string kept in result)
            {
                if (PathRules.Same(kept, f))
                {
                    dup = true;
                    break;
                }
            }
            if (!dup)
            {
                result.Add(f);
            }
        }
        return result;
    }

    /// <summary>
    /// Only null and "" are skipped; a whitespace-only value such as " " is returned as it is.
    /// </summary>
    private static string? First(params string?[] values)
    {
        foreach (string? v in values)
        {
            if (!string.IsNullOrEmpty(v))
            {
                return v;
            }
        }
        return null;
    }

    /// <summary>
    /// Trims the value, then accepts true, 1 or yes in any case. Any other non-blank value, such as
    /// "false", "on" or "2", gives false rather than the fallback; only null or blank input gives
    /// the fallback.
    /// </summary>
    public static bool Bool(string? value, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }
        string v = value!.Trim();
        return v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("1", StringComparison.OrdinalIgnoreCase) || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }
}
