/*
 * Reads an mp4's movie index and turns it into frame times, keyframe positions, duration, frame
 * rate and the AVC decoder configuration, without decoding any media. Read gets the moov bytes and
 * hands them to ReadVideo, which splits them into atoms with Parse, refuses fragmented files,
 * notes every sound track's length and takes the first video track through ReadTrack. ReadTrack
 * expands the stts, ctts and stss tables into per-sample arrays and walks them once, applying the
 * edit list's start so the first shown frame lands at zero. Every failure comes back as a Timing
 * with a "Left the original." message instead of an exception.
 */
using System.Buffers.Binary;
using System.Text;

namespace VelriFen.Setup.Core;

/// <summary>
/// Every frame time and keyframe from the file's own index, no decoding. An mp4 is
/// atoms: stts lists every sample's duration, ctts shifts display against decode order, and
/// stss marks which samples are sync. Walking those gives the presentation time of
/// every frame and which of them are keyframes.
///
/// The media header's duration and the end of the last displayed sample can disagree,
/// so both are taken and the longer of the two wins.
/// </summary>
internal static partial class Mp4Timing
{
    /// <summary>
    /// Never throws: a missing moov, a malformed table or any exception becomes a Timing with zero
    /// duration, no keyframes and a message, and callers go by that message.
    /// </summary>
    public static ClipTrim.Timing Read(string path)
    {
        try
        {
            var moov = ReadMoov(path, out var message);
            if (moov is null)
            {
                // The message from ReadMoov is preferred when it gave one; the fixed text covers a
                // null without a reason.
                return new ClipTrim.Timing(
                    0, [], message ?? "Left the original. The mp4 has no moov.", 0, 0, false, 256000, 0);
            }
            return ReadVideo(moov);
        }
        catch (Exception ex)
        {
            // Anything unexpected, such as an index past the end of a truncated atom, ends up
            // here, with the exception's type name and message in the text.
            return new ClipTrim.Timing(
                0, [], $"Left the original. {ex.GetType().Name}: {ex.Message}", 0, 0, false, 256000, 0);
        }
    }

    private static ClipTrim.Timing ReadVideo(byte[] moov)
    {
        // Only the children of moov are parsed here; each track's own children are parsed again
        // inside the helpers that need them.
        var movie = Parse(moov, 0, moov.Length);
        foreach (var atom in movie)
        {
            // An mvex atom means samples are described in later movie fragments, so the tables in
            // moov do not cover the whole file.
            if (atom.Type != "mvex") continue;
            return new ClipTrim.Timing(
                0, [], "Left the original. Fragmented mp4 is not trimmed.", 0, 0, false, 256000, 0);
        }
        ClipTrim.Timing? chosen = null;
        // Audio rides along, so the end of the file is the whole track rather than just
        // wherever the picture stopped, and its bitrate lets the video take the rest of
        // the target. A file with no audible track has neither and the video uses it all.
        var audio = false;
        var audioSeconds = 0d;
        // Every track is visited even after a video track is chosen, so that audio tracks listed
        // after the video are still counted.
        foreach (var atom in movie)
        {
            if (atom.Type != "trak" || atom.Body is null) continue;
            var handler = HandlerOf(atom.Body);
            if (handler == "soun")
            {
                audio = true;
                var seconds = MediaDuration(atom.Body);
                // With several sound tracks the longest one sets audioSeconds.
                if (seconds > audioSeconds) audioSeconds = seconds;
            }
            // Only the first video track is used, and a later one is skipped even when the first
            // returned null.
            if (handler != "vide" || chosen is not null) continue;
            var track = ReadTrack(atom.Body);
            if (track is null) continue;
            // A video track that was recognised but could not be read stops the whole read with
            // its own message, instead of falling through to a second video track.
            if (track.Value.Error is not null) return track.Value;
            chosen = track;
        }
        if (chosen is null)
        {
            return new ClipTrim.Timing(
                0, [], "Left the original. The mp4 has no video track.", 0, 0, false, 256000, 0);
        }
        var value = chosen.Value;
        // The video track's values are combined with the audio flag and length gathered across all
        // tracks.
        return new ClipTrim.Timing(
            value.DurationSeconds, value.KeyframeSeconds, null, value.VideoEndSeconds,
            value.FramesPerSecond, audio, value.AudioBitrate, audioSeconds,
            value.FramePts, value.FrameKeys, value.AvcC, value.AvcProfile, value.AvcLevel,
            value.Timescale);
    }

