namespace VelriFen.Setup.Core.Tests;

// Keys.
public class KeyTests
{
    [Fact]
    public void VirtualKeysMapToObsNamesAndBack()
    {
        // The modifiers are labelled Ctrl first, then Shift.
        var bind = ObsKeyMap.FromVirtualKey(100, shift: true, control: true, alt: false, command: false)!;
        Assert.Equal("OBS_KEY_NUM4", bind.ObsKey);
        Assert.Equal("Ctrl+Shift+Num 4", bind.Label);
        // Virtual keys without an OBS name give null.
        Assert.Null(ObsKeyMap.FromVirtualKey(160, false, false, false, false));
        Assert.Null(ObsKeyMap.ToObsName(3));
        // Each of these maps to an OBS name and back to the same code.
        foreach (var vk in new[] { 70, 119, 5, 145, 48, 100 })
        {
            Assert.Equal(vk, ObsKeyMap.VirtualKey(ObsKeyMap.ToObsName(vk)!));
        }
        // A lone F is the letter, and F+8 is no key.
        Assert.Equal('F', ObsKeyMap.VirtualKey("OBS_KEY_F"));
        Assert.Equal(0, ObsKeyMap.VirtualKey("OBS_KEY_F+8"));
        // Names without the OBS_KEY_ prefix give 0.
        Assert.Equal(0, ObsKeyMap.VirtualKey("F8"));
    }

    [Fact]
    public void StoredKeysRebuildWithTheirLabel()
    {
        var stored = KeyBind.FromStored("OBS_KEY_MOUSE5", false, true, false, false, null);
        Assert.Equal("Ctrl+Mouse 5", stored.Label);
        // A blank stored key yields the shared Unset, whatever the modifiers and label.
        Assert.Same(KeyBind.Unset, KeyBind.FromStored(" ", true, true, true, true, "x"));
        // Unset never matches, not even itself, so two unset keys never clash.
        Assert.False(KeyBind.Unset.SameCombo(KeyBind.Unset));
    }

    [Fact]
    public void FiveMBindsMovesABoundSaveKeyToTheFirstFreeOne()
    {
        const string cfg = "bind keyboard F12 \"e\"\n# bind keyboard MOUSE_5 x\nrbind MOUSE_5 y\n";
        // Both a bind with a device and an rbind count. MOUSE_5 matches OBS_KEY_MOUSE5.
        Assert.True(FiveMBinds.IsBound(cfg, "OBS_KEY_F12"));
        Assert.True(FiveMBinds.IsBound(cfg, "OBS_KEY_MOUSE5"));
        Assert.False(FiveMBinds.IsBound(cfg, "OBS_KEY_PAUSE"));
        // Lines commented with # or // are ignored.
        Assert.False(FiveMBinds.IsBound("// bind F9 x", "OBS_KEY_F9"));

        var moved = FiveMBinds.Prefer(new ClipChoices(), cfg);
        // F12 is bound in the cfg, so the save key moves to Pause.
        Assert.Equal("OBS_KEY_PAUSE", moved.SaveReplay.ObsKey);
        // With no cfg the choice stands.
        Assert.Equal("OBS_KEY_F12", FiveMBinds.Prefer(new ClipChoices(), null).SaveReplay.ObsKey);
    }

    [Fact]
    public void FiveMCfgIsFoundUnderAppData()
    {
        using var tree = new TempTree();
        var roots = new SetupRoots { AppData = tree.Path("Roaming"), LocalAppData = tree.Path("Local") };
        Assert.Null(FiveMBinds.ReadCfg(roots));
        tree.File("Local/FiveM/FiveM.app/fivem.cfg", "bind F9 x");
        tree.File("Roaming/CitizenFX/fivem.cfg", "bind F8 x");
        // With both files present, the Roaming CitizenFX one is read.
        Assert.Equal("bind F8 x", FiveMBinds.ReadCfg(roots));
    }

