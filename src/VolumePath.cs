/*
 * Resolve turns a path into its full form, then Walk rebuilds it from the root one segment at a
 * time. At the first segment that is a reparse point, Walk swaps the path up to that point for the
 * link's final target. It adds the remaining segments and starts over from the new root. The loop
 * ends when no segment is a link, or once the depth limit passes.
 */
using System;
using System.IO;

namespace VelriFen.Setup.Core
{
    /// <summary>
    /// Resolves NTFS reparse chains (directory junctions, file symlinks) to
    /// terminal paths. Bounded depth keeps cyclic reparse targets safe.
    /// </summary>
    public static class VolumePath
    {
        public static string Resolve(string path)
        {
            // Null, empty or whitespace input is returned unchanged.
            if (string.IsNullOrWhiteSpace(path))
                return path;

            try
            {
                var full = Path.GetFullPath(path);
                return Walk(full, 0);
            }
            catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException || exception is PathTooLongException)
            {
                // Malformed or overlong paths come back exactly as given, not in full form.
                return path;
            }
        }

        private static string Walk(string full, int depth)
        {
            // Past 32 rewrites, the path is returned as it stands, even if links remain.
            if (depth > 32)
                return full;

            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root))
                return full;

            var relative = full.Substring(root!.Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var segments = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            var current = root;

            for (var index = 0; index < segments.Length; index++)
            {
                current = Path.Combine(current, segments[index]);
                var target = TargetOf(current);
                if (target is null)
                    continue;

                // For example, with C:\A linked to D:\X, the path C:\A\B\c.mp4 becomes
                // D:\X\B\c.mp4 and is walked again, because the target may hold further links.
                var tail = index + 1 < segments.Length
                    ? string.Join(Path.DirectorySeparatorChar, segments[(index + 1)..])
                    : "";
                var resolved = Path.GetFullPath(tail.Length == 0 ? target : Path.Combine(target, tail));
                return Walk(resolved, depth + 1);
            }

            // No segment was a link, so the path is rebuilt unchanged from its segments.
            return current;
        }

        private static string? TargetOf(string path)
        {
            try
            {
                // A segment that does not exist yet has no target, so later segments are just
                // appended.
                if (!Directory.Exists(path) && !File.Exists(path))
                    return null;

                FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
                if ((info.Attributes & FileAttributes.ReparsePoint) == 0)
                    return null;

                // The true argument follows the whole link chain to its final target.
                var target = info.ResolveLinkTarget(true);
                if (target is null || string.IsNullOrWhiteSpace(target.FullName))
                    return null;
                return target.FullName;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // IO or permission errors treat the segment as an ordinary folder or file.
                return null;
            }
        }
    }
}
