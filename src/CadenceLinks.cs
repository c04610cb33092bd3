using System.Text;

namespace VelriFen.Setup.Core;

/// <summary>
/// The Cadence shortcuts on the desktop (Windows shell links, .lnk) carry the companion folder
/// in their working folder and arguments. When an older folder (Product.LegacyFolders under
/// %APPDATA%) is brought into the current root, those strings are pointed at it.
///
/// A shell link is a 76-byte header whose flags say which parts follow: the item id list
/// (2-byte size), the link info (4-byte size, counting itself), then counted strings in order
/// name, relative path, working folder, arguments, icon location, then extra data blocks.
/// </summary>
public static class CadenceLinks
{
    private const int HeaderSize = 0x4C;
    private const uint HasIdList = 0x1, HasLinkInfo = 0x2, IsUnicode = 0x80;
    /// <summary>Name, relative path, working folder, arguments, icon location.</summary>
    private static readonly uint[] StringFlags = { 0x4, 0x8, 0x10, 0x20, 0x40 };

    /// <returns>How many links were rewritten.</returns>
    public static int Retarget(SetupRoots roots)
    {
        var desktop = Path.Combine(roots.UserProfile, "Desktop");
        if (string.IsNullOrWhiteSpace(roots.UserProfile) || string.IsNullOrWhiteSpace(roots.AppData) || !Directory.Exists(desktop))
        {
            return 0;
        }
        var legacy = Product.LegacyFolders.Select(name => Path.Combine(roots.AppData, name)).ToList();
        var count = 0;
        foreach (var link in Directory.EnumerateFiles(desktop, "*.lnk"))
        {
            try
            {
                var bytes = File.ReadAllBytes(link);
                var rewritten = Rewrite(bytes, text => Repoint(text, legacy, roots.CompanionDir));
                if (rewritten is null) continue;
                File.WriteAllBytes(link, rewritten);
                count++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A link that cannot be read or written stays as it is.
            }
        }
        return count;
    }

    /// <summary>
    /// A legacy folder, as a whole path segment, becomes the current root.
    /// </summary>
    private static string Repoint(string text, List<string> legacy, string current)
    {
        foreach (var old in legacy)
        {
            var at = 0;
            while ((at = text.IndexOf(old, at, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                var end = at + old.Length;
                if (end < text.Length && text[end] is not ('\\' or '/' or '"'))
                {
                    at = end;
                    continue;
                }
                text = text[..at] + current + text[end..];
                at += current.Length;
            }
        }
        return text;
    }

    /// <summary>
    /// The link with its working folder and arguments passed through edit; null when it is not a
    /// Unicode shell link or nothing changed.
    /// </summary>
    private static byte[]? Rewrite(byte[] link, Func<string, string> edit)
    {
        if (link.Length < HeaderSize || BitConverter.ToUInt32(link, 0) != HeaderSize) return null;
        var flags = BitConverter.ToUInt32(link, 20);
        if ((flags & IsUnicode) == 0) return null;
        var at = HeaderSize;
        if ((flags & HasIdList) != 0) at += 2 + BitConverter.ToUInt16(link, at);
        if ((flags & HasLinkInfo) != 0) at += (int)BitConverter.ToUInt32(link, at);

        var output = new List<byte>(link[..at]);
        var changed = false;
        foreach (var flag in StringFlags)
        {
            if ((flags & flag) == 0) continue;
            var chars = BitConverter.ToUInt16(link, at);
            var text = Encoding.Unicode.GetString(link, at + 2, chars * 2);
            at += 2 + chars * 2;
            // Only the working folder (0x10) and the arguments (0x20) name the companion folder.
            var next = flag is 0x10 or 0x20 ? edit(text) : text;
            changed |= next != text;
            output.AddRange(BitConverter.GetBytes((ushort)next.Length));
            output.AddRange(Encoding.Unicode.GetBytes(next));
        }
        if (!changed) return null;
        output.AddRange(link[at..]);
        return output.ToArray();
    }
}
