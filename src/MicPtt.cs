using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core
{
    /// <summary>A microphone source with its push-to-talk key. Names may
    /// repeat, so the slot identifies the source.</summary>
    public sealed class MicCandidate
    {
        public string Slot { get; init; } = "";
        public string Name { get; init; } = "";
        public bool HasBinding { get; init; }
    }

    /// <summary>Outcome of a mic push-to-talk change.</summary>
    public sealed class MicPttResult
    {
        public string Note { get; init; } = "";
        public bool Changed { get; init; }
        /// <summary>
        /// There is no default, so Warning stays null unless it is set, unlike Note.
        /// </summary>
        public string Warning { get; init; }

        public static MicPttResult Untouched(string note)
        {
            // Changed stays false and Warning stays null.
            return new MicPttResult { Note = note };
        }
    }

    /// <summary>
    /// Push-to-talk on the microphone source of OBS's current scene collection: the source's
    /// "push-to-talk" switch, its "push-to-talk-delay" and its "libobs.push-to-talk" hotkey list,
    /// which holds the same key objects as a profile hotkey.
    /// </summary>
    public static class MicPtt
    {
        public const string HotkeyName = "libobs.push-to-talk";

        /// <summary>
        /// How long the mic stays open after the key is let go, so the last word is not cut off.
        /// </summary>
        public const int ReleaseDelayMilliseconds = 200;

        /// <summary>
        /// The current scene collection's file: [Basic] SceneCollectionFile from user.ini, then
        /// global.ini, under basic\scenes. Without one, the only collection there is. Null when
        /// neither says which.
        /// </summary>
        public static string? ScenePath(string? configRoot)
        {
            if (string.IsNullOrWhiteSpace(configRoot)) return null;
            var scenes = Path.Combine(configRoot, "basic", "scenes");
            foreach (var file in new[] { "user.ini", "global.ini" })
            {
                var ini = Path.Combine(configRoot, file);
                string? name = null;
                try { name = File.Exists(ini) ? IniFiles.Load(ini).Get("Basic", "SceneCollectionFile") : null; }
                catch (Exception ex) when (ex is IniFormatException or IOException or UnauthorizedAccessException) { }
                if (!string.IsNullOrWhiteSpace(name)) return Path.Combine(scenes, name + ".json");
            }
            if (!Directory.Exists(scenes)) return null;
            var all = Directory.GetFiles(scenes, "*.json");
            return all.Length == 1 ? all[0] : null;
        }

        /// <summary>What TryApply would do, without writing.</summary>
        public static MicPttResult Plan(string? configRoot, ClipChoices clip) => Edit(configRoot, clip, write: false);

        public static MicPttResult TryApply(string? configRoot, ClipChoices clip) => Edit(configRoot, clip, write: true);

        /// <summary>
        /// Sets the release delay on every mic that uses push-to-talk.
        /// </summary>
        public static MicPttResult ApplyReleaseDelay(string? configRoot)
        {
            if (!GameScenes.TryRead(configRoot, out var root, out var path, out var error))
            {
                return MicPttResult.Untouched("The push-to-talk delay was not changed. " + error);
            }
            var changed = 0;
            foreach (var mic in Mics(root))
            {
                if (!Flag(mic, "push-to-talk")) continue;
                if (mic["push-to-talk-delay"] is JsonValue delay && delay.TryGetValue<long>(out var ms) && ms == ReleaseDelayMilliseconds) continue;
                mic["push-to-talk-delay"] = ReleaseDelayMilliseconds;
                changed++;
            }
            if (changed == 0)
            {
                return MicPttResult.Untouched("The push-to-talk delay was already set.");
            }
            try
            {
                GameScenes.Save(path, root);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new MicPttResult { Note = "The push-to-talk delay was not changed.", Warning = "The push-to-talk delay was not saved (" + ex.Message + ")." };
            }
            return new MicPttResult { Changed = true, Note = "mic: push-to-talk delay " + ReleaseDelayMilliseconds + " ms on " + changed + " source(s)" };
        }

        /// <summary>
        /// The push-to-talk key the microphone already has in OBS, or null.
        /// </summary>
        public static KeyBind? ExistingKey(string? configRoot)
        {
            if (!GameScenes.TryRead(configRoot, out var root, out _)) return null;
            var mic = Pick(root, null);
            if (mic?["hotkeys"]?[HotkeyName] is not JsonArray keys || keys.FirstOrDefault() is not JsonObject first) return null;
            var bind = KeyBind.FromStored(first["key"]?.GetValue<string>(), Flag(first, "shift"), Flag(first, "control"),
                Flag(first, "alt"), Flag(first, "command"), null);
            return bind.Writes ? bind : null;
        }

        private static MicPttResult Edit(string? configRoot, ClipChoices clip, bool write)
        {
            if (!clip.MicPtt.Writes && !clip.MicPttExtra.Writes)
            {
                return MicPttResult.Untouched("Push-to-talk is not changed.");
            }
            if (!GameScenes.TryRead(configRoot, out var root, out var path, out var error))
            {
                return new MicPttResult
                {
                    Note = "Push-to-talk was not set.",
                    Warning = "Push-to-talk was not set, because the scene collection could not be read. " + error,
                };
            }
            var mic = Pick(root, clip.MicSlot);
            if (mic is null)
            {
                return MicPttResult.Untouched("No microphone source was found, so push-to-talk was not set.");
            }
            var name = mic["name"]?.GetValue<string>() ?? "Mic/Aux";
            var hotkeys = mic["hotkeys"] as JsonObject ?? new JsonObject();
            var current = hotkeys[HotkeyName] as JsonArray;
            var wanted = KeyBinds.BindingList(clip.MicPtt, clip.MicPttExtra);
            var label = string.Join(" or ", new[] { clip.MicPtt, clip.MicPttExtra }.Where(k => k.Writes).Select(k => k.Label).Distinct());
            if (Flag(mic, "push-to-talk") && current is not null && JsonNode.DeepEquals(current, wanted))
            {
                return MicPttResult.Untouched("Push-to-talk for " + name + " is already " + label + ".");
            }
            if (current is { Count: > 0 } && !clip.ReplaceExistingMicPtt)
            {
                return MicPttResult.Untouched(name + " keeps its own push-to-talk key.");
            }
            var note = "Push-to-talk for " + name + " is " + label + ".";
            if (!write)
            {
                return new MicPttResult { Changed = true, Note = note };
            }
            hotkeys[HotkeyName] = wanted;
            mic["hotkeys"] = hotkeys;
            mic["push-to-talk"] = true;
            try
            {
                GameScenes.Save(path, root);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new MicPttResult { Note = "Push-to-talk was not set.", Warning = "Push-to-talk was not saved (" + ex.Message + ")." };
            }
            return new MicPttResult { Changed = true, Note = note };
        }

        private static IEnumerable<JsonObject> Mics(JsonObject root) =>
            GameScenes.Sources(root).Where(source => GameScenes.Text(source, "id") == "wasapi_input_capture");

        /// <summary>
        /// The chosen slot (a source's uuid, or its name when it has none), else Mic/Aux, else the
        /// first microphone.
        /// </summary>
        private static JsonObject? Pick(JsonObject root, string? slot)
        {
            var mics = Mics(root).ToList();
            return mics.FirstOrDefault(m => slot != null && (GameScenes.Text(m, "uuid") ?? GameScenes.Text(m, "name")) == slot)
                ?? mics.FirstOrDefault(m => string.Equals(GameScenes.Text(m, "name"), "Mic/Aux", StringComparison.OrdinalIgnoreCase))
                ?? mics.FirstOrDefault();
        }

        private static bool Flag(JsonObject node, string name) =>
            node[name] is JsonValue value && value.TryGetValue<bool>(out var on) && on;
    }
}
