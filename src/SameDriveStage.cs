using System;
using System.IO;

namespace VelriFen.Setup.Core
{
    /// <summary>
    /// Temp paths for the optional staging step. The helper names use the
    /// resolved source path so they land next to the clip.
    /// </summary>
    public static class SameDriveStage
    {
        /// <summary>
        /// The staging folder for a clip. Resolves the folder's directory
        /// reparse points first.
        /// </summary>
        public static string DirectoryFor(string sourcePath)
            => DirectoryForResolved(VolumePath.Resolve(sourcePath));

        private static string DirectoryForResolved(string full)
        {
            // GetDirectoryName gives null for a root path, and "." then stands for the working
            // folder.
            var folder = Path.GetDirectoryName(full) ?? ".";
            var parts = folder.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Scans from the deepest folder up, so the innermost NVIDIA folder wins. Index 0 is
            // skipped, so a root never matches.
            for (var index = parts.Length - 1; index >= 0; index--)
            {
                if (index == 0 || !parts[index].Equals("NVIDIA", StringComparison.OrdinalIgnoreCase))
                    continue;

                // For example, D:\Videos\NVIDIA\Game stages in D:\Videos\VelriFenStamp.
                var parent = string.Join(Path.DirectorySeparatorChar, parts[..index]);
                // Only a path that begins with a separator leaves parts[0] empty; the parent then
                // becomes a lone separator.
                if (parent.Length == 0)
                    parent = parts[0] + Path.DirectorySeparatorChar;
                return Path.Combine(parent, "VelriFenStamp");
            }

            return Path.Combine(folder, ".velrifen-stage");
        }

        public static string ForClip(string sourcePath)
        {
            var resolved = VolumePath.Resolve(sourcePath);
            // Both inputs come from the resolved path, so a clip behind a link stages on its
            // target drive.
            var folder = SameVolumeFolder(DirectoryForResolved(resolved), resolved);
            // CreateDirectory does nothing when the folder exists, so repeat calls are harmless.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Path.GetFileName(resolved) + ".velrifen-trim.mp4");
        }

        public static string ForScreenshot(string finalPath)
        {
            var resolved = VolumePath.Resolve(finalPath);
            var folder = SameVolumeFolder(DirectoryForResolved(resolved), resolved);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Path.GetFileName(resolved) + ".partial");
        }

        /// <summary>
        /// The staging folder can sit on another disk than the clip's. Fall
        /// back to the clip's own folder so the helper still lands on its volume.
        /// </summary>
        private static string SameVolumeFolder(string folder, string clipPath)
        {
            var clipFolder = Path.GetDirectoryName(clipPath);
            if (string.IsNullOrEmpty(clipFolder))
                return folder;

            var a = Path.GetPathRoot(Path.GetFullPath(folder));
            var b = Path.GetPathRoot(Path.GetFullPath(clipFolder));
            // Roots compare case-insensitively, so "c:\" and "C:\" count as one drive.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ? folder : clipFolder;
        }
    }
}
