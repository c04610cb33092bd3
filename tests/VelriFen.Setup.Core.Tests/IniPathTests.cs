namespace VelriFen.Setup.Core.Tests;

// INI and paths.
public class IniPathTests
{
    [Fact]
    public void SetKeepsEveryOtherLineAsItWas()
    {
        // The file holds both [video] and [Video]. Lookups ignore case, and the first section's
        // value is read.
        var doc = IniDocument.Parse("top=1\r\n[video]\r\n; note\r\nFPSType = 0\r\n[Output]\r\nMode=Simple\r\n[Video]\r\nFPSType=1\r\n");
        Assert.Equal("1", doc.Get("Video", "fpstype"));
        // Set rewrites the first match without its spaces and drops the repeat in the later
        // [Video]. The comment, the line order and the CRLF endings stay.
        doc.Set("Video", "FPSType", "2");
        // A missing section is appended at the end.
        doc.Set("Hotkeys", "ReplayBuffer", "{}");
        Assert.Equal("top=1\r\n[video]\r\n; note\r\nFPSType=2\r\n[Output]\r\nMode=Simple\r\n[Video]\r\n[Hotkeys]\r\nReplayBuffer={}\r\n", doc.ToText());
    }

    [Fact]
    public void CollapseMergesRepeatsKeepingTheLaterValue()
    {
        var doc = IniDocument.Parse("[S]\na=1\n[T]\nx=0\n[S]\nb=2\na=3\n");
        // Keys keep their first position but take the later value: a goes from 1 to 3, and b
        // follows it.
        doc.CollapseSection("S");
        Assert.Equal("[S]\na=3\nb=2\n[T]\nx=0\n", doc.ToText());
        Assert.Equal("a=3\nb=2\n", doc.SectionFingerprint("S").Replace("[S]\n", ""));
    }

    [Fact]
    public void RefusedTextThrows()
    {
        // A blank section name, a NUL character and a value with a newline are all refused.
        Assert.Throws<IniFormatException>(() => IniDocument.Parse("[ ]\n"));
        Assert.Throws<IniFormatException>(() => IniDocument.Parse("a=\0"));
        Assert.Throws<IniFormatException>(() => new IniDocument().Set("S", "k", "a\nb"));
    }

    [Fact]
    public void FilesLoadWithoutTheirMarkAndSaveInPlace()
    {
        using var tree = new TempTree();
        var path = tree.Path("basic.ini");
        File.WriteAllBytes(path, new byte[] { 0xEF, 0xBB, 0xBF, (byte)'[', (byte)'A', (byte)']', (byte)'\n', (byte)'k', (byte)'=', (byte)'v', (byte)'\n' });
        var doc = IniFiles.Load(path);
        Assert.Equal("v", doc.Get("A", "k"));
        doc.Set("A", "k", "w");
        // The UTF-8 mark is dropped on load and not written back.
        IniFiles.SaveAtomic(path, doc);
        Assert.Equal("[A]\nk=w\n", File.ReadAllText(path));
        // No temporary file is left beside basic.ini after the save.
        Assert.Single(Directory.GetFiles(tree.Root));

        File.WriteAllBytes(path, new byte[] { 0xFF, 0xFE, (byte)'[', 0 });
        // A UTF-16 file is refused with a message naming the encoding.
        Assert.Contains("UTF-16", Assert.Throws<IniFormatException>(() => IniFiles.Load(path)).Message);
    }

    [Fact]
    public void PathsCompareInOneSpelling()
    {
        using var tree = new TempTree();
        var videos = tree.Path("Videos");
        // Trailing separators, surrounding quotes and slash direction are ignored.
        Assert.True(PathRules.Same(videos + "//", "\"" + videos.Replace('/', '\\') + "\""));
        // Null and blank count as the same. A real path never equals null.
        Assert.True(PathRules.Same(null, " "));
        Assert.False(PathRules.Same(videos, null));
        Assert.True(PathRules.IsGalleryRoot(videos, Path.Combine(videos, "NVIDIA") + "/"));
        Assert.True(PathRules.IsUnderGallery(videos, Path.Combine(videos, "NVIDIA", "Desktop")));
        // The match is on whole folder names, so "NVIDIA Share" is not under NVIDIA.
        Assert.False(PathRules.IsUnderGallery(videos, Path.Combine(videos, "NVIDIA Share")));
        Assert.Equal("C:/Clips/a", PathRules.ToConfigValue(@"C:\Clips\a"));
        // A bare root is not trimmed to empty.
        Assert.Equal("/", PathRules.TrimTrailing("/"));
        Assert.Equal(Path.Combine("/", "Videos", "NVIDIA", "Desktop"), PathRules.FolderForDrive("/"));
        // Only a drive root yields a folder.
        Assert.Null(PathRules.FolderForDrive(videos));
    }

    [Fact]
    public void RealPathFollowsALinkAboveAMissingFolder()
    {
        using var tree = new TempTree();
        Directory.CreateDirectory(tree.Path("E/Clips"));
        Directory.CreateSymbolicLink(tree.Path("V"), tree.Path("E/Clips"));
        // The tail NVIDIA/Desktop does not exist, yet the link above it is still resolved.
        var resolved = PathRules.PreferRealPath(tree.Path("V/NVIDIA/Desktop"));
        Assert.Equal(tree.Path("E/Clips/NVIDIA/Desktop"), resolved.Path);
        Assert.True(resolved.WasLink);
        Assert.NotNull(resolved.Note);
        Assert.False(PathRules.PreferRealPath(tree.Path("E/Clips")).WasLink);
    }

    [Fact]
    public void VideosWarningsNameOneDriveAndASecondFolder()
    {
        using var tree = new TempTree();
        Directory.CreateDirectory(tree.Path("User/Videos"));
        var warnings = PathRules.VideosWarnings(tree.Path("User/onedrive/Videos"), tree.Path("User"));
        // One warning is for the OneDrive redirect, and one is because a plain User/Videos folder
        // also exists.
        Assert.Equal(2, warnings.Count);
        Assert.StartsWith("Windows is pointing Videos at an OneDrive folder", warnings[0]);
        Assert.Empty(PathRules.VideosWarnings(tree.Path("User/Videos"), tree.Path("User")));
        Assert.Empty(PathRules.VideosWarnings(null, null));
    }
}
