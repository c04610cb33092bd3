using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core;

/// <summary>
/// Saving the game screen as a PNG with OBS's own SaveSourceScreenshot request.
///
/// Unverified: whether the Highlights gallery lists PNG screenshots. The PNG is
/// written outside that folder, then renamed to a Replay Screenshot name.
/// System.Media.EncodedBy is a video property and is not relied on for PNGs.
/// </summary>
public static class ScreenshotShot
{
    public const string RequestType = "SaveSourceScreenshot";
    public const string Format = "png";

    public const string GalleryNote =
        "Whether the NVIDIA Alt+Z gallery lists PNG screenshots is unverified. " +
        "The file is written outside that folder, then renamed to a Replay " +
        "Screenshot name. System.Media.EncodedBy is a video property and is " +
        "not relied on for PNGs.";

    public static string Folder(string videosFolder, bool fivemInstalled) =>
        Path.Combine(PathRules.GalleryRoot(videosFolder), fivemInstalled ? "FiveM" : "Desktop");

    /// <summary>
    /// Stamped yyyy.MM.dd - HH.mm.ss, with .00 for the hundredths component,
    /// which is always zero here.
    /// </summary>
    public static string FileName(DateTimeOffset when, string prefix = "Replay") =>
        prefix + " Screenshot " + when.ToString("yyyy.MM.dd - HH.mm.ss", CultureInfo.InvariantCulture) + ".00.png";

    public readonly record struct Plan(
        string SourceName,
        string FilePath,
        int Width,
        int Height,
        string RequestJson,
        string TempPath);

    public static Plan Build(string sourceName, string folder, int width, int height, DateTimeOffset when,
        string? requestId = null, string prefix = "Replay")
    {
        // Sizes below 8 are raised to 8, so 0 x 0 becomes 8 x 8.
        if (width < 8)
            width = 8;
        if (height < 8)
            height = 8;

        string filePath = Path.Combine(folder, FileName(when, prefix));
        // OBS writes the image to a staging path on the same drive as the
        // gallery, so it can later be renamed rather than copied.
        string tempPath = SameDriveStage.ForScreenshot(filePath);
        // The default id is "shot-" plus Unix milliseconds. Two plans built in the same
        // millisecond share an id unless one is passed.
        string request = !string.IsNullOrWhiteSpace(requestId)
            ? requestId
            : "shot-" + when.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        // The request targets TempPath, while Plan.FilePath keeps the final name for the later
        // rename.
        string json = RequestMessage(sourceName, tempPath, width, height, request);
        return new Plan(sourceName, filePath, width, height, json, tempPath);
    }

    public static string RequestMessage(string sourceName, string filePath, int width, int height, string requestId)
    {
        // op 6 is an obs-websocket request. A compression quality of -1 leaves the choice to OBS.
        JsonObject message = new JsonObject
        {
            ["op"] = 6,
            ["d"] = new JsonObject
            {
                ["requestType"] = RequestType,
                ["requestId"] = requestId,
                ["requestData"] = new JsonObject
                {
                    ["sourceName"] = sourceName,
                    ["imageFormat"] = Format,
                    ["imageFilePath"] = filePath,
                    ["imageWidth"] = width,
                    ["imageHeight"] = height,
                    ["imageCompressionQuality"] = -1,
                },
            },
        };
        return message.ToJsonString();
    }

    public readonly record struct StampResult(bool Stamped, string Note);

    /// <summary>
    /// Write the EncodedBy marker and read it back. A stamp is only claimed
    /// when the read-back value matches what was written.
    /// </summary>
    public static StampResult TryStamp(string path, IEncodedByStamp stamp)
    {
        if (!File.Exists(path))
            return new StampResult(false, "Screenshot file was not found, so it was not stamped.");

        string intended = "NVIDIA APP";
        // The comparison is ordinal, so a read-back that differs only in case counts as not
        // stamped.
        return string.Equals(stamp.WriteAndReadBack(path, intended), intended, StringComparison.Ordinal)
            ? new StampResult(true, "Screenshot stamped " + intended + ".")
            : new StampResult(false,
                "Screenshot stamp did not read back. The PNG was left in place. " + GalleryNote);
    }

    /// <summary>
    /// A short shutter click: a decaying mix of noise and an 1850 Hz tone,
    /// 16-bit mono 22050 Hz (1543 samples, 3086 bytes).
    /// </summary>
    public static byte[] ShutterWav()
    {
        const int sampleRate = 22050;
        // 1543 / 22050 is about 0.07 s. The data is 3086 bytes, and the whole file is 3130 bytes
        // with the 44-byte header.
        const int total = 1543; // 70 ms at 22050 Hz

        var data = new byte[total * 2];
        // The seed is fixed and the generator depends on uint wrap-around, so every call yields
        // identical bytes.
        uint noise = 0x01234567;
        for (int i = 0; i < total; i++)
        {
            double t = i / (double)sampleRate;
            // The envelope falls to about 0.14 (e^-1.96) by the last sample.
            double env = Math.Exp(-28 * t);
            noise = noise * 1103515245 + 12345;
            double n = (noise >> 16 & 0x7FFF) / (double)0x7FFF * 2 - 1;
            double tone = Math.Sin(2 * Math.PI * 1850 * t);

            // Both mixes stay within ±1, so peaks reach about 0.45 × 32767 ≈ 14745 and the clamp
            // is only a guard. Samples are stored low byte first, as WAV requires.
            short sample = (short)Math.Clamp((0.35 * tone + 0.65 * n) * env * 0.45 * 32767, short.MinValue, short.MaxValue);
            data[i * 2] = (byte)(sample & 0xFF);
            data[i * 2 + 1] = (byte)(sample >> 8 & 0xFF);
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: 36 header bytes plus the data, 3122
        // here.
        writer.Write(36 + data.Length);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        // The fmt chunk holds 16 bytes: PCM (1), mono (1), the rate, a byte rate of 22050 × 2,
        // block align 2 and 16 bits.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(data.Length);
        writer.Write(data);
        writer.Flush();
        return stream.ToArray();
    }

    public static string EnsureShutter(SetupRoots roots)
    {
        string path = Path.Combine(roots.CompanionDir, "chime", "shutter.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // An existing file is never rewritten, so changes to ShutterWav reach only places where
        // the file is absent.
        if (!File.Exists(path))
            File.WriteAllBytes(path, ShutterWav());
        return path;
    }
}
