namespace VelriFen.Setup.Core;

/// <summary>
/// One decision result: the path to show and whether the Videos folder resolved
/// through a link.
/// </summary>
public readonly record struct ResolvedPath(string Path, bool WasLink, string? Note);

/// <summary>
/// Path arithmetic shared by setup and its tests.
///
/// Everything compares after Canonical: the same folder arrives with a trailing
/// slash, with the other slash direction, or spelled differently, and a string
/// compare of those called the existing or protected folder a new one. A false
/// "not found" is not recoverable, because setup stops on it.
/// </summary>
public static class PathRules
{
    public static string DefaultClipFolder(string videosFolder) =>
        Path.Combine(videosFolder, "NVIDIA", "Desktop");

    public static string GalleryRoot(string videosFolder) =>
        Path.Combine(videosFolder, "NVIDIA");

    /// <summary>
    /// One spelling of a path, so 'C:/Videos' and 'C:\Videos\' compare equal.
    /// Null for a path that cannot be read as a path, and callers treat that as
    /// unknown instead of guessing.
    /// </summary>
    public static string? Canonical(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Quotes around a pasted path are stripped after whitespace. A value made only of quotes
        // becomes null.
        var value = path.Trim().Trim('"');
        if (value.Length == 0) return null;

        // Variables expand before slashes are unified, so a variable holding either slash
        // direction ends up in one spelling.
        value = Environment.ExpandEnvironmentVariables(value);
        value = value.Replace('/', Path.DirectorySeparatorChar)
                     .Replace('\\', Path.DirectorySeparatorChar);

        // A doubled separator after the root ('C:\\Videos') is not a distinct
        // path, but GetFullPath keeps it and the folders then compared unequal.
        // UNC keeps its leading pair, since the doubled slash is what makes it UNC.
        value = CollapseSeparators(value);

        try
        {
            value = Path.GetFullPath(value);
        }
        catch
        {
            // Any GetFullPath failure gives null, which callers read as unknown.
            return null;
        }

        return TrimTrailing(value);
    }

