namespace VelriFen.Setup.Core;

// The recorder encoder choice, for Simple and Advanced output alike. Writing
// only Simple leaves an Advanced profile on its own settings.
public static class EncoderPolicy
{
    // The recorder range we have actually tested. An untested version gets its
    // encoder left alone instead of guessed at.
    public const int MinMajor = 30;
    /// <summary>
    /// Both bounds are inclusive: majors 30 through 32 are written, while 29 or 33 are left alone.
    /// </summary>
    public const int MaxMajor = 32;

    // Advanced-mode id of the hardware NVENC encoder.
    public const string NvencAdvancedId = "obs_nvenc_h264_tex";

    // Decide what to write and whether separate Advanced ids are also needed.
    // `null` version means we do not know what we are pointed at, and the
    // encoder is never touched in that case.
    public static EncoderDecision Decide(ObsVersion? version, GpuKind gpu)
    {
        if (version is null || version.Value.Major < MinMajor || version.Value.Major > MaxMajor)
            return new EncoderDecision
            {
                Write = false,
                Note = version is null
                    ? "Recorder version was not detected. The encoder is left unchanged."
                    : $"Recorder {version} is outside the tested {MinMajor}–{MaxMajor} range. " +
                      "The encoder is left unchanged.",
            };

        // An unknown GPU kind falls to x264. Only NVIDIA writes a preset.
        var (id, preset, note) = gpu switch
        {
            GpuKind.Intel  => ("qsv", false, $"Simple-mode encoder set to qsv for recorder {version}."),
            GpuKind.Amd    => ("amd", false, $"Simple-mode encoder set to amd for recorder {version}."),
            GpuKind.Nvidia => ("nvenc", true, $"Simple-mode encoder set to nvenc for recorder {version}."),
            _              => ("x264", false, $"Simple-mode encoder left at x264 for recorder {version}."),
        };
        // Only nvenc sets an Advanced id. Other encoders leave AdvancedId null.
        return new EncoderDecision
        {
            Write = true,
            Id = id,
            WritePreset = preset,
            AdvancedId = id == "nvenc" ? NvencAdvancedId : null,
            Note = note,
        };
    }

    // Resolve an NVIDIA decision against whether the encoder module is
    // present. Applied at write time, because that is the moment the answer
    // is knowable.
    public static EncoderDecision AfterProbe(EncoderDecision decision, NvencOutcome outcome)
    {
        // Decisions that write nothing, or write a non-nvenc encoder, pass through unchanged.
        if (!decision.Write || decision.Id != "nvenc") return decision;
        if (outcome.AllowsNvenc) return decision;

        // The nvenc preset is dropped for an x264 preset. FellBack marks the switch, and Note is
        // left empty.
        return new EncoderDecision
        {
            Write = true,
            Id = "x264",
            WritePreset = false,
            WriteX264Preset = true,
            FellBack = true,
            // Advanced profiles move to the software encoder too.
            AdvancedId = decision.AdvancedId is not null ? "obs_x264" : null,
            Note = "",
        };
    }

    // True when the install or its log show the OBS NVENC encoder module.
    // A log that says the module failed or NVENC is unsupported wins over
    // the dll being present.
    public static bool ObsNvencAvailable(SetupRoots roots, string recorderExe,
        string? configRoot)
    {
        // Checked first, so a log rejection beats a present dll.
        if (LogRejectsNvenc(configRoot)) return false;
        if (DllPresent(roots, recorderExe)) return true;
        // No module in any known location: go by what the log says.
        return LogSupportsNvenc(configRoot);
    }

    private static bool DllPresent(SetupRoots roots, string recorderExe)
    {
        foreach (var path in DllCandidates(roots, recorderExe))
            if (File.Exists(path)) return true;
        return false;
    }

    /// <summary>
    /// The recorder's own install tree comes first, then three default roots, which are checked
    /// only under 64bit.
    /// </summary>
    private static IEnumerable<string> DllCandidates(SetupRoots roots, string recorderExe)
    {
        if (!string.IsNullOrWhiteSpace(recorderExe))
        {
            var install = ObsLocator.InstallRoot(recorderExe);
            yield return Path.Combine(install, "obs-plugins", "64bit", "obs-nvenc.dll");
            yield return Path.Combine(install, "obs-plugins", "obs-nvenc.dll");
        }
        // Default install locations.
        foreach (var root in new[]
        {
            Path.Combine(roots.ProgramFiles, "obs-studio"),
            Path.Combine(roots.ProgramFilesX86, "obs-studio"),
            Path.Combine(roots.LocalAppData, "Programs", "obs-studio"),
        })
            yield return Path.Combine(root, "obs-plugins", "64bit", "obs-nvenc.dll");
    }

    private static bool LogRejectsNvenc(string? configRoot)
    {
        var text = ReadLogHead(configRoot);
        // No readable log is not a rejection.
        if (text is null) return false;
        return text.Contains("NVENC not supported", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Failed to initialize module 'obs-nvenc", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LogSupportsNvenc(string? configRoot)
    {
        var text = ReadLogHead(configRoot);
        return text is not null && text.Contains("NVENC supported", StringComparison.OrdinalIgnoreCase);
    }

    // Newest log in the configuration directory. Logs can be large, so read
    // the head only.
    private static string? ReadLogHead(string? configRoot)
    {
        if (string.IsNullOrWhiteSpace(configRoot)) return null;
        var logs = Path.Combine(configRoot, "logs");
        if (!Directory.Exists(logs)) return null;
        FileInfo? newest = null;
        // Newest by last write time among *.txt. On a tie, the first file enumerated is kept.
        foreach (var file in new DirectoryInfo(logs).EnumerateFiles("*.txt"))
            if (newest is null || file.LastWriteTimeUtc > newest.LastWriteTimeUtc) newest = file;
        if (newest is null) return null;
        try
        {
            // FileShare.ReadWrite lets this open a log the running recorder still holds open for
            // writing.
            using var stream = newest.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // At most 256 * 1024 = 262,144 characters are read, so later lines are never searched.
            var buffer = new char[256 * 1024];
            using var reader = new StreamReader(stream);
            var read = reader.Read(buffer, 0, buffer.Length);
            return new string(buffer, 0, read);
        }
        catch { return null; }
    }
}
