using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core.Tests;

// Game window and chime: GameScenes and ClipChime.
public class SceneTests
{
    [Fact]
    public void ApplyAddsGameCaptureToTheRecordedScene()
    {
        using var obs = new ObsTree();
        // The fresh collection has no game capture.
        Assert.Equal(RecordingKind.NotSetUp, GameScenes.Inspect(obs.Config).Kind);

        var result = GameScenes.TryApply(obs.Config, null);
        Assert.True(result.Changed);
        Assert.Equal(RecordingKind.Matched, GameScenes.Inspect(obs.Config).Kind);
        Assert.Equal("Recording is Game Capture on Scene.", result.Note);
        Assert.Equal("Game Capture", GameScenes.ScreenshotSource(obs.Config));

        // The capture goes under the overlay, and a second apply keeps it as it is.
        var items = JsonNode.Parse(File.ReadAllText(obs.ScenePath))!["sources"]![0]!["settings"]!["items"]!.AsArray();
        // The capture is inserted before Overlay in the item list, so the overlay stays drawn
        // above it.
        Assert.Equal(new[] { "Game Capture", "Overlay" }, items.Select(i => (string)i!["name"]!));
        Assert.False(GameScenes.TryApply(obs.Config, null).Changed);
    }

    [Fact]
    public void RematchFollowsTheFiveMWindowOnlyWhenFiveMIsInstalled()
    {
        using var obs = new ObsTree();
        // Rematch does nothing before a capture exists.
        Assert.False(GameScenes.Rematch(obs.Config, null).Changed);
        GameScenes.TryApply(obs.Config, null);

        var exe = obs.InstallFiveM();
        // FindExe returns the file name only.
        Assert.Equal(exe, FiveMCapture.FindExe(obs.Roots));
        var result = GameScenes.Rematch(obs.Config, exe);
        Assert.True(result.Changed);
        var settings = JsonNode.Parse(File.ReadAllText(obs.ScenePath))!["sources"]!.AsArray()
            .Single(s => (string?)s!["id"] == "game_capture")!["settings"]!;
        // Window mode, the FiveM class setting, and priority 0.
        Assert.Equal(("window", FiveMCapture.WindowClassSetting, 0), ((string?)settings["capture_mode"], (string?)settings["window"], (int)settings["priority"]!));
    }

    [Fact]
    public void ACaptureInAnotherSceneIsBroughtIntoTheRecordedOne()
    {
        using var obs = new ObsTree();
        var root = JsonNode.Parse(ObsTree.Scene)!.AsObject();
        // A second scene, Gaming, holds a game_capture source.
        root["sources"]!.AsArray().Add(JsonNode.Parse("""{"id":"scene","name":"Gaming","settings":{"items":[{"name":"GTA"}]}}"""));
        root["sources"]!.AsArray().Add(JsonNode.Parse("""{"id":"game_capture","name":"GTA","settings":{}}"""));
        File.WriteAllText(obs.ScenePath, root.ToJsonString());

        var status = GameScenes.Inspect(obs.Config);
        Assert.Equal((RecordingKind.GameElsewhere, "Gaming"), (status.Kind, status.OtherScene));
        // A capture in another scene still counts as matched.
        Assert.True(GameWindowMatch.Matched(status));
        GameScenes.TryApply(obs.Config, null);
        Assert.Equal(RecordingKind.Matched, GameScenes.Inspect(obs.Config).Kind);
        // Apply reuses the existing capture instead of adding a second one.
        Assert.Single(JsonNode.Parse(File.ReadAllText(obs.ScenePath))!["sources"]!.AsArray(), s => (string?)s!["id"] == "game_capture");
    }