    /// <summary>
    /// The duration the track says it has, in seconds from its own timescale. An audio
    /// track can run past the point its video stops, and that tail has to be counted or
    /// the copy leaves it out.
    /// </summary>
    private static double MediaDuration(byte[] trak)
    {
        var mdia = Find(Parse(trak, 0, trak.Length), "mdia");
        if (mdia?.Body is null) return 0;
        var mdhd = Find(Parse(mdia.Body, 0, mdia.Body.Length), "mdhd");
        if (mdhd?.Body is null || !ReadMdhd(mdhd.Body, out var scale, out var duration)) return 0;
        // Example: a duration of 480000 in a timescale of 48000 gives 10 seconds.
        return (double)duration / scale;
    }

    private static string? HandlerOf(byte[] trak)
    {
        var mdia = Find(Parse(trak, 0, trak.Length), "mdia");
        if (mdia?.Body is null) return null;
        var hdlr = Find(Parse(mdia.Body, 0, mdia.Body.Length), "hdlr");
        if (hdlr?.Body is null || hdlr.Body.Length < 12) return null;
        // The handler type sits after four bytes of version and flags and four pre-defined bytes,
        // hence offset 8.
        return Encoding.ASCII.GetString(hdlr.Body, 8, 4);
    }

    private static ClipTrim.Timing? ReadTrack(byte[] trak)
    {
        var mdia = Find(Parse(trak, 0, trak.Length), "mdia");
        if (mdia?.Body is null) return null;
        var parts = Parse(mdia.Body, 0, mdia.Body.Length);
        var hdlr = Find(parts, "hdlr");
        if (hdlr?.Body is null || hdlr.Body.Length < 12) return null;
        // This repeats the handler test so ReadTrack returns null, not a half-built Timing, for
        // anything but video.
        if (Encoding.ASCII.GetString(hdlr.Body, 8, 4) != "vide") return null;

        var mdhd = Find(parts, "mdhd");
        if (mdhd?.Body is null || !ReadMdhd(mdhd.Body, out var timescale, out var mediaDuration))
        {
            return new ClipTrim.Timing(
                0, [], "Left the original. The video duration could not be read.", 0, 0, false, 256000, 0);
        }
        var minf = Find(parts, "minf");
        var stbl = minf?.Body is null ? null : Find(Parse(minf.Body, 0, minf.Body.Length), "stbl");
        if (stbl?.Body is null)
        {
            return new ClipTrim.Timing(
                0, [], "Left the original. The video sample table was missing.", 0, 0, false, 256000, 0);
        }
        var samples = Parse(stbl.Body, 0, stbl.Body.Length);

        var stts = Find(samples, "stts");
        if (stts?.Body is null)
        {
            return new ClipTrim.Timing(
                0, [], "Left the original. The video sample times could not be read.", 0, 0, false, 256000, 0);
        }
        // ExpandStts fixes the sample count; ctts and stss are checked against that count.
        if (!ExpandStts(stts.Body, out var durations, out var sttsError))
        {
            return new ClipTrim.Timing(
                0, [], sttsError ?? "Left the original. The video sample times could not be read.", 0, 0, false, 256000, 0);
        }
        // A missing ctts is allowed and gives all-zero offsets, meaning display order equals
        // decode order.
        if (!ExpandCtts(Find(samples, "ctts")?.Body, durations.Length, out var offsets, out var cttsError))
        {
            return new ClipTrim.Timing(
                0, [], cttsError ?? "Left the original. The video sample times could not be read.", 0, 0, false, 256000, 0);
        }
        var stss = Find(samples, "stss");
        HashSet<int>? sync = null;
        // Without stss, sync stays null, and the loop below treats every sample as a keyframe.
        if (stss?.Body is not null && !ExpandSync(stss.Body, durations.Length, out sync, out var syncError))
        {
            return new ClipTrim.Timing(
                0, [], syncError ?? "Left the original. The keyframes could not be read.", 0, 0, false, 256000, 0);
        }
        var decode = 0L;
        var end = 0L;
        var edit = EditMediaStart(trak);
        var keys = new List<double>();
        var pts = new double[durations.Length];
        var keyed = new bool[durations.Length];
        // Display time is decode time plus the composition offset minus the edit start, all in
        // timescale units. Example: timescale 15360, no ctts, no edit, three samples of 512 give
        // 0, 1/30 and 2/30 seconds, and end reaches 1536, that is 0.1 seconds.
        for (var i = 0; i < durations.Length; i++)
        {
            var display = decode + offsets[i] - edit;
            var after = display + durations[i];
            // end keeps the furthest point any sample reaches, since with reordering the last
            // decoded sample is not always the last shown.
            if (after > end) end = after;
            var seconds = (double)display / timescale;
            pts[i] = seconds;
            var isKey = sync is null || sync.Contains(i);
            keyed[i] = isKey;
            if (isKey) keys.Add(seconds);
            decode += durations[i];
        }
        // Every sample is a keyframe without stss, so this only happens when stss lists none that
        // fall inside the sample range.
        if (keys.Count == 0)
        {
            return new ClipTrim.Timing(0, [], "Left the original. The video has no keyframes.", 0, 0, false, 256000, 0);
        }
        // A track in which every sample lasts the same time is a constant frame rate,
        // and only then does one frame time stand for the whole thing. Anywhere else the
        // boundary search keeps reading presentation times.
        var frameRate = 0D;
        if (durations.Length > 0)
        {
            var constant = durations[0];
            // A first duration of zero counts as not uniform, so frameRate stays zero as the
            // signal that frame times must be read one by one.
            var uniform = constant > 0;
            for (var i = 1; uniform && i < durations.Length; i++)
            {
                if (durations[i] != constant) uniform = false;
            }
            // Example: timescale 15360 and every duration 512 gives 30 frames per second.
            if (uniform) frameRate = (double)timescale / constant;
        }
        // Both values are in the track's timescale, so they can be compared before converting to
        // seconds.
        var duration = Math.Max(end, mediaDuration);
        ReadAvcC(stbl.Body, out var avc, out var profile, out var level);
        return new ClipTrim.Timing(
            (double)duration / timescale, keys, null, (double)end / timescale, frameRate,
            false, 256000, 0, pts, keyed, avc, profile, level, timescale);
    }

