using System.Text;
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core.Tests;

// Push-to-talk, replay budget, radio note and Cadence links: what Apply and Migrate call.
public class MicTests
{
    /// <summary>
    /// Reads the saved collection from disk each time, so asserts see what was written. Single
    /// throws unless there is exactly one Mic/Aux.
    /// </summary>
    private static JsonObject Mic(ObsTree obs) =>
        JsonNode.Parse(File.ReadAllText(obs.ScenePath))!["sources"]!.AsArray()
            .Single(s => (string?)s!["name"] == "Mic/Aux")!.AsObject();

    [Fact]
    public void PushToTalkIsPlannedThenSetAndReadBack()
    {
        using var obs = new ObsTree();
        var clip = new ClipChoices { MicPtt = KeyChoice.V, MicPttExtra = KeyChoice.Mouse4 };
        // The plan only predicts. The file has no push-to-talk flag until TryApply runs.
        var plan = MicPtt.Plan(obs.Config, clip);
        Assert.True(plan.Changed);
        Assert.Equal("Push-to-talk for Mic/Aux is V or Mouse 4.", plan.Note);
        Assert.Null(Mic(obs)["push-to-talk"]);

        var applied = MicPtt.TryApply(obs.Config, clip);
        Assert.Equal(plan.Note, applied.Note);
        Assert.True((bool)Mic(obs)["push-to-talk"]!);
        // Both keys are stored in the order chosen, as OBS key names, under libobs.push-to-talk.
        Assert.Equal("[{\"key\":\"OBS_KEY_V\"},{\"key\":\"OBS_KEY_MOUSE4\"}]", Mic(obs)["hotkeys"]!["libobs.push-to-talk"]!.ToJsonString());
        Assert.Equal("OBS_KEY_V", MicPtt.ExistingKey(obs.Config)!.ObsKey);
        // Applying the same choices again changes nothing.
        Assert.False(MicPtt.TryApply(obs.Config, clip).Changed);

        // The release delay is applied on its own, and a second call changes nothing.
        var delay = MicPtt.ApplyReleaseDelay(obs.Config);
        Assert.True(delay.Changed);
        Assert.Equal(MicPtt.ReleaseDelayMilliseconds, (int)Mic(obs)["push-to-talk-delay"]!);
        Assert.False(MicPtt.ApplyReleaseDelay(obs.Config).Changed);
    }

    [Fact]
    public void AnExistingKeyIsReplacedOnlyWhenAsked()
    {
        using var obs = new ObsTree();
        MicPtt.TryApply(obs.Config, new ClipChoices { MicPtt = KeyChoice.V });
        // A different key without ReplaceExistingMicPtt keeps the key already set.
        var kept = MicPtt.TryApply(obs.Config, new ClipChoices { MicPtt = KeyChoice.C });
        Assert.False(kept.Changed);
        Assert.Equal("OBS_KEY_V", MicPtt.ExistingKey(obs.Config)!.ObsKey);
        Assert.True(MicPtt.TryApply(obs.Config, new ClipChoices { MicPtt = KeyChoice.C, ReplaceExistingMicPtt = true }).Changed);
        Assert.Equal("OBS_KEY_C", MicPtt.ExistingKey(obs.Config)!.ObsKey);
    }

    [Fact]
    public void NoMicOrNoKeyLeavesTheCollectionAlone()
    {
        using var obs = new ObsTree();
        Assert.Equal("Push-to-talk is not changed.", MicPtt.TryApply(obs.Config, new ClipChoices()).Note);
        var root = JsonNode.Parse(ObsTree.Scene)!.AsObject();
        // Index 2 is Mic/Aux in ObsTree.Scene.
        root["sources"]!.AsArray().RemoveAt(2);
        File.WriteAllText(obs.ScenePath, root.ToJsonString());
        var none = MicPtt.TryApply(obs.Config, new ClipChoices { MicPtt = KeyChoice.V });
        Assert.False(none.Changed);
        Assert.Equal("No microphone source was found, so push-to-talk was not set.", none.Note);
        // A missing mic is only a note, while an unparseable collection gives a warning.
        Assert.Null(none.Warning);
        Assert.Null(MicPtt.ExistingKey(obs.Config));

        File.WriteAllText(obs.ScenePath, "[");
        Assert.NotNull(MicPtt.TryApply(obs.Config, new ClipChoices { MicPtt = KeyChoice.V }).Warning);
    }

    [Fact]
    public void ReplayBudgetAddsHeadroomAndSizesFromTheCanvas()
    {
        // 120 seconds is written as 125, five seconds of headroom.
        Assert.Equal(125, ReplayBudget.WrittenSeconds(120));
        // 120 seconds at 1920x1080 and 60 fps gives 932 MB. A smaller canvas gives less.
        Assert.Equal(932, ReplayBudget.Megabytes(120, 1920, 1080, 60));
        Assert.True(ReplayBudget.Megabytes(120, 1280, 720, 30) < ReplayBudget.Megabytes(120, 1920, 1080, 30));
        // No choice lands on the old fixed values that Verify rejects.
        foreach (var seconds in ClipLength.Options.Select(o => o.Seconds))
        {
            Assert.NotEqual(302, ReplayBudget.WrittenSeconds(seconds));
            foreach (var (w, h) in new[] { (1920, 1080), (1280, 720) })
                foreach (var fps in new[] { 30, 60, 120 })
                    Assert.NotEqual(2560, ReplayBudget.Megabytes(seconds, w, h, fps));
        }
    }

