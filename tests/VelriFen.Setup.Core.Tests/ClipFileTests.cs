namespace VelriFen.Setup.Core.Tests;

// Clip files.
public class ClipFileTests
{
    /// <summary>
    /// Builds timing for count frames at a steady fps, with a keyframe every keyEvery frames. The
    /// last three values come back in the plan as profile, level and timescale.
    /// </summary>
    private static ClipTrim.Timing Frames(int count, double fps, int keyEvery)
    {
        var pts = Enumerable.Range(0, count).Select(i => i / fps).ToArray();
        var keys = Enumerable.Range(0, count).Select(i => i % keyEvery == 0).ToArray();
        return new ClipTrim.Timing(count / fps, pts.Where((_, i) => keys[i]).ToList(), null, count / fps, fps,
            true, 256000, count / fps, pts, keys, null, 77, 41, 15360);
    }

    [Fact]
    public void SmartCutPlansAHeadUpToTheFirstKeyframe()
    {
        // 1800 frames at 30 fps is 60 s. Keeping the last 10 s starts at 50 s, which is frame
        // 1500. The first keyframe at or after it is 1505 (7 x 215), so there are 5 head frames.
        // The output is 10 x 30 = 300 frames.
        var plan = SmartCut.Build(Frames(1800, 30, 7), 10);
        Assert.True(plan.Ok);
        Assert.Equal(50.0, plan.StartSeconds, 6);
        Assert.Equal(1505 / 30.0, plan.KeyframeSeconds, 6);
        Assert.Equal(5, plan.HeadFrames);
        Assert.Equal(300, plan.OutputFrames);
        Assert.Equal(("main", "4.1", 15360), (plan.Profile, plan.Level, plan.Timescale));
        Assert.True(FrameFloor.Covers(plan.OutputFrames, 10, 10, 30, requireAudio: true));
    }

    [Fact]
    public void SmartCutRejectsWhatItCannotCut()
    {
        Assert.Equal("no frame times", SmartCut.Build(new ClipTrim.Timing(0, [], "x", 0, 0, false, 0, 0), 10).Reason);
        Assert.Equal("unusable duration", SmartCut.Build(Frames(60, 30, 1), 0).Reason);
        // With a keyframe only at frame 0, nothing follows the 50 s cut.
        Assert.Equal("no keyframe after the cut", SmartCut.Build(Frames(1800, 30, 100_000), 10).Reason);
        // The cut lands at 80 s and the next keyframe is at 100 s.
        Assert.Equal("head too long", SmartCut.Build(Frames(3600, 30, 1000), 40).Reason);
    }

    [Fact]
    public void SmartCutArgumentsSeekFloorAndQuote()
    {
        // Six decimals, truncated. Rounding would give 10.000000.
        Assert.Equal("9.999999", SmartCut.SeekToken(9.9999995));
        // NaN becomes zero rather than an invalid argument.
        Assert.Equal("0.000000", SmartCut.SeekToken(double.NaN));
        var mux = SmartCut.MuxArguments(1, 20, 128000, true, 0, "list.txt", "in clip.mp4", "out.mp4");
        Assert.Contains("-t 20 ", mux);
        // The 128000 bit/s audio rate is written in kbit.
        Assert.Contains("-b:a 128k", mux);
        Assert.Contains("-i \"in clip.mp4\"", mux);
        // A single quote inside the path closes the quoting, adds an escaped quote, and reopens.
        Assert.Equal("file '/tmp/it'\\''s.mp4'", SmartCut.ConcatLine("/tmp/it's.mp4"));
        // Empty headers never count as the same.
        Assert.False(SmartCut.SameHeaders(Array.Empty<byte>(), Array.Empty<byte>()));
    }

    [Fact]
    public void FrameFloorStartsEarlierAndReadsProgress()
    {
        Assert.Equal(4.9333, FrameFloor.EarlierStart(5, 60, 3));
        // A zero frame rate gives a start of 0.
        Assert.Equal(0, FrameFloor.EarlierStart(0.01, 0, 10));
        Assert.True(FrameFloor.TryParseProgress("frame=10\nout_time_us=N/A\nframe=12\nout_time_us=500000\n", out var progress));
        // The last block is the one read: frame 12 at 500000 us, which is 0.5 s.
        Assert.Equal(new FrameFloor.Progress(12, 0.5), progress);
        // Without a frame line there is no progress.
        Assert.False(FrameFloor.TryParseProgress("out_time_us=1", out _));
    }

    [Fact]
    public void PreciseOutputNeedsNvencAndWritesAdvOut()
    {
        var nvenc = new EncoderDecision { Write = true, Id = "nvenc" };
        Assert.True(PreciseOutput.Use(new ClipChoices { PreciseKeyframes = true }, nvenc));
        // An encoder that fell back rules out precise output, even with PreciseKeyframes set.
        Assert.False(PreciseOutput.Use(new ClipChoices { PreciseKeyframes = true }, new EncoderDecision { Write = true, Id = "nvenc", FellBack = true }));

        var doc = new IniDocument();
        doc.Set("SimpleOutput", "ABitrate", "160");
        PreciseOutput.WriteAdvOut(doc, @"D:\Clips", new ClipChoices { Quality = "Stream" }, 122, 900);
        // Backslashes are written as forward slashes.
        Assert.Equal("D:/Clips", doc.Get("AdvOut", "RecFilePath"));
        Assert.Equal("160", doc.Get("AdvOut", "Track1Bitrate"));
        Assert.Equal("1920x1080", doc.Get("AdvOut", "RecRescaleRes"));
        // The default quality gives 192 whatever the profile holds. Under the Stream quality
        // above, the profile's 160 was kept.
        Assert.Equal("192", PreciseOutput.TrackBitrate(new ClipChoices(), "160"));

        using var tree = new TempTree();
        var path = PreciseOutput.EncoderPath(tree.Path("profiles/Clips/basic.ini"));
        PreciseOutput.WriteEncoderFile(path);
        Assert.Equal(PreciseOutput.EncoderJson, File.ReadAllText(path));
    }