    /// <summary>Both null compares equal, which keeps "not set" and "unreadable" apart.</summary>
    public static bool Same(string? a, string? b)
    {
        var ca = Canonical(a);
        var cb = Canonical(b);
        // If only one side is unreadable the two differ. If both are unreadable they compare
        // equal.
        if (ca is null || cb is null) return ca is null && cb is null;
        return string.Equals(ca, cb, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The spelling the Lua scripts read out of user.config.</summary>
    public static string ToConfigValue(string fullPath) => fullPath.Replace('\\', '/');

    public static bool IsGalleryRoot(string videosFolder, string path) =>
        Same(path, GalleryRoot(videosFolder));

    public static bool IsUnderGallery(string videosFolder, string path)
    {
        var root = Canonical(GalleryRoot(videosFolder));
        var target = Canonical(path);
        if (root is null || target is null) return false;
        if (string.Equals(target, root, StringComparison.OrdinalIgnoreCase)) return true;
        // The trailing separator stops a sibling such as 'NVIDIA Share' from counting as inside
        // 'NVIDIA'.
        return target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The default clip folder on a drive, when the path given is that drive's
    /// root; null for any other path.
    /// </summary>
    public static string? FolderForDrive(string? path)
    {
        var canonical = Canonical(path);
        if (canonical is null) return null;
        var root = Path.GetPathRoot(canonical);
        if (string.IsNullOrEmpty(root)) return null;
        // Only the drive root itself passes. 'D:\Games' gives null, while 'D:\' gives
        // 'D:\Videos\NVIDIA\Desktop'.
        if (!string.Equals(TrimTrailing(canonical), TrimTrailing(root), StringComparison.OrdinalIgnoreCase))
            return null;
        return Path.Combine(root, "Videos", "NVIDIA", "Desktop");
    }

    /// <summary>
    /// The path to use, switched to its real location when the folder is a link.
    /// OBS, clips and Testicle each read the path themselves, and a link makes
    /// Testicle look somewhere the game never writes, silently.
    /// </summary>
    public static ResolvedPath PreferRealPath(string path)
    {
        var full = Path.GetFullPath(path);

        // The folder often does not exist yet, and the link may then be on a
        // parent that does, so walk up until something exists.
        var existing = new DirectoryInfo(full);
        while (existing.Parent is not null && !existing.Exists) existing = existing.Parent;

        // Only the nearest existing ancestor is resolved, since nothing below it exists yet to be
        // a link.
        var resolvedRoot = ResolveChain(existing.FullName, out var root);

        string resolved;
        if (string.Equals(TrimTrailing(existing.FullName), TrimTrailing(full), StringComparison.OrdinalIgnoreCase))
        {
            resolved = resolvedRoot;
        }
        else
        {
            // The missing part is re-attached under the resolved folder. For example, if C:\V
            // links to E:\Clips and C:\V\NVIDIA does not exist, C:\V\NVIDIA\Desktop becomes
            // E:\Clips\NVIDIA\Desktop.
            var tail = Path.GetRelativePath(existing.FullName, full);
            resolved = Path.GetFullPath(Path.Combine(resolvedRoot, tail));
        }

        resolved = TrimTrailing(resolved);

        // WasLink reports a link anywhere in the chain from the existing ancestor.
        var note = root
            ? "That folder is a link. Using the real path so clips and Testicle watch the same place: " + resolved
            : null;

        return new ResolvedPath(resolved, root, note);
    }

    /// <summary>
    /// Why Videos is questionable on this machine, or empty when it is not.
    /// Kept where it can be tested; these two cases cause real confusion later.
    /// </summary>
    public static IReadOnlyList<string> VideosWarnings(string? videosFolder, string? userProfile)
    {
        var notes = new List<string>();
        // Falls back to the raw text when it cannot be canonicalised, so the warning still shows
        // what was given.
        var canonical = Canonical(videosFolder) ?? videosFolder;

        // Only a whole path segment named OneDrive, in any case, counts.
        if (canonical != null && HasSegment(canonical, "OneDrive"))
        {
            notes.Add("Windows is pointing Videos at an OneDrive folder (" + canonical + "). "
                + "Setup uses that real folder, not a second local Videos path.");
        }

        if (!string.IsNullOrEmpty(userProfile))
        {
            var plain = Path.Combine(userProfile, "Videos");
            // Warns only when the plain folder exists and is a different folder from the one
            // reported.
            if (Directory.Exists(plain) && !Same(plain, canonical))
            {
                notes.Add("A separate Videos folder exists at " + plain + ". "
                    + "Setup uses the one Windows reports: " + canonical + ".");
            }
        }

        return notes;
    }

    private static string ResolveChain(string path, out bool wasLink)
    {
        wasLink = false;
        var current = Path.GetFullPath(path);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // At most 32 hops, and a revisited path stops the walk, so a link loop ends on the path
        // where the cycle closed.
        for (var guard = 0; guard < 32; guard++)
        {
            if (!seen.Add(current)) break;

            DirectoryInfo info;
            try
            {
                info = new DirectoryInfo(current);
            }
            catch
            {
                break;
            }

            if (!info.Exists) break;

            string? target;
            try
            {
                target = info.LinkTarget;
            }
            catch
            {
                target = null;
            }
            // A folder that is not a link ends the chain.
            if (string.IsNullOrEmpty(target)) break;

            wasLink = true;
            // A relative target resolves against the link's parent folder, not against the link
            // itself.
            current = Path.IsPathRooted(target)
                ? Path.GetFullPath(target)
                : Path.GetFullPath(Path.Combine(info.Parent?.FullName ?? current, target));
        }

        return TrimTrailing(current);
    }

    private static string CollapseSeparators(string value)
    {
        char sep = Path.DirectorySeparatorChar;
        var unc = new string(sep, 2);

        // For example, '\\server\\share' keeps its leading pair and becomes '\\server\share'.
        var isUnc = value.StartsWith(unc, StringComparison.Ordinal);
        if (isUnc) value = value[2..];

        // Replaced until none remain, so three separators in a row also end as one.
        while (value.Contains(unc, StringComparison.Ordinal))
            value = value.Replace(unc, sep.ToString(), StringComparison.Ordinal);

        return isUnc ? unc + value : value;
    }

    /// <summary>
    /// Keeps the root separator, which Trim alone removes and which then reads as
    /// an empty directory. Public because Setup.cs needs the same rule.
    /// </summary>
    public static string TrimTrailing(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;

        // For example, 'C:\' stays as it is, while 'C:\Videos\' becomes 'C:\Videos'.
        var root = Path.GetPathRoot(path);
        if (!string.IsNullOrEmpty(root) && string.Equals(path, root, StringComparison.OrdinalIgnoreCase))
            return path;

        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static bool HasSegment(string path, string name) =>
        path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(part => string.Equals(part, name, StringComparison.OrdinalIgnoreCase));
}
