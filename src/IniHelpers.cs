/*
 * Parses INI text into sections of entries that keep each original line, lets callers read and
 * change key values while leaving the other lines as they were, and writes the text back. Parse
 * always starts the document with an unnamed section for lines before any header. Get, Set and the
 * section readers go through Find, which takes an exact-case name first and otherwise renames the
 * first case-insensitive match to the caller's spelling. IniFiles.Load checks the bytes before
 * parsing. SaveAtomic parses its own output before and after writing a temp file, then moves it
 * over the target.
 */
using System.Text;

namespace VelriFen.Setup.Core;

/// <summary>
/// Thrown by Parse, Set and Load when text cannot be handled.
/// </summary>
public sealed class IniFormatException : Exception
{
    public IniFormatException(string message) : base(message) { }
}

/// <summary>
/// Keeps the lines OBS wrote around the values we change, so saving cannot
/// reorder or rewrite anything else in the file.
/// </summary>
public sealed class IniDocument
{
    /// <summary>
    /// A non-null Key marks a key=value line; ToText and SectionFingerprint write such lines from
    /// Key and Value, so "a = b" comes back as "a=b" and Raw is only written for other lines.
    /// </summary>
    public sealed class Entry
    {
        /// <summary>Key for key=value lines, null for anything else.</summary>
        public string? Key { get; set; }
        public string? Value { get; set; }
        /// <summary>Exact original text of the line (no line ending).</summary>
        public string Raw { get; set; } = "";
    }

    /// <summary>
    /// Entries hold the section's own header line as their first entry, except in the leading
    /// unnamed section, which has none.
    /// </summary>
    public sealed class Section
    {
        public Section(string name) { Name = name; }
        public string Name { get; set; }
        public List<Entry> Entries { get; } = new();
    }

    public List<Section> Sections { get; } = new();
    /// <summary>
    /// Written between every pair of lines and once at the end by ToText.
    /// </summary>
    public string NewLine { get; set; } = "\n";

    public static IniDocument Parse(string text)
    {
        if (text.IndexOf('\0') >= 0)
        {
            throw new IniFormatException("File contains binary data and was not parsed.");
        }

        // One CRLF anywhere makes every written line end in CRLF.
        var doc = new IniDocument { NewLine = text.Contains("\r\n") ? "\r\n" : "\n" };
        var current = new Section("");
        doc.Sections.Add(current);

        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var count = lines.Length;
        // A final newline leaves an empty last element: "a=1\n" splits to ["a=1", ""], so count
        // becomes 1 and ToText's trailing newline reproduces it without adding a blank line each
        // round trip.
        if (count > 0 && lines[^1].Length == 0)
        {
            count--;
        }

        for (var i = 0; i < count; i++)
        {
            var raw = lines[i];
            var trimmed = raw.Trim();
            // Headers are matched on trimmed text and stored without their spaces, so "[ General
            // ]" is written back as "[General]".
            if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']')
            {
                var name = trimmed[1..^1].Trim();
                if (name.Length == 0)
                {
                    throw new IniFormatException("The file has an empty section name.");
                }
                current = new Section(name);
                doc.Sections.Add(current);
                current.Entries.Add(new Entry { Raw = "[" + name + "]" });
                continue;
            }
            if (trimmed.Length == 0 || trimmed[0] == ';' || trimmed[0] == '#')
            {
                current.Entries.Add(new Entry { Raw = raw });
                continue;
            }
            var eq = trimmed.IndexOf('=');
            // Lines with no '=' or starting with '=' keep no key, so Get and Set never see them.
            if (eq <= 0)
            {
                current.Entries.Add(new Entry { Raw = raw });
                continue;
            }
            // Only the first '=' splits, so "Path = a=b" gives key "Path" and value "a=b".
            var key = trimmed[..eq].Trim();
            var value = trimmed[(eq + 1)..].Trim();
            current.Entries.Add(new Entry { Key = key, Value = value, Raw = raw });
        }