    [Fact]
    public void StagingLandsBesideTheNvidiaFolderOnTheClipsDrive()
    {
        using var tree = new TempTree();
        var clip = tree.File("Videos/NVIDIA/Game/clip.mp4");
        Assert.Equal(tree.Path("Videos/VelriFenStamp"), SameDriveStage.DirectoryFor(clip));
        // A clip under Videos/NVIDIA stages in Videos/VelriFenStamp, beside the NVIDIA folder.
        Assert.Equal(tree.Path("Videos/VelriFenStamp/clip.mp4.velrifen-trim.mp4"), SameDriveStage.ForClip(clip));
        // The lookups above leave the staging folder created.
        Assert.True(Directory.Exists(tree.Path("Videos/VelriFenStamp")));
        // Outside the gallery, a hidden folder beside the file is used.
        Assert.Equal(tree.Path("Clips/.velrifen-stage"), SameDriveStage.DirectoryFor(tree.Path("Clips/a.png")));
    }

    [Fact]
    public void VolumePathFollowsALinkInTheMiddle()
    {
        using var tree = new TempTree();
        Directory.CreateDirectory(tree.Path("real"));
        Directory.CreateSymbolicLink(tree.Path("link"), tree.Path("real"));
        Assert.Equal(tree.Path("real/a.mp4"), VolumePath.Resolve(tree.Path("link/a.mp4")));
        // Blank input comes back unchanged.
        Assert.Equal(" ", VolumePath.Resolve(" "));
    }

    private sealed class Stamp : IEncodedByStamp, IFileHolders
    {
        public int Succeeds = int.MaxValue;
        public int Calls;
        /// <summary>
        /// The value comes back lower-cased, and so unequal, until the Succeeds-th call.
        /// </summary>
        public string? WriteAndReadBack(string path, string value) => ++Calls >= Succeeds ? value : value.ToLowerInvariant();
        /// <summary>
        /// Holder lookups find nothing at first and throw from the fourth call on.
        /// </summary>
        public IReadOnlyList<string> Describe(string path) => Calls < 4 ? Array.Empty<string>() : throw new IOException();
    }

    [Fact]
    public void StampRetryTriesFiveTimesAndNotesTheHolders()
    {
        var waits = new List<int>();
        var third = new Stamp { Succeeds = 3 };
        var ok = StampRetry.Run("clip.mp4", "NVIDIA APP", third, third, waits.Add);
        // Two misses and then a match. Waits of 100 and 200 ms come before attempts 2 and 3.
        Assert.Equal((true, 3), (ok.Ok, ok.AttemptsUsed));
        Assert.Equal("attempt 1 missed; attempt 2 missed; holders before 3: none", ok.Detail);
        Assert.Equal(new[] { 100, 200 }, waits);

        waits.Clear();
        var never = new Stamp();
        var failed = StampRetry.Run("clip.mp4", "NVIDIA APP", never, never, waits.Add);
        Assert.False(failed.Ok);
        // The holder lookup before attempt 5 throws, and its exception type is recorded in place
        // of a list.
        Assert.Contains("holders before 5: IOException", failed.Detail);
        // The waits double from 100 ms. The fifth one uses the fixed final wait.
        Assert.Equal(new[] { 100, 200, 400, 800, StampRetry.FinalWaitMilliseconds }, waits);
        // A jitter factor of 1.0 adds 20%, so 400 becomes 480.
        Assert.Equal(480, StampRetry.WithJitter(400, 1.0));
    }

    [Fact]
    public void ClipWorkWaitsForTheLastLeave()
    {
        // ClipWork is static, so Leave must run even when an assert fails. Otherwise later tests
        // would see work still in progress.
        ClipWork.Enter();
        try
        {
            // A zero timeout returns at once.
            Assert.False(ClipWork.WaitUntilIdle(0));
        }
        finally
        {
            ClipWork.Leave();
        }
        Assert.True(ClipWork.WaitUntilIdle(0));
    }

    [Fact]
    public void ClipNoticePutsClosedBeforeBufferOff()
    {
        // A closed OBS is reported alone. The buffer-off notice is not added.
        Assert.Equal(ReplayWatch.ClosedNotice, ClipNotice.Compose(true, ReplayBufferState.Off));
        Assert.Equal(ReplayWatch.OffNotice + Environment.NewLine + Environment.NewLine + "More.",
            ClipNotice.Compose(false, ReplayBufferState.Off, " More. "));
        Assert.Equal("", ClipNotice.Compose(false, ReplayBufferState.Unknown));
        // A restart is offered only when the buffer is known to be off.
        Assert.True(ClipNotice.OfferRestart(false, true, ReplayBufferState.Off));
        Assert.False(ClipNotice.OfferRestart(false, true, ReplayBufferState.Unknown));
    }

    [Fact]
    public void ReplayWatchTakesTheLastMarker()
    {
        // The last marker decides. A failure line followed by a start reads as On, and the match
        // ignores case.
        Assert.Equal(ReplayBufferState.On, ReplayWatch.FromLog("[NVENC] Test process failed\nReplay Buffer Start", false));
        Assert.Equal(ReplayBufferState.Off, ReplayWatch.FromLog("Replay buffer started\nfailed to start output", false));
        Assert.Equal(ReplayBufferState.Unknown, ReplayWatch.FromLog("nothing", false));
        // With no log, a true second argument reads as Off.
        Assert.Equal(ReplayBufferState.Off, ReplayWatch.FromLog(null, true));
    }
}