    /// <summary>
    /// The decoder configuration record out of the sample description, and the AVC
    /// profile and level out of it. Best effort: a file this cannot read simply copies
    /// without them.
    /// </summary>
    private static void ReadAvcC(byte[] stbl, out byte[]? avc, out int profile, out int level)
    {
        avc = null;
        profile = 0;
        level = 0;
        try
        {
            var stsd = Find(Parse(stbl, 0, stbl.Length), "stsd");
            if (stsd?.Body is null || stsd.Body.Length < 16) return;
            // The stsd body begins with version and flags, then the entry count at offset 4, and
            // the entries follow from offset 8.
            var entries = (int)ReadU32(stsd.Body, 4);
            var at = 8;
            for (var e = 0; e < entries && at + 8 <= stsd.Body.Length; e++)
            {
                var size = (int)ReadU32(stsd.Body, at);
                // A size that is too small or runs past the body stops the search, leaving avc
                // null.
                if (size < 8 || at + size > stsd.Body.Length) return;
                var kind = Encoding.ASCII.GetString(stsd.Body, at + 4, 4);
                if (kind != "avc1" && kind != "avc3") { at += size; continue; }
                // VisualSampleEntry: six reserved bytes, a data reference index, sixteen
                // bytes of its own, then fifty-four bytes of dimensions and naming.
                var child = at + 8 + 78;
                while (child + 8 <= at + size)
                {
                    var length = (int)ReadU32(stsd.Body, child);
                    // Each child box is checked the same way against the end of its sample entry.
                    if (length < 8 || child + length > at + size) return;
                    if (Encoding.ASCII.GetString(stsd.Body, child + 4, 4) == "avcC" && length > 12)
                    {
                        avc = new byte[length - 8];
                        Buffer.BlockCopy(stsd.Body, child + 8, avc, 0, avc.Length);
                        // The avcC record begins with its configuration version, so the profile
                        // sits at byte 1 and the level at byte 3, after the compatibility byte.
                        profile = avc[1];
                        level = avc[3];
                        return;
                    }
                    child += length;
                }
                // Only the first avc1 or avc3 entry is searched; if it has no avcC the method
                // gives up instead of trying later entries.
                return;
            }
        }
        catch
        {
            // A failure partway can leave profile and level set while avc is cleared.
            avc = null;
        }
    }

