using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VelriFen.Setup.Core
{
    /// <summary>
    /// Testicle Gaming is a second recorder VelriFen works with when it
    /// is installed. Its settings.ini holds the folder and a few flags; keys
    /// this install does not know are carried through unchanged.
    /// </summary>
    public sealed class TesticleWatch
    {
        /// <returns>settings.ini under Testicle's directory.</returns>
        public static string FilePath(SetupRoots roots)
            => Path.Combine(roots.TesticleDir, "settings.ini");

        /// <returns>The older settings.ini under %APPDATA%, read when the current one is missing.</returns>
        public static string LegacyFilePath(SetupRoots roots)
            => Path.Combine(roots.AppData, "NVIDIA-EncodedBy-Stamper", "settings.ini");

        public string Folder { get; set; } = "";

        public bool AutoStart { get; set; } = true;

        public bool AutoFolder { get; set; } = true;

        public bool TipShown { get; set; }
        /// <summary>Whether Load found an AutoFolder key; without one,
        /// AutoFolder follows whether Folder is empty.</summary>
        public bool HasAutoFolderKey { get; set; }

        /// <summary>
        /// Every key this install did not write, kept verbatim and written back
        /// after our own four lines.
        /// </summary>
        public List<KeyValuePair<string, string>> Extras { get; } = new();

        /// <returns>The saved values with defaults for anything missing.</returns>
        public static TesticleWatch Load(SetupRoots roots)
        {
            var watch = new TesticleWatch();
            var path = FilePath(roots);
            // The current file wins, and the legacy one is read only when it is missing. Save
            // always writes the current path, so the legacy file is never updated.
            if (!File.Exists(path))
            {
                var legacy = LegacyFilePath(roots);
                if (!File.Exists(legacy))
                    return watch;
                path = legacy;
            }

            foreach (var line in File.ReadAllLines(path))
            {
                // Lines without '=' are dropped and do not survive a Save. Only the first '='
                // splits, so a value may itself contain '='.
                var separator = line.IndexOf('=');
                if (separator < 0)
                    continue;

                var key = line[..separator].Trim();
                // Values are trimmed, so spaces at either end of a value are lost on the next
                // Save.
                var value = line[(separator + 1)..].Trim();
                // Known keys match case-insensitively, and the last repeat wins. Every other key
                // with a name is kept, duplicates included.
                if (key.Equals("Folder", StringComparison.OrdinalIgnoreCase))
                    watch.Folder = value;
                else if (key.Equals("AutoStart", StringComparison.OrdinalIgnoreCase))
                    watch.AutoStart = value == "1";
                else if (key.Equals("TipShown", StringComparison.OrdinalIgnoreCase))
                    watch.TipShown = value == "1";
                else if (key.Equals("AutoFolder", StringComparison.OrdinalIgnoreCase))
                {
                    watch.AutoFolder = value == "1";
                    watch.HasAutoFolderKey = true;
                }
                // Anything else is carried through untouched.
                else if (key.Length > 0)
                    watch.Extras.Add(new KeyValuePair<string, string>(key, value));
            }

            // Without an AutoFolder key, an empty Folder means automatic and a saved folder turns
            // it off.
            if (!watch.HasAutoFolderKey)
                watch.AutoFolder = string.IsNullOrEmpty(watch.Folder);

            return watch;
        }

        /// <summary>Writes the four keys, then the extras, through a temporary
        /// file, UTF-8 without BOM.</summary>
        public void Save(SetupRoots roots)
        {
            var destination = FilePath(roots);
            var destinationDirectory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(destinationDirectory))
                Directory.CreateDirectory(destinationDirectory);

            // Our four keys always come first in this order, followed by the extras in the order
            // they were read.
            var lines = new List<string>
            {
                "Folder=" + Folder,
                "AutoStart=" + (AutoStart ? "1" : "0"),
                "TipShown=" + (TipShown ? "1" : "0"),
                "AutoFolder=" + (AutoFolder ? "1" : "0"),
            };
            foreach (var extra in Extras)
                lines.Add(extra.Key + "=" + extra.Value);

            // The full file goes to .tmp before the swap, so a failed write leaves the old
            // settings in place. File.Replace needs an existing destination, hence Move on a first
            // save.
            var temporary = destination + ".tmp";
            File.WriteAllLines(temporary, lines, new UTF8Encoding(false));
            if (File.Exists(destination))
                File.Replace(temporary, destination, null);
            else
                File.Move(temporary, destination);
        }
    }

    /// <summary>
    /// Where Testicle Gaming's install lives.
    /// </summary>
    public static class TesticleLocator
    {
        /// <summary>
        /// Tried in this order inside each install folder.
        /// </summary>
        private static readonly string[] Names = { "TesticleGaming.exe", "Testicle Bypass.exe", "TesticleBypass.exe" };

        public static IEnumerable<string> Candidates(SetupRoots roots)
        {
            foreach (var directory in InstallDirs(roots))
            {
                foreach (var name in Names)
                    yield return Path.Combine(directory, name);
            }
        }

        public static bool IsReady(SetupRoots roots) => FindExe(roots) is not null;

        // FindExe walks the fixed install candidates, then falls back to
        // scanning the Desktop folders for an exe whose name holds Testicle.
        public static string? FindExe(SetupRoots roots)
        {
            // Fixed candidates, Desktop folders included, are checked before the loose name scan,
            // and the first existing file wins.
            foreach (var candidate in Candidates(roots))
            {
                if (File.Exists(candidate))
                    return candidate;
            }

            foreach (var directory in DesktopDirectories(roots))
            {
                if (!Directory.Exists(directory))
                    continue;

                string[] files;
                try
                {
                    // A folder that cannot be listed is skipped, not treated as an error.
                    files = Directory.GetFiles(directory, "*.exe");
                }
                catch
                {
                    continue;
                }

                foreach (var file in files)
                {
                    // The first match in GetFiles order wins; that order is not sorted here.
                    if (Path.GetFileName(file).Contains("Testicle", StringComparison.OrdinalIgnoreCase))
                        return file;
                }
            }

            return null;
        }

        private static IEnumerable<string> InstallDirs(SetupRoots roots)
        {
            yield return Path.Combine(roots.LocalAppData, "TesticleGaming");
            yield return Path.Combine(roots.LocalAppData, "Programs", "TesticleGaming");
            yield return Path.Combine(roots.AppData, "TesticleGaming");
            yield return Path.Combine(roots.ProgramFiles, "TesticleGaming");
            yield return Path.Combine(roots.ProgramFilesX86, "TesticleGaming");
            // Desktops also count as install folders, so the fixed names are found there before
            // the scan below.
            foreach (var directory in DesktopDirectories(roots))
                yield return directory;
        }

        private static IEnumerable<string> DesktopDirectories(SetupRoots roots)
        {
            yield return Path.Combine(roots.UserProfile, "Desktop");
            // OneDrive folder backup can move the desktop; folders that do
            // not exist contribute nothing.
            yield return Path.Combine(roots.UserProfile, "OneDrive", "Desktop");
            yield return Path.Combine(roots.UserProfile, "OneDrive - Personal", "Desktop");
        }
    }
}