    [Fact]
    public void AnUnreadableOrMissingCollectionIsReportedNotThrown()
    {
        using var obs = new ObsTree();
        File.WriteAllText(obs.ScenePath, "{ not json");
        Assert.Equal(RecordingKind.Unreadable, GameScenes.Inspect(obs.Config).Kind);
        var result = GameScenes.TryApply(obs.Config, null);
        Assert.False(result.Changed);
        Assert.NotNull(result.Warning);
        // An unreadable collection gives a warning and needs manual setup.
        Assert.True(GameWindowMatch.NeedsManual(result.Status.Kind));

        File.Delete(obs.ScenePath);
        // A missing file, or a null config, reads as Unknown.
        Assert.Equal(RecordingKind.Unknown, GameScenes.Inspect(obs.Config).Kind);
        Assert.Equal(RecordingKind.Unknown, GameScenes.Inspect(null).Kind);
    }

    [Fact]
    public void ScenePathFollowsTheCollectionPointer()
    {
        using var obs = new ObsTree();
        Assert.Equal(obs.ScenePath, MicPtt.ScenePath(obs.Config));
        // The global.ini pointer under [Basic] decides the collection.
        File.WriteAllText(Path.Combine(obs.Config, "user.ini"), "[Basic]\nProfileDir=Clips\n");
        File.WriteAllText(Path.Combine(obs.Config, "global.ini"), "[Basic]\nSceneCollectionFile=Other\n");
        Assert.Equal(Path.Combine(obs.Config, "basic", "scenes", "Other.json"), MicPtt.ScenePath(obs.Config));
        // Without a pointer the only collection there is used.
        File.WriteAllText(Path.Combine(obs.Config, "global.ini"), "");
        Assert.Equal(obs.ScenePath, MicPtt.ScenePath(obs.Config));
        // A blank config gives null.
        Assert.Null(MicPtt.ScenePath(" "));
    }

    [Fact]
    public void ChimeInstallsItsScriptAndTakesItOutAgain()
    {
        using var obs = new ObsTree();
        var on = ClipChime.Apply(obs.Roots, obs.Config, true);
        Assert.True(on.Registered, on.Warning);
        var lua = Path.Combine(obs.Roots.CompanionDir, "chime", ClipChime.ScriptFileName);
        var wav = Path.Combine(obs.Roots.CompanionDir, "chime", ClipChime.FallbackFileName);
        Assert.Contains("OBS_FRONTEND_EVENT_REPLAY_BUFFER_SAVED", File.ReadAllText(lua));
        // With no NVIDIA cue, the preferred path in the Lua long bracket is empty.
        Assert.Contains("local preferred = [=[]=]", File.ReadAllText(lua));
        Assert.True(ClipChime.IsPlayableWave(wav));
        Assert.Equal(wav, on.SoundPath);
        var scripts = JsonNode.Parse(File.ReadAllText(obs.ScenePath))!["modules"]!["scripts-tool"]!.AsArray();
        // The script path is stored with forward slashes.
        Assert.Equal(lua.Replace('\\', '/'), (string?)scripts.Single()!["path"]);

        var off = ClipChime.Apply(obs.Roots, obs.Config, false);
        // Turning the chime off removes the modules block entirely, but the script file stays.
        Assert.Contains("chime: removed from Untitled.json", off.Log);
        Assert.Null(JsonNode.Parse(File.ReadAllText(obs.ScenePath))!["modules"]);
        Assert.True(File.Exists(lua));
    }

    [Fact]
    public void ChimePrefersNvidiasCueAndWarnsWithoutACollection()
    {
        // With no collection, the files are still written but the script is not registered.
        using var obs = new ObsTree(withScene: false);
        var cue = ClipChime.PrimaryNvidiaPath(obs.Roots.ProgramFiles);
        Directory.CreateDirectory(Path.GetDirectoryName(cue)!);
        File.WriteAllBytes(cue, ClipChime.FallbackWav());

        var result = ClipChime.Apply(obs.Roots, obs.Config, true);
        Assert.False(result.Registered);
        Assert.StartsWith("Clip chime files were written, but the script was not added", result.Warning);
        Assert.True(result.UsedNvidia);
        var lua = File.ReadAllText(Path.Combine(obs.Roots.CompanionDir, "chime", ClipChime.ScriptFileName));
        // The cue path goes inside a Lua long bracket, with forward slashes.
        Assert.Contains("[=[" + cue.Replace('\\', '/') + "]=]", lua);
    }
}
