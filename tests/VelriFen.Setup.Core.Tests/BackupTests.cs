namespace VelriFen.Setup.Core.Tests;

// Backups, through the BackupStore SetupService builds.
public class BackupTests
{
    /// <summary>
    /// Fixed clock. Backup ids are built from it, so the tests can name them exactly.
    /// </summary>
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    private sealed class Setup : IDisposable
    {
        public readonly TempTree Tree = new();
        public DateTimeOffset Now = Noon;
        public readonly SetupRoots Roots;
        public readonly BackupStore Store;
        public readonly string Config;
        public readonly string Basic;

        public Setup()
        {
            Roots = new SetupRoots { CompanionDir = Tree.Path("VelriFenConfig"), TesticleDir = Tree.Path("Testicle"), AppData = Tree.Path("Roaming") };
            // The store reads the time through the lambda, so changing Now moves the ids made
            // later.
            Store = new BackupStore(Roots, () => Now);
            Config = Tree.Path("obs-studio");
            Tree.File("obs-studio/global.ini", "[Basic]\nProfileDir=Clips\n");
            Tree.File("obs-studio/user.ini", "[BasicWindow]\nDockState=AAA\n");
            Tree.File("obs-studio/logs/2026-12-14.txt", "log");
            Basic = Tree.File("obs-studio/basic/profiles/Clips/basic.ini", "[SimpleOutput]\nRecRB=false\n");
            Tree.File("obs-studio/basic/scenes/Untitled.json", "{\"name\":\"Untitled\"}");
        }

        public void Dispose() => Tree.Dispose();
    }

    [Fact]
    public void RestorePutsTheProfileBackByteForByte()
    {
        using var s = new Setup();
        var before = File.ReadAllBytes(s.Basic);
        // The backup is taken before both edits below, so restore has to undo a changed file and a
        // deleted one.
        var backup = s.Store.Create(s.Config, "Before apply");
        File.WriteAllText(s.Basic, "[SimpleOutput]\nRecRB=true\n");
        File.Delete(Path.Combine(s.Config, "basic", "scenes", "Untitled.json"));

        var result = s.Store.Restore(backup.Id);
        Assert.True(result.Ok, result.Message);
        Assert.Equal(before, File.ReadAllBytes(s.Basic));
        Assert.True(File.Exists(Path.Combine(s.Config, "basic", "scenes", "Untitled.json")));
        Assert.Equal(s.Config, s.Store.SourceRoot(backup.Id));
    }

    [Fact]
    public void ListShowsReasonTimeAndFilesNewestFirst()
    {
        using var s = new Setup();
        var first = s.Store.Create(s.Config, "First");
        var second = s.Store.Create(s.Config, "Second");
        s.Now = Noon.AddMinutes(5);
        var watch = s.Store.CreateWatchOnly("Watch");

        var list = s.Store.List();
        // Newest first. The watch-only backup is five minutes later, and the two from the same
        // second are ordered by their suffix.
        Assert.Equal(new[] { watch.Id, second.Id, first.Id }, list.Select(b => b.Id));
        Assert.Equal("20261214-120000", first.Id);
        // A second backup in the same second gets a -02 suffix instead of overwriting the first.
        Assert.Equal("20261214-120000-02", second.Id);
        // Five files exist under obs-studio, but only four are counted.
        Assert.Equal(("Second", "2026-12-14T12:00:00.0000000+00:00", 4), (list[1].Reason, list[1].CreatedUtc, list[1].FileCount));
        // A watch-only backup holds no OBS files.
        Assert.Equal(0, list[0].FileCount);
        Assert.True(list[0].HasWatchSnapshot);
        // The dock layout reads the copy of user.ini there.
        Assert.True(File.Exists(Path.Combine(s.Roots.CompanionDir, "backups", first.Id, "obs", "user.ini")));
    }

    [Fact]
    public void WatchSettingsComeBackOnlyWhenAsked()
    {
        using var s = new Setup();
        s.Tree.File("Testicle/settings.ini", "Folder=D:\\Clips\n");
        var backup = s.Store.Create(s.Config, "Before sync");
        s.Store.AddWatchSnapshot(backup.Id);
        var watch = TesticleWatch.Load(s.Roots);
        watch.Folder = "D:\\Elsewhere";
        watch.Save(s.Roots);

        // A plain restore leaves the watch settings as they were changed after the backup.
        Assert.True(s.Store.Restore(backup.Id).Ok);
        Assert.Equal("D:\\Elsewhere", TesticleWatch.Load(s.Roots).Folder);
        var both = s.Store.Restore(backup.Id, includeWatch: true);
        Assert.EndsWith("Testicle's watch folder was restored too.", both.Message);
        Assert.Equal("D:\\Clips", TesticleWatch.Load(s.Roots).Folder);

        // A snapshot taken when there was no settings.ini removes the one written since.
        File.Delete(TesticleWatch.FilePath(s.Roots));
        // This is taken while settings.ini is absent. watch.Save then writes a new one.
        var empty = s.Store.CreateWatchOnly("Before resync");
        watch.Save(s.Roots);
        Assert.True(s.Store.Restore(empty.Id, includeWatch: true).Ok);
        Assert.False(File.Exists(TesticleWatch.FilePath(s.Roots)));
    }

    [Fact]
    public void UnknownIdsAreRefused()
    {
        using var s = new Setup();
        var missing = s.Store.Restore("20990101-000000");
        Assert.False(missing.Ok);
        Assert.Equal("not-found", missing.Code);
        // An id that is a relative path leading out of the backups folder is refused, like an
        // unknown one.
        Assert.False(s.Store.Restore("../obs-studio").Ok);
        Assert.False(s.Store.Exists(""));
        Assert.Throws<InvalidOperationException>(() => s.Store.AddWatchSnapshot("nope"));
        Assert.Throws<DirectoryNotFoundException>(() => s.Store.Create(s.Tree.Path("gone"), "x"));
        // None of the failed calls above leaves a backup behind.
        Assert.Empty(s.Store.List());
    }

    [Fact]
    public void RawCopyKeepsAnUnparsableProfile()
    {
        using var s = new Setup();
        // These bytes start with a UTF-16 mark, which the INI loader refuses, so only a raw copy
        // keeps them.
        File.WriteAllBytes(s.Basic, new byte[] { 0xFF, 0xFE, 0x5B, 0x00 });
        var copy = s.Store.BackupRawFile(s.Config, s.Basic, "Unparsed profile copy");
        Assert.Equal(File.ReadAllBytes(s.Basic), File.ReadAllBytes(copy));
        Assert.Equal(1, s.Store.List().Single().FileCount);
        // The file must lie under the config folder. other.ini sits outside it.
        Assert.Throws<ArgumentException>(() => s.Store.BackupRawFile(s.Config, s.Tree.File("other.ini"), "x"));
    }
}
