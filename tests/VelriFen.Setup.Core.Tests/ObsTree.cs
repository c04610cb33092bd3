namespace VelriFen.Setup.Core.Tests;

/// <summary>
/// A made Windows-like user tree under a temp folder: the roots SetupService takes, with an
/// installed OBS that has been opened once (one profile, one scene collection with a mic).
/// </summary>
public sealed class ObsTree : IDisposable
{
    /// <summary>
    /// Three sources: a scene holding only Overlay, the image, and the mic at index 2, which tests
    /// remove by index. The mic has only a mute hotkey, so push-to-talk starts absent.
    /// </summary>
    public const string Scene = """
        {"current_scene":"Scene","current_program_scene":"Scene","name":"Untitled",
         "scene_order":[{"name":"Scene"}],
         "sources":[
          {"id":"scene","name":"Scene","uuid":"s-1","settings":{"id_counter":1,"items":[{"name":"Overlay","id":1}]}},
          {"id":"image_source","name":"Overlay","uuid":"o-1","settings":{}},
          {"id":"wasapi_input_capture","name":"Mic/Aux","uuid":"m-1","settings":{"device_id":"default"},"hotkeys":{"libobs.mute":[]}}
         ]}
        """;

    public readonly TempTree Tree = new();
    public readonly SetupRoots Roots;

    /// <summary>
    /// Passing false leaves the collection file absent, for the no-collection cases.
    /// </summary>
    public ObsTree(bool withScene = true)
    {
        Roots = new SetupRoots
        {
            AppData = Tree.Path("Users/p/AppData/Roaming"),
            LocalAppData = Tree.Path("Users/p/AppData/Local"),
            ProgramFiles = Tree.Path("Program Files"),
            ProgramFilesX86 = Tree.Path("Program Files (x86)"),
            UserProfile = Tree.Path("Users/p"),
            Videos = Tree.Path("Users/p/Videos"),
            CompanionDir = Tree.Path("Users/p/AppData/Roaming/VelriFenConfig"),
            RecorderConfigRoot = Tree.Path("Users/p/AppData/Roaming/obs-studio"),
            TesticleDir = Tree.Path("Users/p/AppData/Local/TesticleGaming"),
        };
        Tree.File("Program Files/obs-studio/bin/64bit/obs64.exe");
        Tree.File("Users/p/AppData/Roaming/obs-studio/global.ini", "[General]\nFirstRun=true\n");
        // Points at profile Clips and collection Untitled, which Basic and ScenePath assume.
        Tree.File("Users/p/AppData/Roaming/obs-studio/user.ini", "[Basic]\nProfile=Clips\nProfileDir=Clips\nSceneCollection=Untitled\nSceneCollectionFile=Untitled\n[BasicWindow]\nDockState=AAAA\n");
        // The replay buffer starts off, and the base canvas is 1920x1080. The video path uses
        // forward slashes.
        Tree.File("Users/p/AppData/Roaming/obs-studio/basic/profiles/Clips/basic.ini",
            "[Output]\nMode=Simple\n[SimpleOutput]\nFilePath=" + Roots.Videos.Replace('\\', '/') + "\nRecRB=false\n[Video]\nBaseCX=1920\nBaseCY=1080\n[Hotkeys]\nOBSBasic.StartRecording={}\n");
        // A log file with a version line, as OBS leaves after being opened.
        Tree.File("Users/p/AppData/Roaming/obs-studio/logs/2026-12-14 12-00-00.txt", "OBS 31.0.2 (64-bit, windows)\n");
        if (withScene)
        {
            Tree.File("Users/p/AppData/Roaming/obs-studio/basic/scenes/Untitled.json", Scene);
        }
    }

    public string Config => Roots.RecorderConfigRoot;
    public string Basic => Path.Combine(Config, "basic", "profiles", "Clips", "basic.ini");
    public string ScenePath => Path.Combine(Config, "basic", "scenes", "Untitled.json");

    /// <summary>FiveM's game exe in its install tree, as FiveMCapture finds it.</summary>
    public string InstallFiveM() =>
        Path.GetFileName(Tree.File("Users/p/AppData/Local/FiveM/FiveM.app/data/FiveM_b3095_GTAProcess.exe"));

    public void Dispose() => Tree.Dispose();
}
