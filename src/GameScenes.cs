using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core;

/// <summary>
/// OBS's current scene collection (basic\scenes\&lt;name&gt;.json, see MicPtt.ScenePath): whether
/// the scene OBS records holds a Game Capture, and adding or re-matching one.
///
/// A scene is a source with id "scene" whose settings.items name the sources it shows; a Game
/// Capture is a source with id "game_capture". With FiveM installed, the capture follows
/// FiveM's window class (FiveMCapture.WindowClassSetting), so any build matches.
/// </summary>
public static class GameScenes
{
    public const string CaptureName = "Game Capture";

    public static bool TryRead(string? configRoot, [NotNullWhen(true)] out JsonObject? root, [NotNullWhen(true)] out string? path)
        => TryRead(configRoot, out root, out path, out _);

    /// <summary>
    /// The current scene collection, parsed. False, with the reason in error, when there is none
    /// or it cannot be read.
    /// </summary>
    public static bool TryRead(string? configRoot, [NotNullWhen(true)] out JsonObject? root, [NotNullWhen(true)] out string? path, out string error)
    {
        root = null;
        path = MicPtt.ScenePath(configRoot);
        if (path is null || !File.Exists(path))
        {
            error = "No scene collection was found.";
            path = null;
            return false;
        }
        // The path stays set for a file that is there but unreadable.
        if (!TryParse(path, out var parsed, out error))
        {
            return false;
        }
        root = parsed;
        return true;
    }