    /// <summary>
    /// The media time, in the track's timescale, at which presentation begins, or zero.
    /// Without it every frame time of a file that carries one lands off by exactly that much.
    /// </summary>
    private static long EditMediaStart(byte[] trak)
    {
        var edts = Find(Parse(trak, 0, trak.Length), "edts");
        if (edts?.Body is null) return 0;
        var elst = Find(Parse(edts.Body, 0, edts.Body.Length), "elst");
        if (elst?.Body is null || elst.Body.Length < 8) return 0;
        var body = elst.Body;
        // Version 1 of elst uses 64-bit segment durations and media times, version 0 uses 32-bit
        // ones; entries begin after the version, flags and entry count.
        var wide = body[0];
        var count = (int)ReadU32(body, 4);
        var at = 8;
        for (var i = 0; i < count; i++)
        {
            long duration;
            if (wide == 1)
            {
                if (at + 20 > body.Length) return 0;
                // The value read is each entry's media time, after its segment duration: at offset
                // 8 in a version 1 entry and at offset 4 in a version 0 entry.
                duration = (long)ReadU64(body, at + 8);
                at += 20;
            }
            else
            {
                if (at + 12 > body.Length) return 0;
                // Casting through int turns 0xFFFFFFFF into -1, the marker of an empty edit, so
                // the test below skips it.
                duration = (int)ReadU32(body, at + 4);
                at += 12;
            }
            // An empty edit holds no frame of this file, so it takes no part in finding
            // the first one.
            if (duration >= 0) return duration;
        }
        return 0;
    }

    private static bool ReadMdhd(byte[] data, out int timescale, out long duration)
    {
        timescale = 0;
        duration = 0;
        if (data.Length < 20) return false;
        if (data[0] == 1)
        {
            if (data.Length < 32) return false;
            // Version 1 has 8-byte creation and modification times, which push the timescale to
            // offset 20 and the 8-byte duration to 24.
            timescale = (int)ReadU32(data, 20);
            duration = (long)ReadU64(data, 24);
        }
        else
        {
            if (data.Length < 20) return false;
            // Version 0 has 4-byte times, so the timescale is at 12 and the 4-byte duration at 16.
            timescale = (int)ReadU32(data, 12);
            duration = ReadU32(data, 16);
        }
        // A zero timescale counts as unreadable because every conversion to seconds divides by it.
        return timescale > 0;
    }

    private static bool ExpandStts(byte[] data, out int[] durations, out string? error)
    {
        durations = [];
        error = null;
        if (data.Length < 8)
        {
            error = "Left the original. The video sample times could not be read.";
            return false;
        }
        var count = (int)ReadU32(data, 4);
        // The count is checked against the body length in long arithmetic so that a huge count
        // cannot overflow before the comparison.
        if (count < 0 || 8L + (long)count * 8 > data.Length)
        {
            error = "Left the original. The video sample times could not be read.";
            return false;
        }
        long total = 0;
        for (var i = 0; i < count; i++) total += ReadU32(data, 8 + i * 8);
        // The sample count is summed first and capped at 500000 so the array below cannot be sized
        // from a corrupt count.
        if (total <= 0 || total > 500_000)
        {
            error = "Left the original. The video sample times could not be read.";
            return false;
        }
        durations = new int[total];
        var at = 0;
        for (var i = 0; i < count; i++)
        {
            var samples = (int)ReadU32(data, 8 + i * 8);
            var delta = (int)ReadU32(data, 12 + i * 8);
            // Example: entries (3, 512) and (1, 1024) expand to [512, 512, 512, 1024].
            for (var s = 0; s < samples; s++) durations[at++] = delta;
        }
        return true;
    }