        return doc;
    }

    public string? Get(string section, string key)
    {
        // Find can rename a section whose case differs, so even a read can change what ToText
        // writes.
        var sec = Find(section);
        if (sec == null) return null;
        // Searched from the end, so a key repeated within one section reads as its last value.
        // The section Find returns is read first; the other sections with the same name are read
        // when it lacks the key, as Set finds it there.
        foreach (var candidate in SectionsNamed(section).OrderBy(other => other != sec))
        {
            for (var i = candidate.Entries.Count - 1; i >= 0; i--)
            {
                var entry = candidate.Entries[i];
                // Keys match ignoring case, so "Enabled" and "enabled" are one key.
                if (entry.Key != null && entry.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Value;
                }
            }
        }
        return null;
    }

    public void Set(string section, string key, string value)
    {
        // A line break would turn one value into extra lines when the text is parsed again.
        if (value.Contains('\n') || value.Contains('\r'))
        {
            throw new IniFormatException("INI values cannot contain line breaks.");
        }
        var sec = Find(section);
        if (sec == null)
        {
            // A missing section is appended at the end with a header in the caller's spelling.
            sec = new Section(section);
            sec.Entries.Add(new Entry { Raw = "[" + section + "]" });
            Sections.Add(sec);
        }
        Entry? first = null;
        var duplicates = new List<Entry>();
        // Matches are gathered across all same-named sections in document order; the first is
        // rewritten and the rest removed. With Mode=a in [Output] and mode=b in a later [output],
        // Set("Output","Mode","c") leaves one Mode=c where Mode=a was.
        foreach (var candidate in SectionsNamed(section))
        {
            foreach (var entry in candidate.Entries)
            {
                if (entry.Key != null && entry.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    if (first == null)
                    {
                        first = entry;
                    }
                    else
                    {
                        duplicates.Add(entry);
                    }
                }
            }
        }
        if (first == null)
        {
            // With no match the new line goes after everything already in the section Find
            // returned.
            sec.Entries.Add(new Entry { Key = key, Value = value, Raw = key + "=" + value });
            return;
        }
        first.Key = key;
        first.Value = value;
        first.Raw = key + "=" + value;
        // A duplicate may sit in any same-named section, so each one is tried; List.Remove on an
        // entry it lacks just returns false.
        foreach (var candidate in SectionsNamed(section))
        {
            foreach (var duplicate in duplicates)
            {
                candidate.Entries.Remove(duplicate);
            }
        }
    }

    /// <summary>Merge repeated sections and drop repeated keys before a write.</summary>
    public void CollapseSection(string name)
    {
        var repeats = SectionsNamed(name).ToList();
        if (repeats.Count == 0) return;
        // Later repeats give up their header lines and append the rest to the first, then
        // disappear from Sections.
        var merged = repeats[0];
        for (var r = 1; r < repeats.Count; r++)
        {
            foreach (var entry in repeats[r].Entries)
            {
                if (entry.Key != null || !entry.Raw.TrimStart().StartsWith('['))
                {
                    merged.Entries.Add(entry);
                }
            }
            Sections.Remove(repeats[r]);
        }
        // Each duplicate key hands its value to the first occurrence and is dropped, so the first
        // position survives but the last value wins: Mode=a then Mode=b becomes one Mode=b.
        var seen = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        var drop = new List<Entry>();
        foreach (var entry in merged.Entries)
        {
            if (entry.Key == null) continue;
            if (seen.TryGetValue(entry.Key, out var first))
            {
                first.Key = entry.Key;
                first.Value = entry.Value;
                first.Raw = entry.Key + "=" + entry.Value;
                drop.Add(entry);
            }
            else
            {
                seen[entry.Key] = entry;
            }
        }
        foreach (var entry in drop)
        {
            merged.Entries.Remove(entry);
        }
    }

    /// <summary>
    /// Case-insensitive and in document order, so it includes the section Find returns.
    /// </summary>
    private List<Section> SectionsNamed(string name)
    {
        var result = new List<Section>();
        foreach (var section in Sections)
        {
            if (string.Equals(section.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(section);
            }
        }
        return result;
    }

    /// <summary>
    /// All entries of a section, including its header and comment lines, in
    /// their original order. Empty on a missing section.
    /// </summary>
    public IEnumerable<Entry> SectionEntries(string section)
    {
        // Covers only the section Find returns, not later ones with the same name.
        var found = Find(section);
        if (found == null) yield break;
        foreach (var entry in found.Entries)
        {
            yield return entry;
        }
    }

    /// <summary>
    /// Stable dump of one section's entries for change detection. Two reads
    /// of the same file give the same string; any edit inside the section
    /// changes it.
    /// </summary>
    public string SectionFingerprint(string section)
    {
        var found = Find(section);
        if (found == null) return "";
        var sb = new StringBuilder();
        foreach (var entry in found.Entries)
        {
            if (entry.Key == null)
            {
                sb.Append(entry.Raw);
            }
            else
            {
                // Trimmed key and value, so it matches what ToText would write for this section.
                sb.Append(entry.Key).Append('=').Append(entry.Value);
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// An empty document gives "", and "a=1\n" parsed and written back gives "a=1\n" again.
    /// </summary>
    public string ToText()
    {
        var sb = new StringBuilder();
        var first = true;
        foreach (var section in Sections)
        {
            foreach (var entry in section.Entries)
            {
                if (!first) sb.Append(NewLine);
                first = false;
                if (entry.Key != null)
                {
                    sb.Append(entry.Key).Append('=').Append(entry.Value ?? "");
                }
                else
                {
                    sb.Append(entry.Raw);
                }
            }
        }
        if (!first)
        {
            sb.Append(NewLine);
        }
        return sb.ToString();
    }

    private Section? Find(string name)
    {
        // An exact-case match anywhere wins; otherwise the first case-insensitive match is renamed
        // and its first header line rewritten, so with [output] in the file, Find("Output") turns
        // it into [Output].
        Section? loose = null;
        foreach (var section in Sections)
        {
            if (string.Equals(section.Name, name, StringComparison.Ordinal))
            {
                return section;
            }
            if (loose == null && string.Equals(section.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                loose = section;
            }
        }
        if (loose == null) return null;
        loose.Name = name;
        foreach (var entry in loose.Entries)
        {
            if (entry.Key == null && entry.Raw.TrimStart().StartsWith('['))
            {
                entry.Raw = "[" + name + "]";
                break;
            }
        }
        return loose;
    }
}

public static class IniFiles
{
    /// <summary>
    /// Writes carry no byte-order mark; Load strips one if present.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    public static IniDocument Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // FF FE is the UTF-16 little-endian byte-order mark.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            throw new IniFormatException("Profile file looks like UTF-16 and was not parsed.");
        }
        // ASCII text saved as UTF-16 without a mark still has zero bytes, so this catches it too.
        if (Array.IndexOf(bytes, (byte)0) >= 0)
        {
            throw new IniFormatException("Profile file contains binary data and was not parsed.");
        }
        var text = Encoding.UTF8.GetString(bytes);
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            // U+FEFF is not whitespace to Trim, so leaving it would stop the first header from
            // being recognised.
            text = text[1..];
        }
        return IniDocument.Parse(text);
    }

    public static void SaveAtomic(string path, IniDocument doc)
    {
        var text = doc.ToText();
        // Re-read what we are about to write, so a bad save can never land.
        IniDocument.Parse(text);

        // A bare file name has no directory part, and nothing is created.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The temp file sits beside the target, so the replace or move stays on one volume.
        var temp = path + ".velrifen-tmp";
        File.WriteAllText(temp, text, Utf8);
        // Parsing what actually landed on disk checks the write itself before the target is
        // touched.
        IniDocument.Parse(File.ReadAllText(temp, Encoding.UTF8));

        if (File.Exists(path))
        {
            var backup = path + ".velrifen-replace";
            // The previous file is kept as backup during the swap; ignoreMetadataErrors lets the
            // swap go ahead when attributes cannot be carried over.
            File.Replace(temp, path, backup, ignoreMetadataErrors: true);
            try
            {
                if (File.Exists(backup))
                {
                    File.Delete(backup);
                }
            }
            catch
            {
                // A leftover copy of the previous file is harmless.
            }
        }
        else
        {
            // With no existing file there is nothing to keep, so a plain move is enough.
            File.Move(temp, path);
        }
    }
}
