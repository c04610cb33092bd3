namespace VelriFen.Setup.Core.Tests;

// The second recorder.
public class TesticleTests
{
    [Fact]
    public void WatchSettingsRoundTripWithTheirExtras()
    {
        using var tree = new TempTree();
        var roots = new SetupRoots { AppData = tree.Path("Roaming"), TesticleDir = tree.Path("Testicle") };
        tree.File("Roaming/NVIDIA-EncodedBy-Stamper/settings.ini", "Folder = D:\\Old \nnoise\ntheme=dark\nTipShown=1\n");

        // The legacy file is read while the current one is missing, and AutoFolder follows Folder.
        var watch = TesticleWatch.Load(roots);
        Assert.Equal("D:\\Old", watch.Folder);
        Assert.False(watch.AutoFolder);
        Assert.False(watch.HasAutoFolderKey);
        Assert.True(watch.TipShown);

        watch.Folder = "D:\\Clips";
        watch.HasAutoFolderKey = true;
        watch.Save(roots);
        Assert.Equal("Folder=D:\\Clips\nAutoStart=1\nTipShown=1\nAutoFolder=0\ntheme=dark\n",
            File.ReadAllText(TesticleWatch.FilePath(roots)).Replace("\r\n", "\n"));
        Assert.Equal("D:\\Clips", TesticleWatch.Load(roots).Folder);
        Assert.True(TesticleWatch.Load(new SetupRoots { AppData = tree.Path("x"), TesticleDir = tree.Path("y") }).AutoFolder);
    }

    [Fact]
    public void LocatorFindsTheInstallThenADesktopCopy()
    {
        using var tree = new TempTree();
        var roots = new SetupRoots
        {
            AppData = tree.Path("Roaming"), LocalAppData = tree.Path("Local"), ProgramFiles = tree.Path("PF"),
            ProgramFilesX86 = tree.Path("PF86"), UserProfile = tree.Path("User"),
        };
        Assert.False(TesticleLocator.IsReady(roots));
        var loose = tree.File("User/OneDrive/Desktop/my-testicle-copy.exe");
        Assert.Equal(loose, TesticleLocator.FindExe(roots));
        var installed = tree.File("PF86/TesticleGaming/TesticleBypass.exe");
        Assert.Equal(installed, TesticleLocator.FindExe(roots));
    }
}