    public static bool TryParse(string file, [NotNullWhen(true)] out JsonObject? root, out string error)
    {
        root = null;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
            error = root is null ? Path.GetFileName(file) + " is not a scene collection." : "";
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            error = Path.GetFileName(file) + " could not be read (" + ex.Message + ").";
        }
        return root is not null;
    }

    /// <summary>
    /// Written through a temporary file beside it, UTF-8 without a byte order mark.
    /// </summary>
    public static void Save(string path, JsonObject root)
    {
        var temp = path + ".velrifen-tmp";
        File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Null when saved; otherwise why not, as a warning.</summary>
    private static string? TrySave(string path, JsonObject root)
    {
        try
        {
            Save(path, root);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "The scene collection could not be saved (" + ex.Message + ").";
        }
    }

    public static RecordingStatus Inspect(string? configRoot)
    {
        return TryRead(configRoot, out var root, out var path) ? Inspect(root) : NotRead(path);
    }

    /// <summary>Unknown when there is no collection; Unreadable when there is one that does not parse.</summary>
    private static RecordingStatus NotRead(string? path) => path is null
        ? new RecordingStatus { Kind = RecordingKind.Unknown, Headline = "Recording: Not checked", Action = "Find OBS first" }
        : new RecordingStatus { Kind = RecordingKind.Unreadable, Headline = "Recording: The scene collection could not be read", Action = "Match the game window in OBS" };

    /// <summary>
    /// Puts a Game Capture in the scene OBS records: the one from another scene when there is
    /// one, else a new one. A scene that has one already is left as it is.
    /// </summary>
    public static GameSceneResult TryApply(string? configRoot, string? fiveMExe)
    {
        if (!TryRead(configRoot, out var root, out var path, out var error))
        {
            return new GameSceneResult { Note = "Recording was not changed. " + error, Warning = path is null ? null : error, Status = NotRead(path) };
        }
        var before = Inspect(root);
        if (before.Kind == RecordingKind.Matched)
        {
            return GameSceneResult.Untouched("Recording stays Game Capture on " + before.SceneName + ".", before);
        }
        var scene = CurrentScene(root);
        if (scene is null)
        {
            return new GameSceneResult { Note = "Recording was not changed. The scene collection has no scene.", Warning = "The scene collection has no scene, so Game Capture was not added.", Status = before };
        }
        var capture = Captures(root).FirstOrDefault();
        if (capture is null)
        {
            capture = new JsonObject
            {
                ["id"] = "game_capture",
                ["versioned_id"] = "game_capture",
                ["name"] = UniqueName(root),
                ["uuid"] = Guid.NewGuid().ToString(),
                ["enabled"] = true,
                ["settings"] = CaptureSettings(fiveMExe),
            };
            ((JsonArray)root["sources"]!).Add(capture);
        }
        AddItem(scene, capture);
        if (TrySave(path, root) is { } failed)
        {
            return new GameSceneResult { Note = "Recording was not changed.", Warning = failed, Status = before };
        }
        var after = Inspect(root);
        return new GameSceneResult
        {
            Changed = true,
            Note = "Recording is Game Capture on " + after.SceneName + (fiveMExe != null ? ", matched to the FiveM window." : "."),
            Status = after,
        };
    }

    /// <summary>
    /// Points every Game Capture at FiveM's window when FiveM is installed, adding one first
    /// when the scene has none.
    /// </summary>
    public static GameSceneResult Rematch(string? configRoot, string? fiveMExe)
    {
        if (fiveMExe is null)
        {
            return GameSceneResult.Untouched("FiveM was not found, so the game window was not changed.", Inspect(configRoot));
        }
        if (!TryRead(configRoot, out var root, out var path, out var error))
        {
            return GameSceneResult.Untouched("The game window was not changed. " + error, NotRead(path));
        }
        var captures = Captures(root).ToList();
        if (captures.Count == 0)
        {
            return TryApply(configRoot, fiveMExe);
        }
        foreach (var capture in captures)
        {
            var settings = capture["settings"] as JsonObject ?? new JsonObject();
            foreach (var (key, value) in CaptureSettings(fiveMExe))
            {
                settings[key] = value?.DeepClone();
            }
            capture["settings"] = settings;
        }
        if (TrySave(path, root) is { } failed)
        {
            return GameSceneResult.Untouched("The game window was not changed. " + failed, Inspect(configRoot));
        }
        return new GameSceneResult { Changed = true, Note = "Game Capture now follows the FiveM window.", Status = Inspect(root) };
    }

    /// <summary>
    /// The source a screenshot is taken of: the Game Capture in the recorded scene, else that
    /// scene itself.
    /// </summary>
    public static string ScreenshotSource(string? configRoot)
    {
        if (!TryRead(configRoot, out var root, out _))
        {
            return CaptureName;
        }
        var scene = CurrentScene(root);
        var capture = scene is null ? null : Captures(root).FirstOrDefault(c => Holds(scene, c));
        return Name(capture) ?? Name(scene) ?? CaptureName;
    }

    private static RecordingStatus Inspect(JsonObject root)
    {
        var scene = CurrentScene(root);
        var captures = Captures(root).ToList();
        if (scene is not null && captures.Any(c => Holds(scene, c)))
        {
            return new RecordingStatus { Kind = RecordingKind.Matched, Headline = "Recording: Game Capture", Action = "Keep as is", KeepAsIs = true, SceneName = Name(scene) };
        }
        var elsewhere = Scenes(root).FirstOrDefault(s => captures.Any(c => Holds(s, c)));
        if (scene is not null && elsewhere is not null)
        {
            return new RecordingStatus
            {
                Kind = RecordingKind.GameElsewhere,
                Headline = "Recording: Game Capture is in " + Name(elsewhere),
                Action = "Add it to " + Name(scene),
                SceneName = Name(scene),
                OtherScene = Name(elsewhere),
            };
        }
        return new RecordingStatus { SceneName = Name(scene) };
    }

    private static JsonObject CaptureSettings(string? fiveMExe) => fiveMExe is null
        ? new JsonObject { ["capture_mode"] = "any_fullscreen" }
        : new JsonObject { ["capture_mode"] = "window", ["window"] = FiveMCapture.WindowClassSetting, ["priority"] = FiveMCapture.ClassPriority };

    internal static IEnumerable<JsonObject> Sources(JsonObject root) =>
        (root["sources"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    private static IEnumerable<JsonObject> Scenes(JsonObject root) => Sources(root).Where(s => Text(s, "id") == "scene");

    private static IEnumerable<JsonObject> Captures(JsonObject root) => Sources(root).Where(s => Text(s, "id") == "game_capture");

    /// <summary>The scene OBS records: current_program_scene, then current_scene, then the first scene.</summary>
    private static JsonObject? CurrentScene(JsonObject root)
    {
        var scenes = Scenes(root).ToList();
        foreach (var key in new[] { "current_program_scene", "current_scene" })
        {
            var wanted = Text(root, key);
            var found = scenes.FirstOrDefault(s => Name(s) == wanted);
            if (found is not null) return found;
        }
        return scenes.FirstOrDefault();
    }

    private static bool Holds(JsonObject scene, JsonObject source) =>
        (scene["settings"]?["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Any(item => Text(item, "name") == Name(source));

    /// <summary>
    /// Added at the bottom of the scene, so anything the player stacked over the game stays on top.
    /// </summary>
    private static void AddItem(JsonObject scene, JsonObject source)
    {
        var settings = scene["settings"] as JsonObject ?? new JsonObject();
        scene["settings"] = settings;
        var items = settings["items"] as JsonArray ?? new JsonArray();
        settings["items"] = items;
        var next = (settings["id_counter"]?.GetValue<long>() ?? items.Count) + 1;
        settings["id_counter"] = next;
        var item = new JsonObject { ["name"] = Name(source), ["id"] = next, ["visible"] = true, ["locked"] = false };
        if (Text(source, "uuid") is { Length: > 0 } uuid) item["source_uuid"] = uuid;
        items.Insert(0, item);
    }

    private static string UniqueName(JsonObject root)
    {
        var taken = Sources(root).Select(Name).ToHashSet();
        var name = CaptureName;
        for (var n = 2; taken.Contains(name); n++) name = CaptureName + " " + n;
        return name;
    }

    private static string? Name(JsonObject? node) => node is null ? null : Text(node, "name");

    /// <summary>A string member, or null when it is missing or not a string.</summary>
    internal static string? Text(JsonObject node, string key) =>
        node[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
