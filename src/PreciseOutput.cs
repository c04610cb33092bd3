/*
 * Decides when the precise-length setup applies and writes it: the fixed encoder JSON beside
 * basic.ini and the [AdvOut] recording and replay keys. Use requires the clip choice plus an
 * encoder decision that is written, has not fallen back, and is "nvenc"; EncoderPath and
 * WriteEncoderFile place the JSON; WriteAdvOut fills the ini document through Set.
 */
using System.Globalization;
using System.Text;

namespace VelriFen.Setup.Core;

/// <summary>
/// Precise length, the off-by-default switch: a recordEncoder.json beside basic.ini that
/// asks NVENC for 1-second keyframes through "keyint_sec".
/// </summary>
public static class PreciseOutput
{
    public const bool DefaultOn = false;
    public const string SizeImpact = "unverified";
    public const string FileName = "recordEncoder.json";

    public const string EncoderJson = "{\"rate_control\":\"CQP\",\"cqp\":23,\"keyint_sec\":1,\"preset\":\"p5\",\"tune\":\"hq\",\"multipass\":\"qres\",\"profile\":\"high\",\"bf\":2,\"lookahead\":true,\"adaptive_quantization\":true}";

    public const string NeedsNvenc = "Precise length needs NVENC, so the profile stays in Simple mode.";
    public const string SizeNote = "File-size change from 1 second keyframes is unverified.";

    public static bool Use(ClipChoices clip, EncoderDecision encoder) =>
        clip.PreciseKeyframes && encoder.Write && !encoder.FellBack && encoder.Id == "nvenc";

    /// <summary>
    /// The path is made absolute first so a bare "basic.ini" still has a directory; a null
    /// directory, as for a root path, falls back to ".".
    /// </summary>
    public static string EncoderPath(string basicIniPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(basicIniPath)) ?? ".", FileName);

    /// <summary>Simple's shared AAC bitrate, so the two writers cannot disagree.</summary>
    public static string TrackBitrate(ClipChoices clip, string simpleABitrate) =>
        clip.QualityToken == "Stream" && int.TryParse(simpleABitrate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var kilobits) && kilobits > 0
            ? kilobits.ToString(CultureInfo.InvariantCulture)
            : "192";

    public static void WriteEncoderFile(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // WriteAllBytes writes exactly the bytes from GetBytes, so the file is UTF-8 with no
        // byte-order mark; the directory is created first in case it is missing.
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes(EncoderJson));
    }

    /// <summary>
    /// Writes the [AdvOut] recording and replay buffer settings.
    /// </summary>
    public static void WriteAdvOut(IniDocument doc, string folder, ClipChoices clip, int replaySeconds, int replayMb)
    {
        // The folder is converted by PathRules before it is stored as RecFilePath.
        var value = PathRules.ToConfigValue(folder);
        // The canvas size, for example 1920 by 1080 as "1920x1080", fills RecRescaleRes while
        // rescaling stays off.
        var resolution = clip.CanvasWidth.ToString(CultureInfo.InvariantCulture) + "x" +
                         clip.CanvasHeight.ToString(CultureInfo.InvariantCulture);
        doc.Set("AdvOut", "RecType", "Standard");
        doc.Set("AdvOut", "RecEncoder", "obs_nvenc_h264_tex");
        doc.Set("AdvOut", "RecFilePath", value);
        doc.Set("AdvOut", "RecFormat2", "mp4");
        doc.Set("AdvOut", "RecRB", "true");
        doc.Set("AdvOut", "RecRBTime", replaySeconds.ToString(CultureInfo.InvariantCulture));
        doc.Set("AdvOut", "RecRBSize", replayMb.ToString(CultureInfo.InvariantCulture));
        doc.Set("AdvOut", "RecRBPrefix", "Replay");
        doc.Set("AdvOut", "RecTracks", "1");
        doc.Set("AdvOut", "TrackIndex", "1");
        // Reads SimpleOutput's ABitrate from the same document: with the "Stream" quality token
        // and "160" this writes "160", while any other token, "0" or "abc" writes "192".
        doc.Set("AdvOut", "Track1Bitrate", TrackBitrate(clip, doc.Get("SimpleOutput", "ABitrate")));
        doc.Set("AdvOut", "RecAudioEncoder", "ffmpeg_aac");
        doc.Set("AdvOut", "RecSplitFile", "false");
        doc.Set("AdvOut", "RecRescale", "false");
        doc.Set("AdvOut", "RecRescaleFilter", "0");
        doc.Set("AdvOut", "RecUseRescale", "false");
        doc.Set("AdvOut", "RecRescaleRes", resolution);
    }
}
