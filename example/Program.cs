// The library's example: builds the roots under a folder given on the command line (a made
// Windows-like user tree, never the real one), hands in the caller's probes as the app would,
// and runs the main jobs, printing what they return.
//
//   dotnet run --project example -- <folder>

using System.Diagnostics;
using VelriFen.AppCore;
using VelriFen.Setup.Core;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Example <folder holding a made user tree>");
    return 2;
}
var top = Path.GetFullPath(args[0]);
var appData = Path.Combine(top, "AppData", "Roaming");
var roots = new SetupRoots
{
    AppData = appData,
    LocalAppData = Path.Combine(top, "AppData", "Local"),
    ProgramFiles = Path.Combine(top, "Program Files"),
    ProgramFilesX86 = Path.Combine(top, "Program Files (x86)"),
    UserProfile = Path.Combine(top, "User"),
    Videos = Path.Combine(top, "User", "Videos"),
    CompanionDir = Path.Combine(appData, Product.Folder),
    RecorderConfigRoot = Path.Combine(appData, "obs-studio"),
    TesticleDir = Path.Combine(top, "AppData", "Local", "TesticleGaming"),
};

var service = new SetupService(roots, new ObsProcess(), new NoGpuReading(), new NvidiaFiles(roots), startup: new MemoryRecorderStartup());

var found = service.Detect();
Console.WriteLine("Detect: " + found.Kind + ". " + found.Note);
Console.WriteLine("  profile " + found.ProfileName + ", version " + found.Version + ", save folder " + found.RecordPath);

var request = new ApplyRequest
{
    ConfigRoot = found.ConfigRoot ?? "",
    BasicIniPath = found.BasicIniPath ?? "",
    RequestedPath = service.SuggestedClipFolder(),
    Version = found.Version,
    ProfileName = found.ProfileName,
    RecorderExe = found.LaunchExes.FirstOrDefault(),
    Clip = ClipChoices.SuggestedPackage(),
};
var preview = service.Preview(request);
Console.WriteLine("Preview: can apply " + preview.CanAttempt + (preview.BlockingMessage is null ? "" : ", blocked: " + preview.BlockingMessage));
foreach (var line in preview.Changes) Console.WriteLine("  change: " + line);
foreach (var line in preview.Warnings) Console.WriteLine("  warning: " + line);

var applied = service.Apply(request);
Console.WriteLine("Apply: ok " + applied.Ok + " (" + applied.Code + ") " + applied.Message);

var match = service.ReadMatch();
Console.WriteLine("ReadMatch: " + match.Level + ". " + match.Summary);

foreach (var item in service.ReadHealth().Items)
{
    Console.WriteLine("Health: " + item.Kind + " " + item.Id + ": " + item.Title + (item.FixId is null ? "" : " [fix " + item.FixId + "]"));
}

var backups = service.ListBackups();
Console.WriteLine("Backups: " + backups.Count);
foreach (var backup in backups) Console.WriteLine("  " + backup.Id + " " + backup.Reason + ", " + backup.FileCount + " files");

var face = service.LookAtClips(recorderRunning: new ObsProcess().IsRecorderRunning(), settled: true);
Console.WriteLine("LookAtClips: buffer " + face.Buffer + ", instant replay " + face.InstantReplay);

var shot = service.PlanScreenshot();
Console.WriteLine("PlanScreenshot: " + shot.SourceName + " -> " + shot.FilePath);
return 0;

/// <summary>OBS counts as running while an obs64 process is.</summary>
sealed class ObsProcess : IProcessGate
{
    public bool IsRecorderRunning()
    {
        var found = Process.GetProcessesByName("obs64");
        foreach (var process in found) process.Dispose();
        return found.Length > 0;
    }
}

/// <summary>This example reads no graphics adapter; OBS's own NVENC files then decide.</summary>
sealed class NoGpuReading : IGpuProbe
{
    public GpuKind Detect() => GpuKind.Unknown;
}

/// <summary>Instant Replay from NVIDIA's own settings files; Game Bar is not read here.</summary>
sealed class NvidiaFiles(SetupRoots roots) : IConflictProbe
{
    public ConflictReport Probe() => ConflictCopy.FromSignals(null, InstantReplaySignals.Read(roots.LocalAppData));
}
