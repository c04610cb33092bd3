/*
 * Turns a HealthSnapshot into an ordered list of HealthItems and a plain-text report that can be
 * copied. Inspect runs every check once in a fixed order, and that order is kept in both the list
 * and the report. Each check reads only the snapshot, chooses one branch, and builds its result
 * through Item. A non-null FixId names an action for other code to run, and several checks offer
 * that action only while OBS is not running. SameHotkey and Token normalise key names so that
 * another tool's hotkey can be compared with the Save Replay key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VelriFen.Setup.Core
{
    /// <summary>
    /// Read-only health check. It changes nothing.
    /// </summary>
    public static class HealthCheck
    {
        /// <summary>
        /// 5 × 1024 × 1024 × 1024 = 5,368,709,120 bytes. Disk treats a value at or above this as
        /// enough, so exactly this amount passes.
        /// </summary>
        public const long LowFreeBytes = 5L * 1024 * 1024 * 1024;

        public static HealthReport Inspect(HealthSnapshot shot)
        {
            // The list order is the report order, so reordering these lines changes the copied
            // text. Folder and SaveListener appear here in a different place from their methods
            // below.
            var items = new List<HealthItem>
            {
                InstantReplay(shot),
                Discord(shot),
                GameBar(shot),
                SaveKey(shot),
                Disk(shot),
                Replay(shot),
                Warm(shot),
                Obs(shot),
                Focus(shot),
                Folder(shot),
                Audio(shot),
                SaveListener(shot),
                Hung(shot),
                Copies(shot),
                Crashes(shot),
                Build(shot),
                OutputRate(shot),
                Mic16(shot),
                Pin(shot),
                MissingDevice(shot),
                DeviceTiming(shot),
                Lag(shot),
                Win10Audio(shot),
                GameWindow(shot),
            };

            // CopyableText is rendered from the same list that is returned, so the items and the
            // text always describe the same results.
            return new HealthReport
            {
                Items = items,
                CopyableText = Render(shot.Now, items),
            };
        }

        public static string Render(DateTimeOffset now, IReadOnlyList<HealthItem> items)
        {
            var text = new StringBuilder();
            // The report starts with a title line, then a UTC timestamp with a Z suffix and a
            // blank line. For example, 14:00 at offset +02:00 prints as 12:00:00Z.
            text.Append("VelriFen Configurator health check").Append('\n');
            // Invariant culture keeps the date digits and separators the same whatever the
            // machine's locale is.
            text.Append(
                    now.UtcDateTime.ToString(
                        "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture))
                .Append("Z\n\n");

            foreach (HealthItem item in items)
            {
                string tag;
                // Any kind without its own case gets the tag Attention. That includes Guidance,
                // which many checks use, so Guidance items print as [Attention].
                switch (item.Kind)
                {
                    case HealthKind.Ok: tag = "OK"; break;
                    case HealthKind.Fix: tag = "Fix"; break;
                    case HealthKind.Info: tag = "Info"; break;
                    case HealthKind.Error: tag = "Error"; break;
                    default: tag = "Attention"; break;
                }

                text.Append('[').Append(tag).Append("] ").Append(item.Title);
                // The dash and detail are added only when detail is non-empty. An empty detail
                // gives a line such as "[OK] OBS is running."
                if (!String.IsNullOrEmpty(item.Detail))
                {
                    text.Append(" — ").Append(item.Detail);
                }

                text.Append('\n');
            }

            return text.ToString();
        }

        /// <summary>
        /// True when a foreign hotkey value is the same key as Save Replay.
        /// </summary>
        public static bool SameHotkey(string ours, string theirs)
        {
            String a = Token(ours);
            String b = Token(theirs);
            // An empty token never matches, so two unread or blank keys are not reported as a
            // clash.
            return a.Length != 0 && a.Equals(b, StringComparison.OrdinalIgnoreCase);
        }

        public static string Token(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            String text = value.Trim();
            // The OBS key prefix is removed case-insensitively before spaces are stripped. For
            // example, "OBS_KEY_F9" and " f 9 " both reduce to F9/f9, and SameHotkey then treats
            // them as equal.
            if (text.StartsWith("OBS_KEY_", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring("OBS_KEY_".Length);
            }

            return text.Replace(" ", "", StringComparison.Ordinal);
        }

        // ---------------------------------------------------------------- items

        private static HealthItem InstantReplay(HealthSnapshot shot)
        {
            // On is checked before Known, so an on reading is reported even if InstantReplayKnown
            // is false.
            if (shot.InstantReplayOn)
            {
                return Item(
                    "instant-replay",
                    HealthKind.Guidance,
                    "NVIDIA Instant Replay looks on and can fight OBS for the encoder.",
                    "Turn it off in NVIDIA App. This check does not switch it off.");
            }

            // Without a reading the check stays OK rather than warning, and the detail says no
            // file reported it on.
            if (!shot.InstantReplayKnown)
            {
                return Item(
                    "instant-replay",
                    HealthKind.Ok,
                    "NVIDIA Instant Replay was not detected.",
                    "No NVIDIA App file said it was on.");
            }

            return Item("instant-replay", HealthKind.Ok, "NVIDIA Instant Replay looks off.", "");
        }

        private static HealthItem Discord(HealthSnapshot shot)
        {
            if (!shot.DiscordClipsOn)
            {
                return Item("discord-clips", HealthKind.Ok, "Discord Clips is not reported on.", "");
            }

            // Clips is on but the hotkey is unread, so a clash cannot be ruled out. The result is
            // guidance instead of OK.
            if (String.IsNullOrWhiteSpace(shot.DiscordHotkey))
            {
                return Item(
                    "discord-clips",
                    HealthKind.Guidance,
                    "Discord Clips looks on.",
                    "Its hotkey could not be read. If it matches " + SaveLabel(shot)
                        + ", change one of them.");
            }

            // Both sides pass through Token inside SameHotkey, so prefix, spacing and case
            // differences do not hide a clash.
            if (SameHotkey(shot.SaveKeyToken, shot.DiscordHotkey))
            {
                return Item(
                    "discord-clips",
                    HealthKind.Guidance,
                    "Discord Clips uses the same key as Save Replay.",
                    SaveLabel(shot) + " is also the Discord clip key. Change one of them. "
                        + "This check does not edit Discord.");
            }

            // On a different key, the detail shows the Discord hotkey exactly as it was read.
            return Item(
                "discord-clips",
                HealthKind.Ok,
                "Discord Clips is on a different key.",
                shot.DiscordHotkey);
        }

        private static HealthItem GameBar(HealthSnapshot shot)
        {
            // The same four-step order as Discord applies: off, unread key, same key, different
            // key.
            if (!shot.GameBarOn)
            {
                return Item("game-bar", HealthKind.Ok, "Xbox Game Bar capture is not reported on.", "");
            }

            if (String.IsNullOrWhiteSpace(shot.GameBarHotkey))
            {
                return Item(
                    "game-bar",
                    HealthKind.Guidance,
                    "Xbox Game Bar capture looks on.",
                    "Its hotkey could not be read. If it matches " + SaveLabel(shot)
                        + ", turn Game Bar capture off in Settings, Gaming, Captures.");
            }

            if (SameHotkey(shot.SaveKeyToken, shot.GameBarHotkey))
            {
                return Item(
                    "game-bar",
                    HealthKind.Guidance,
                    "Xbox Game Bar uses the same key as Save Replay.",
                    SaveLabel(shot) + " is also the Game Bar capture key. Change one of them in "
                        + "Settings, Gaming, Captures.");
            }

            return Item(
                "game-bar",
                HealthKind.Ok,
                "Xbox Game Bar is on a different key.",
                shot.GameBarHotkey);
        }

        private static HealthItem SaveKey(HealthSnapshot shot)
        {
            // Order matters here. An unbound key is fine. A bound key while OBS runs gives
            // guidance only. With no free alternative it gives guidance. Only then is the
            // retarget-save-key fix offered.
            if (!shot.SaveKeyBoundInFiveM)
            {
                return Item(
                    "save-key",
                    HealthKind.Ok,
                    "Save Replay is free in fivem.cfg.",
                    SaveLabel(shot));
            }

            if (shot.ObsRunning)
            {
                return Item(
                    "save-key",
                    HealthKind.Guidance,
                    "Save Replay is bound in FiveM.",
                    SaveLabel(shot) + " is in fivem.cfg. Quit OBS, then run this check again to move it.");
            }

            if (!shot.SaveKeyHasFreeAlternative)
            {
                return Item(
                    "save-key",
                    HealthKind.Guidance,
                    "Save Replay is bound in FiveM and every fallback key is taken.",
                    "F12, Mouse 5, Pause, and Scroll Lock are all bound. Free one in fivem.cfg, then "
                        + "run this check again.");
            }

            return Item(
                "save-key",
                HealthKind.Fix,
                "Save Replay is bound in FiveM.",
                SaveLabel(shot) + " is in fivem.cfg. Fix moves it to the first free key while OBS is closed.",
                "retarget-save-key");
        }

        private static HealthItem Disk(HealthSnapshot shot)
        {
            // A free-space value that was not measured is reported as OK, not as low.
            if (shot.FreeBytes == null)
            {
                return Item("disk", HealthKind.Ok, "Free space on the clip drive was not measured.", "");
            }

            if (shot.FreeBytes.Value >= LowFreeBytes)
            {
                return Item(
                    "disk",
                    HealthKind.Ok,
                    "The clip drive has enough free space.",
                    FormatBytes(shot.FreeBytes.Value) + " free.");
            }

            // For example, 3,221,225,472 bytes free is shown as "3.0 GB free."
            return Item(
                "disk",
                HealthKind.Guidance,
                "Free space on the clip drive is low.",
                FormatBytes(shot.FreeBytes.Value) + " free. Clips need at least 5 GB. Delete old clips "
                    + "in Videos\\NVIDIA. This check cannot free disk space.");
        }

        private static HealthItem Replay(HealthSnapshot shot)
        {
            // GetValueOrDefault treats an unread state as not running here. Only a confirmed true
            // is OK.
            if (shot.ReplayRunning.GetValueOrDefault())
            {
                return Item("replay-buffer", HealthKind.Ok, "The replay buffer is running.", "");
            }

            // OBS not running is checked before the unread state, so a closed OBS gets the
            // start-OBS hint instead of the unread message.
            if (!shot.ObsRunning)
            {
                return Item(
                    "replay-buffer",
                    HealthKind.Guidance,
                    "The replay buffer is not running because OBS is not running.",
                    "Start OBS from the check below.");
            }

            if (shot.ReplayRunning == null)
            {
                return Item(
                    "replay-buffer",
                    HealthKind.Guidance,
                    "The replay buffer state was not read.",
                    "Open OBS and press Start replay buffer if clips are not saving.");
            }

            // Only a confirmed false while OBS runs reaches the start-replay fix.
            return Item(
                "replay-buffer",
                HealthKind.Fix,
                "The replay buffer is not running.",
                "Fix starts it.",
                "start-replay");
        }

        private static HealthItem Warm(HealthSnapshot shot)
        {
            // Warm-up is judged only while the buffer is confirmed running. An unread or false
            // state is OK here, because Replay already reports it.
            if (!shot.ReplayRunning.GetValueOrDefault())
            {
                return Item(
                    "replay-warm",
                    HealthKind.Ok,
                    "Replay warm-up is not pending.",
                    "The buffer is not running.");
            }

            if (shot.ReplayAgeSeconds == null)
            {
                return Item(
                    "replay-warm",
                    HealthKind.Ok,
                    "The replay buffer is running.",
                    "How long it has been on was not read, so this is not treated as cold.");
            }

            // For example, with ChosenSeconds 60, an age of 60 or more is OK. An age of 45 gives
            // "It has been on for 45 seconds. A full clip needs about 60 seconds."
            if (shot.ReplayAgeSeconds.Value >= shot.ChosenSeconds)
            {
                return Item(
                    "replay-warm",
                    HealthKind.Ok,
                    "The replay buffer is warmed up.",
                    shot.ReplayAgeSeconds.Value.ToString(CultureInfo.InvariantCulture) + " seconds.");
            }

            return Item(
                "replay-warm",
                HealthKind.Guidance,
                "The replay buffer is not warmed up yet.",
                "It has been on for " + shot.ReplayAgeSeconds.Value.ToString(CultureInfo.InvariantCulture)
                    + " seconds. A full clip needs about " + shot.ChosenSeconds.ToString(CultureInfo.InvariantCulture)
                    + " seconds. Wait, then save.");
        }

        private static HealthItem Obs(HealthSnapshot shot)
        {
            // A Safe Mode window outranks every other OBS state.
            if (shot.ObsRunning && shot.SafeModeWindow)
            {
                return Item(
                    "obs",
                    HealthKind.Guidance,
                    "OBS looks like it is in Safe Mode.",
                    "Close the Safe Mode window and start OBS normally. This check will not force-quit OBS.");
            }

            if (shot.ObsRunning)
            {
                // While OBS is open the sentinel only gets a warning. The clear-safe-mode fix is
                // offered only once OBS is closed.
                if (shot.SafeModeSentinel)
                {
                    return Item(
                        "obs",
                        HealthKind.Guidance,
                        "A Safe Mode file is present while OBS is open.",
                        "This warns only. Quit OBS, then clear .sentinel after you say OK. It is not removed "
                            + "on its own.");
                }

                return Item("obs", HealthKind.Ok, "OBS is running.", "");
            }

            // A leftover sentinel is handled before start-obs, so the start fix appears only when
            // no sentinel is present.
            if (shot.SafeModeSentinel)
            {
                return Item(
                    "obs",
                    HealthKind.Fix,
                    "A leftover Safe Mode file is present.",
                    "This warns until you say OK. The button moves .sentinel aside so the next start is a "
                        + "normal one.",
                    "clear-safe-mode");
            }

            return Item("obs", HealthKind.Fix, "OBS is not running.", "Fix starts OBS.", "start-obs");
        }

        private static HealthItem Focus(HealthSnapshot shot)
        {
            _ = shot.Now;
            // Returns OK for every snapshot, so this item never changes between runs.
            return Item(
                "focus-mute",
                HealthKind.Ok,
                "FiveM tab-out mute is left alone.",
                "");
        }

        private static HealthItem Audio(HealthSnapshot shot)
        {
            // A non-positive ObsHertz is treated as unread and replaced by
            // AudioRates.ObsDefaultHertz. That value is used both for comparing and in the text.
            int obsHz = shot.ObsHertz > 0 ? shot.ObsHertz : AudioRates.ObsDefaultHertz;
            if (shot.Audio.Count == 0)
            {
                // Not a finding. No WASAPI input is present, so there is nothing to compare.
                return Item(
                    "audio-rate",
                    HealthKind.Ok,
                    "No WASAPI capture sources were found.",
                    "OBS sample rate is " + obsHz.ToString(CultureInfo.InvariantCulture) + " Hz.");
            }

            bool mismatch = false;
            bool unknown = false;
            var lines = new List<string>();
            // Every reading is listed, even after a mismatch is found, so the detail names all
            // devices.
            foreach (AudioRateReading reading in shot.Audio)
            {
                if (reading.Hertz is int hz)
                {
                    lines.Add(reading.Name + " " + hz.ToString(CultureInfo.InvariantCulture) + " Hz");
                    if (hz != obsHz)
                    {
                        mismatch = true;
                    }
                }
                else
                {
                    lines.Add(reading.Name + " rate not read");
                    unknown = true;
                }
            }

            // For example, Mic at 44100 and Headset unread, with OBS at 48000, gives "Mic 44100
            // Hz, Headset rate not read. OBS is 48000 Hz."
            string detail = String.Join(", ", lines)
                + ". OBS is " + obsHz.ToString(CultureInfo.InvariantCulture) + " Hz.";

            // A mismatch outranks an unread rate. So in that example the mismatch guidance is
            // returned.
            if (mismatch)
            {
                return Item(
                    "audio-rate",
                    HealthKind.Guidance,
                    "An audio device is not at the OBS sample rate.",
                    detail + " A mismatch can crash OBS in swresample-6.dll (c0000005) when that device "
                        + "reconnects. Set the device to " + obsHz.ToString(CultureInfo.InvariantCulture)
                        + " Hz in Windows sound settings.");
            }

            if (unknown)
            {
                return Item(
                    "audio-rate",
                    HealthKind.Guidance,
                    "An audio device sample rate was not read.",
                    detail + " Compare it with OBS. A device that is not " + obsHz.ToString(CultureInfo.InvariantCulture)
                        + " Hz can crash OBS in swresample-6.dll.");
            }

            return Item("audio-rate", HealthKind.Ok, "Audio devices match the OBS sample rate.", detail);
        }

        private static HealthItem Hung(HealthSnapshot shot)
        {
            if (!shot.Stability.Hung)
            {
                return Item("hung-obs", HealthKind.Ok, "OBS is not hung.", "");
            }

            // An empty HungDetail falls back to the generic list of hang signs. Either way the
            // restart-hung fix is attached.
            return Item(
                "hung-obs",
                HealthKind.Fix,
                "OBS looks hung.",
                shot.Stability.HungDetail.Length == 0
                    ? "A crash file is newer than the process, the log went stale, or the websocket did not "
                        + "answer. Restart kills this OBS and opens it again with the replay buffer."
                    : shot.Stability.HungDetail,
                "restart-hung");
        }

        private static HealthItem Copies(HealthSnapshot shot)
        {
            if (shot.Stability.ObsProcessCount > 1 || shot.Stability.ForeignPort)
            {
                // When both signs are present, the process count is reported and the port owner is
                // not mentioned. For example, 2 processes gives "2 obs64 processes are running."
                string detail = shot.Stability.ObsProcessCount > 1
                    ? shot.Stability.ObsProcessCount.ToString(CultureInfo.InvariantCulture)
                        + " obs64 processes are running."
                    : "Port " + ObsStability.WebSocketPort.ToString(CultureInfo.InvariantCulture)
                        + " is owned by another process.";
                return Item(
                    "obs-copies",
                    HealthKind.Guidance,
                    "More than one program is using OBS.",
                    detail + " Quit the extra one, then start a single OBS.");
            }

            return Item("obs-copies", HealthKind.Ok, "One OBS process owns the websocket port.", "");
        }

        private static HealthItem Crashes(HealthSnapshot shot)
        {
            int audio = shot.Stability.AudioCrashes;
            int plugin = shot.Stability.PluginCrashes;
            int other = shot.Stability.OtherCrashes;
            // Any nonzero total gives guidance that lists all three counts. For example, audio 1,
            // plugin 0, other 2 gives "audio-capture 1, plugin 0, other 2."
            int total = audio + plugin + other;
            if (total == 0)
            {
                return Item("crash-files", HealthKind.Ok, "No recent OBS crash file.", "");
            }

            return Item(
                "crash-files",
                HealthKind.Guidance,
                "OBS has a recent crash file.",
                "audio-capture " + audio.ToString(CultureInfo.InvariantCulture) + ", plugin "
                    + plugin.ToString(CultureInfo.InvariantCulture) + ", other "
                    + other.ToString(CultureInfo.InvariantCulture) + ".");
        }

        private static HealthItem Build(HealthSnapshot shot)
        {
            string plugins = shot.Stability.ThirdPartyPlugins;
            string version = String.IsNullOrWhiteSpace(shot.Stability.ObsVersion)
                ? "version not read"
                : shot.Stability.ObsVersion;
            string argsNote = String.IsNullOrWhiteSpace(shot.Stability.LaunchArgs)
                ? ""
                : " Launch: " + shot.Stability.LaunchArgs + ".";

            // In bundled-only mode a missing websocket or chime script is an Error. This is
            // returned before the plugin list is looked at.
            if (shot.Stability.SkipThirdPartyPlugins)
            {
                bool integrationReady = shot.Stability.WebsocketPresent && shot.Stability.ChimePresent;
                if (!integrationReady)
                {
                    return Item(
                        "obs-build",
                        HealthKind.Error,
                        "Bundled-only mode is missing a required piece.",
                        "obs-websocket present: " + shot.Stability.WebsocketPresent + ". "
                            + "clip-chime.lua present: " + shot.Stability.ChimePresent + ".");
                }
            }

            if (!String.IsNullOrWhiteSpace(plugins))
            {
                return Item(
                    "obs-build",
                    HealthKind.Guidance,
                    "OBS is running third-party plugins.",
                    version + "." + argsNote + " Plugins: " + plugins + ". Skip them only if you choose "
                        + "that fix. obs-websocket and clip-chime.lua stay loaded.",
                    shot.Stability.SkipThirdPartyPlugins ? null : "skip-third-party-plugins");
            }

            return Item(
                "obs-build",
                HealthKind.Ok,
                "OBS build looks ordinary.",
                version + "." + argsNote);
        }

        private static HealthItem OutputRate(HealthSnapshot shot)
        {
            // This reads only the stability flag and its prepared detail. The 48 kHz figure is in
            // the text only.
            if (!shot.Stability.OutputOffRate)
            {
                return Item(
                    "output-rate",
                    HealthKind.Ok,
                    "Output devices were not reported away from 48 kHz.",
                    "");
            }

            return Item(
                "output-rate",
                HealthKind.Guidance,
                "An output device is not at 48 kHz.",
                shot.Stability.OutputRateDetail + " Open Windows sound settings, set that playback device "
                    + "to 48000 Hz, and apply it there. This app does not change the device format.");
        }

        private static HealthItem Mic16(HealthSnapshot shot)
        {
            if (!shot.Stability.Mic16k)
            {
                return Item("mic-16k", HealthKind.Ok, "The microphone is not reported at 16 kHz.", "");
            }

            // Info is a separate kind from Guidance and prints under the Info tag.
            return Item(
                "mic-16k",
                HealthKind.Info,
                "The microphone is 16 kHz.",
                "That is the mic device, not the OBS mix. No change is required.");
        }

        private static HealthItem Pin(HealthSnapshot shot)
        {
            if (!shot.Stability.AudioDefault)
            {
                return Item("audio-pin", HealthKind.Ok, "Mic and desktop audio are not left on default.", "");
            }

            // Pinning is offered as a fix only while OBS is closed. While it runs, only
            // instructions are given.
            if (shot.ObsRunning)
            {
                return Item(
                    "audio-pin",
                    HealthKind.Guidance,
                    "An audio source is still on default.",
                    "Quit OBS, then pin Mic/Aux and Desktop Audio to the real device ids.");
            }

            return Item(
                "audio-pin",
                HealthKind.Fix,
                "An audio source is still on default.",
                "Fix pins Mic/Aux and Desktop Audio to the current device ids.",
                "pin-audio-devices");
        }

        private static HealthItem MissingDevice(HealthSnapshot shot)
        {
            if (!shot.Stability.DeviceMissing)
            {
                return Item("audio-missing", HealthKind.Ok, "Pinned audio devices are still present.", "");
            }

            // A missing device is an Error in both branches. Only the closed-OBS branch attaches
            // repin-audio.
            if (shot.ObsRunning)
            {
                return Item(
                    "audio-missing",
                    HealthKind.Error,
                    "A pinned audio device is missing.",
                    shot.Stability.MissingDevice + " Quit OBS, then re-pin it.");
            }

            return Item(
                "audio-missing",
                HealthKind.Error,
                "A pinned audio device is missing.",
                shot.Stability.MissingDevice + " Re-pin attaches the current default device.",
                "repin-audio");
        }

        private static HealthItem DeviceTiming(HealthSnapshot shot)
        {
            if (!shot.Stability.DeviceTimingOn)
            {
                return Item(
                    "device-timing",
                    HealthKind.Ok,
                    "Output captures are not using device timestamps.",
                    "");
            }

            // The same rule applies: guidance while OBS runs, and the device-timing-off fix once
            // it is closed.
            if (shot.ObsRunning)
            {
                return Item(
                    "device-timing",
                    HealthKind.Guidance,
                    "Device timestamps are on for an output capture.",
                    "Quit OBS, then turn them off for Desktop Audio and FiveM Voice.");
            }

            return Item(
                "device-timing",
                HealthKind.Fix,
                "Device timestamps are on for an output capture.",
                "Fix sets use_device_timing to false on Desktop Audio and FiveM Voice.",
                "device-timing-off");
        }

        private static HealthItem Lag(HealthSnapshot shot)
        {
            double perHour = ObsStability.PerHour(
                shot.Stability.LagLines,
                shot.Stability.LogHours);

            // A rate of zero or less counts as clean. For example, 10 lines at 2.5 per hour print
            // as "2.5 per hour (10 lines)."
            if (perHour <= 0)
            {
                return Item("log-lag", HealthKind.Ok, "The OBS log has no lagging or invalidated lines.", "");
            }

            return Item(
                "log-lag",
                HealthKind.Guidance,
                "The OBS log reports lagging or invalidated frames.",
                perHour.ToString("0.0", CultureInfo.InvariantCulture) + " per hour ("
                    + shot.Stability.LagLines.ToString(CultureInfo.InvariantCulture) + " lines).");
        }

        private static HealthItem Win10Audio(HealthSnapshot shot)
        {
            // Information only, with no fix id in either branch.
            if (!shot.Stability.Windows10AppAudio)
            {
                return Item("win10-app-audio", HealthKind.Ok, "App-audio capture on Windows 10 was not seen.", "");
            }

            return Item(
                "win10-app-audio",
                HealthKind.Info,
                "Windows 10 is using application audio capture.",
                "OBS issue 8064. This is information only. Nothing is changed.");
        }

        private static HealthItem GameWindow(HealthSnapshot shot)
        {
            // Not known, or matched, are both OK. Only an unmatched window leads to guidance or
            // the rematch-game fix, depending on whether OBS runs.
            if (!shot.Stability.GameWindowKnown)
            {
                return Item("game-window", HealthKind.Ok, "The game window was not checked.", "");
            }

            if (shot.Stability.GameWindowMatched)
            {
                return Item(
                    "game-window",
                    HealthKind.Ok,
                    "FiveM is matched by the grcWindow class.",
                    "No match page is shown for that.");
            }

            if (shot.ObsRunning)
            {
                return Item(
                    "game-window",
                    HealthKind.Guidance,
                    "The game window could not be matched.",
                    "Quit OBS, then use Re-match game window.");
            }

            return Item(
                "game-window",
                HealthKind.Fix,
                "The game window could not be matched.",
                "Re-match sets Game Capture to FiveM:grcWindow: when FiveM is installed.",
                "rematch-game");
        }

        private static HealthItem SaveListener(HealthSnapshot shot)
        {
            // Blocked means OBS's own hotkey could not be cleared. No fix is attached, because the
            // check must be run again with OBS reachable.
            if (!shot.SaveListenerBlocked)
            {
                return Item(
                    "save-listener",
                    HealthKind.Ok,
                    "The clip key is listened for in this app.",
                    "OBS's own Save Replay hotkey is cleared while this app is open, so one press saves one clip.");
            }

            return Item(
                "save-listener",
                HealthKind.Guidance,
                "OBS still has its own Save Replay hotkey.",
                "This app could not reach OBS to clear it, so a short tap can save two clips. Leave OBS open and run this check again.");
        }

        private static HealthItem Folder(HealthSnapshot shot)
        {
            // An unread output folder is OK, not a warning. A folder under the NVIDIA path is also
            // OK.
            if (!shot.OutputKnown)
            {
                return Item("output-folder", HealthKind.Ok, "OBS output folder was not read.", "");
            }

            if (shot.OutputUnderNvidia)
            {
                return Item(
                    "output-folder",
                    HealthKind.Ok,
                    "OBS saves into the NVIDIA folder.",
                    shot.OutputPath ?? "");
            }

            if (shot.ObsRunning)
            {
                return Item(
                    "output-folder",
                    HealthKind.Guidance,
                    "OBS is not saving into the NVIDIA folder.",
                    (shot.OutputPath ?? "The current folder")
                        + " is outside Videos\\NVIDIA. Quit OBS, then run this check again.");
            }

            return Item(
                "output-folder",
                HealthKind.Fix,
                "OBS is not saving into the NVIDIA folder.",
                (shot.OutputPath ?? "The current folder")
                    + " is outside Videos\\NVIDIA. Fix points FilePath and RecFilePath at Videos\\NVIDIA\\Desktop "
                    + "while OBS is closed.",
                "point-nvidia-folder");
        }

        private static string SaveLabel(HealthSnapshot shot)
        {
            // A blank label falls back to "the clip key", which the other checks use inside their
            // sentences.
            if (!String.IsNullOrWhiteSpace(shot.SaveKeyLabel))
            {
                return shot.SaveKeyLabel;
            }

            return "the clip key";
        }

        private static string FormatBytes(long bytes)
        {
            // Divides by 1024 three times and keeps one decimal. For example, 5,368,709,120 bytes
            // gives "5.0 GB".
            return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>
        /// When fixId is left out it is null, which means no fix button for that item.
        /// </summary>
        private static HealthItem Item(string id, HealthKind kind, string title, string detail, string fixId = null)
        {
            return new HealthItem
            {
                Id = id,
                Kind = kind,
                Title = title,
                Detail = detail,
                FixId = fixId,
            };
        }
    }
}