    private static bool ExpandCtts(byte[]? data, int samples, out int[] offsets, out string? error)
    {
        offsets = new int[samples];
        error = null;
        // A missing table leaves every offset at zero.
        if (data is null) return true;
        if (data.Length < 8)
        {
            error = "Left the original. The video sample times could not be read.";
            return false;
        }
        var version = data[0];
        var count = (int)ReadU32(data, 4);
        if (count < 0 || 8L + (long)count * 8 > data.Length)
        {
            error = "Left the original. The video sample times could not be read.";
            return false;
        }
        var at = 0;
        for (var i = 0; i < count; i++)
        {
            var spans = (int)ReadU32(data, 8 + i * 8);
            var raw = ReadU32(data, 12 + i * 8);
            var value = (int)(version == 1 ? raw : raw);
            for (var s = 0; s < spans; s++)
            {
                // A table that describes more samples than stts did fails here, before it can
                // write past the array.
                if (at >= samples)
                {
                    error = "Left the original. The video sample times could not be read.";
                    return false;
                }
                offsets[at++] = value;
            }
        }
        // A table that covers fewer samples than stts returns false without a message, and the
        // caller supplies the general one.
        return at == samples;
    }

    private static bool ExpandSync(byte[] data, int samples, out HashSet<int> sync, out string? error)
    {
        sync = [];
        error = null;
        if (data.Length < 8)
        {
            error = "Left the original. The keyframes could not be read.";
            return false;
        }
        var count = (int)ReadU32(data, 4);
        if (count < 0 || 8L + (long)count * 4 > data.Length)
        {
            error = "Left the original. The keyframes could not be read.";
            return false;
        }
        for (var i = 0; i < count; i++)
        {
            var number = (int)ReadU32(data, 8 + i * 4);
            // stss numbers samples from 1, so they are shifted to the zero-based indexes the frame
            // loop uses; numbers outside the track are ignored.
            if (number >= 1 && number <= samples) sync.Add(number - 1);
        }
        return true;
    }

    private sealed class Atom
    {
        public string Type = "";
        public byte[]? Body;
    }

    private static List<Atom> Parse(byte[] data, int offset, int length)
    {
        var atoms = new List<Atom>();
        // The range is walked box by box, and a truncated or oversized box stops the walk, keeping
        // the boxes read before it.
        var end = offset + length;
        var at = offset;
        while (at + 8 <= end)
        {
            var size = ReadU32(data, at);
            var type = Encoding.ASCII.GetString(data, at + 4, 4);
            var header = 8;
            long total = size;
            // A size of 1 means a 64-bit size follows the type, making the header 16 bytes.
            if (size == 1)
            {
                if (at + 16 > end) break;
                total = (long)ReadU64(data, at + 8);
                header = 16;
            }
            else if (size == 0) total = end - at;
            if (total < header || at + total > end) break;
            // Each body is copied into its own array, so nested parsing starts again at offset 0
            // of that copy.
            var body = new byte[total - header];
            Buffer.BlockCopy(data, at + header, body, 0, body.Length);
            atoms.Add(new Atom { Type = type, Body = body });
            at += (int)total;
        }
        return atoms;
    }

    private static Atom? Find(List<Atom> atoms, string type)
    {
        foreach (var atom in atoms)
        {
            // The first box of the type wins; later duplicates are never looked at.
            if (atom.Type == type) return atom;
        }
        return null;
    }

    private static uint ReadU32(byte[] data, int offset)
    {
        // Every mp4 field is big-endian; a read past the end of the array throws, and Read's catch
        // turns that into a message.
        return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
    }

    private static ulong ReadU64(byte[] data, int offset)
    {
        return BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(offset));
    }
}