    [Fact]
    public void RadioNoteNamesTheKeys()
    {
        // With no keys chosen, the note says so.
        Assert.Equal("Radio push-to-talk: none chosen.", RadioPtt.Note(KeyBind.Unset, KeyBind.Unset));
        Assert.Equal("Radio push-to-talk: X or Caps Lock. OBS is not changed for it.", RadioPtt.Note(KeyChoice.X, KeyChoice.CapsLock));
    }

    /// <summary>A Unicode shell link with a working folder and arguments, and an extra-data tail.</summary>
    private static byte[] Link(string workingDir, string arguments)
    {
        // The header is 0x4C bytes, and its first field holds that same size.
        var header = new byte[0x4C];
        BitConverter.GetBytes(0x4C).CopyTo(header, 0);
        // Has a working folder, has arguments, Unicode.
        BitConverter.GetBytes(0x10u | 0x20u | 0x80u).CopyTo(header, 20);
        var bytes = new List<byte>(header);
        foreach (var text in new[] { workingDir, arguments })
        {
            // Each string is a 16-bit character count, then the UTF-16 text.
            bytes.AddRange(BitConverter.GetBytes((ushort)text.Length));
            bytes.AddRange(Encoding.Unicode.GetBytes(text));
        }
        // Four zero bytes end the extra-data list.
        bytes.AddRange(new byte[4]);
        return bytes.ToArray();
    }

    [Fact]
    public void CadenceLinksFollowTheCompanionRoot()
    {
        using var obs = new ObsTree();
        var old = Path.Combine(obs.Roots.AppData, "OBSConfigurator");
        var desktop = Path.Combine(obs.Roots.UserProfile, "Desktop");
        Directory.CreateDirectory(desktop);
        // Only this link holds the old folder exactly. A folder that merely starts with the old
        // path is not retargeted.
        File.WriteAllBytes(Path.Combine(desktop, "Cadence.lnk"), Link(old, "--cadence --data \"" + old + "\""));
        File.WriteAllBytes(Path.Combine(desktop, "Other.lnk"), Link(old + "Two", "--cadence"));

        Assert.Equal(1, CadenceLinks.Retarget(obs.Roots));
        // The rewritten link is byte-equal to one built fresh with the new root, so the string
        // counts are rewritten too.
        Assert.Equal(Link(obs.Roots.CompanionDir, "--cadence --data \"" + obs.Roots.CompanionDir + "\""),
            File.ReadAllBytes(Path.Combine(desktop, "Cadence.lnk")));
        // A second run finds nothing left to change.
        Assert.Equal(0, CadenceLinks.Retarget(obs.Roots));
    }

    [Fact]
    public void MigrateBringsALegacyFolderIntoTheCurrentRoot()
    {
        using var obs = new ObsTree();
        // The legacy folder is moved and then removed. Its licence product is renamed, and the
        // move is logged.
        obs.Tree.File("Users/p/AppData/Roaming/OBSConfigurator/state.json", "{\"setupCompleted\":true}");
        obs.Tree.File("Users/p/AppData/Roaming/OBSConfigurator/license.json", "{\"product\":\"VelriFen Setup\",\"key\":\"K\"}");
        CompanionStore.Migrate(obs.Roots);
        Assert.False(Directory.Exists(Path.Combine(obs.Roots.AppData, "OBSConfigurator")));
        Assert.Contains("\"VelriFen Configurator\"", File.ReadAllText(Path.Combine(obs.Roots.CompanionDir, "license.json")));
        Assert.Contains("migrated to VelriFenConfig", File.ReadAllText(Path.Combine(obs.Roots.CompanionDir, "setup.log")));

        // A second legacy folder only fills the gaps and is kept aside.
        obs.Tree.File("Users/p/AppData/Roaming/VelriFenSetup/state.json", "{}");
        obs.Tree.File("Users/p/AppData/Roaming/VelriFenSetup/extra.txt", "x");
        CompanionStore.Migrate(obs.Roots);
        // The existing state.json is kept, the new file is copied in, and the folder is renamed
        // .migrated.
        Assert.Contains("setupCompleted", File.ReadAllText(Path.Combine(obs.Roots.CompanionDir, "state.json")));
        Assert.True(File.Exists(Path.Combine(obs.Roots.CompanionDir, "extra.txt")));
        Assert.True(Directory.Exists(Path.Combine(obs.Roots.AppData, "VelriFenSetup.migrated")));

        // Beside an existing .migrated folder, the old configurator's identity is copied once.
        obs.Tree.File("Users/p/AppData/Roaming/ClipperConfigurator.migrated/state.json", "{}");
        obs.Tree.File("Users/p/AppData/Roaming/ClipperConfigurator/state.json", "{\"old\":true}");
        CompanionStore.Migrate(obs.Roots);
        // The old configurator's state is copied in.
        Assert.Contains("old", File.ReadAllText(Path.Combine(obs.Roots.CompanionDir, "state.json")));
        File.WriteAllText(Path.Combine(obs.Roots.CompanionDir, "state.json"), "{\"mine\":true}");
        // The AppData overload returns false when there is nothing to do, and does not copy again.
        Assert.False(CompanionStore.Migrate(obs.Roots.AppData));
        Assert.Contains("mine", File.ReadAllText(Path.Combine(obs.Roots.CompanionDir, "state.json")));
    }
}