    [Fact]
    public void ScreenshotKeySkipsF12AltTheClipKeyAndFiveMBinds()
    {
        var choices = new ClipChoices
        {
            ScreenshotEnabled = true,
            ScreenshotKey = KeyBind.F12,
            MicPtt = KeyBind.Named("OBS_KEY_SCROLLLOCK", "Scroll Lock"),
        };
        var preferred = ScreenshotKeys.Prefer(choices, "bind F8 x");
        // F12 is refused and F8 is bound in the cfg, so F9 is the first free candidate.
        Assert.Equal("OBS_KEY_F9", preferred.ScreenshotKey.ObsKey);
        // A note is given while the choice still holds F12.
        Assert.NotNull(ScreenshotKeys.Note(choices, null));
        Assert.Null(ScreenshotKeys.Note(preferred, "bind F8 x"));
        // Alt+F10 is not acceptable, even with no cfg.
        Assert.False(ScreenshotKeys.Acceptable(KeyChoice.AltF10, null, KeyBind.F12));

        // Disabled screenshots are left alone, and with nothing free the key is cleared.
        var off = choices.WithScreenshot(false, KeyBind.F12);
        Assert.Same(off, ScreenshotKeys.Prefer(off, null));
        // ObsKey[8..] drops the OBS_KEY_ prefix, forming a bind line for every candidate.
        var allBound = string.Join("\n", ScreenshotKeys.Candidates.Select(c => "bind " + c.ObsKey[8..] + " x"));
        Assert.False(ScreenshotKeys.Prefer(choices, allBound).ScreenshotKey.Writes);
        Assert.Equal(0x91, ScreenshotKeys.VirtualKey("OBS_KEY_SCROLLLOCK"));
    }

    [Fact]
    public void NextHoldOpensOnceAfterTwoSeconds()
    {
        var hold = new NextHold();
        // Advancing before a press counts nothing.
        Assert.False(hold.Advance(2500));
        hold.Press();
        Assert.False(hold.Advance(500));
        // That is 500 of the 2000 ms hold.
        Assert.Equal(0.25f, hold.Progress);
        // It fires once when the total reaches 2000 ms. Later advances do not fire again.
        Assert.True(hold.Advance(2000));
        Assert.False(hold.Advance(3000));
        // Releasing after the hold completed returns false, and the progress stays full.
        Assert.False(hold.Release());
        Assert.Equal(1f, hold.Progress);

        hold.Press();
        hold.Advance(1000);
        // A release before 2000 ms returns true and resets the progress.
        Assert.True(hold.Release());
        Assert.Equal(0f, hold.Progress);
    }

    [Fact]
    public void InputHooksReleaseEveryActionOnceEvenWhenOneThrows()
    {
        var released = new List<int>();
        InputHooks.Register(() => released.Add(1));
        InputHooks.Register(() => throw new InvalidOperationException());
        InputHooks.Register(() => released.Add(3));
        // A throwing action does not stop the ones after it. The second call runs nothing again.
        InputHooks.ReleaseAll();
        InputHooks.ReleaseAll();
        Assert.Equal(new[] { 1, 3 }, released);
    }

    [Fact]
    public void MergedKeysTellPolarAndUuidKeysApart()
    {
        // Input is trimmed, and the tg_ prefix marks a Polar key.
        Assert.True(MergedKeys.IsPolarKey(" tg_abc"));
        Assert.False(MergedKeys.IsPolarKey(""));
        Assert.True(MergedKeys.IsUuidKey(" 0123abcd-89AB-cdef-0123-456789abcdef "));
        // The separators must be hyphens and the digits hex, in either case.
        Assert.False(MergedKeys.IsUuidKey("0123abcd-89AB-cdef-0123_456789abcdef"));
        Assert.False(MergedKeys.IsUuidKey("0123abcd-89AB-cdef-0123-456789abcdeg"));
    }
}
