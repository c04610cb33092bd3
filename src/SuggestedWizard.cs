/*
 * Holds the fixed text, layout numbers and initial choices for the suggested-settings step. Seed
 * starts from SavedClip.Read and replaces an empty or F12 save key with Pause. It turns the
 * screenshot on unless it is explicitly disabled, and sets push-to-talk from an existing OBS key
 * or to Unset. The height constants feed ContentHeight and Fits, which check that the rows fit
 * below the stepper. ClipKeyCapture keeps the key shown before editing, so cancelling restores it.
 */
using System;
using System.Globalization;

namespace VelriFen.Setup.Core
{
    /// <summary>
    /// Words and layout for the suggested-settings page: Quality and Clip
    /// length on top, then the hotkeys, push-to-talk and the music widget.
    /// </summary>
    public static class SuggestedWizard
    {
        public const int WindowWidth = 780;
        public const int WindowHeight = 693;
        public const int StepperHeight = 54;
        public const int RowHeight = 68;
        /// <summary>
        /// Both editor extras are zero, so opening an inline editor does not change ContentHeight.
        /// </summary>
        public const int KeyEditExtra = 0;
        public const int QualityEditExtra = 0;
        /// <summary>
        /// Matches the length of RowLabels.
        /// </summary>
        public const int RowCount = 5;

        public const string SummaryTitle = "We set it up for you";
        public const string SummaryLede = "Recommended for FiveM. Change anything later in Settings.";
        public const string BackupNote = "We back up your OBS profile first.";
        public const string ApplyLabel = "Apply";
        public const string BackLabel = "Back";
        public const string ContinueLabel = "Continue";
        public const string BackupTitle = "Backup";
        public const string DoneLabel = "Done";
        public const string PressAnyKey = "Press any key…";
        public const string ClickKeyHint = "Click a key to change it";
        public const string EscCancel = "Esc to cancel";
        public const string CancelLabel = "Cancel";
        public static string KeyHint(string label)
            => label + " is selected. Press another key to replace it. Esc cancels.";
        public static string UseKey(string label) => "Use " + label;
        public const string QualityLabel = "Quality";
        public const string LengthLabel = "Clip length";
        public const string KeysLabel = "Keys";
        public const string SaveChip = "Save clip";
        public const string ShotChip = "Screenshot";
        public const string ChangeLabel = "Change";

        public const string ChimeSoft = "NVIDIA-style chime";
        public const string DefaultQualityPhrase = "High Quality, Medium File Size";

        public const string PttLabel = "Push-to-talk";
        public const string PttSoft = "Off";
        public const string PickAKey = "Pick a key";
        public const string WidgetLabel = "Music-player widget";
        public const string WidgetSoft = "Off";

        /// <summary>
        /// Canonical "Low" stays "Low", "Small" maps to DefaultQualityPhrase, and every other
        /// value, null included, reads "High Quality".
        /// </summary>
        public static string QualityPhrase(string? quality) => ClipQuality.Canonical(quality) switch
        {
            "Low" => "Low",
            "Small" => DefaultQualityPhrase,
            _ => "High Quality",
        };

        /// <summary>
        /// Canvas label and quality phrase joined by a middle dot, such as a canvas label followed
        /// by " · High Quality".
        /// </summary>
        public static string QualityValue(ClipChoices choices)
            => ClipCanvas.Label(choices.CanvasWidth, choices.CanvasHeight) + " · " + QualityPhrase(choices.Quality);

        public static string LengthValue(ClipChoices choices) => Clock(choices.ReplaySeconds);

        /// <summary>
        /// Clock-style value, minutes and two-digit seconds.
        /// </summary>
        public static string Clock(int seconds)
        {
            // Negative input clamps to zero, so -5 gives "0:00"; 95 gives "1:35" and 600 gives
            // "10:00".
            if (seconds < 0) seconds = 0;
            return (seconds / 60).ToString(CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        public static string OnOff(bool on) => on ? "On" : "Off";

        /// <summary>
        /// Seed for the first render: what the person already has wins, the
        /// rest lands on the suggested values.
        ///
        /// Unless state.ScreenshotEnabled is false, the screenshot is enabled
        /// and an unset screenshot key falls back to ScreenshotKeys.Default.
        /// </summary>
        public static ClipChoices Seed(CompanionState state, KeyBind? existingObsPtt = null)
        {
            var choices = SavedClip.Read(state);

            // F12 counts as unchosen, the same as an empty key, and both become Pause with saving
            // enabled.
            if (string.IsNullOrEmpty(state.SaveReplayKey)
                || string.Equals(state.SaveReplayKey, "OBS_KEY_F12", StringComparison.Ordinal))
            {
                choices = choices.WithSaveReplay(KeyBind.Named("OBS_KEY_PAUSE", "Pause"), true);
            }

            if (state.ScreenshotEnabled != false)
            {
                // A screenshot key that writes is kept; otherwise ScreenshotKeys.Default fills it.
                var screenshotKey = choices.ScreenshotKey.Writes
                    ? choices.ScreenshotKey
                    : ScreenshotKeys.Default;

                choices = choices.Tune(screenshot: true, screenshotKey: screenshotKey);
            }

            // The mic value passed to Tune is always either the OBS push-to-talk key that writes
            // or KeyBind.Unset, so Seed never keeps a mic key from the saved state.
            if (existingObsPtt is not null && existingObsPtt.Writes)
            {
                choices = choices.Tune(
                    mic: existingObsPtt);
            }
            else
            {
                choices = choices.Tune(
                    mic: KeyBind.Unset);
            }

            return choices;
        }

        /// <summary>
        /// MicPtt.ExistingKey reads the key from the given OBS config root, and that key becomes
        /// Seed's existing push-to-talk.
        /// </summary>
        public static ClipChoices SeedFromObs(CompanionState state, string? obsConfigRoot)
            => Seed(state, MicPtt.ExistingKey(obsConfigRoot));

        /// <summary>
        /// 693 minus 54 gives 639 pixels below the stepper.
        /// </summary>
        public static int BodyHeight => WindowHeight - StepperHeight;

        /// <summary>
        /// With both extras at zero this is 446 + 32 + 44 + 24 = 546, whatever the flags.
        /// </summary>
        public static int ContentHeight(bool keyEditor, bool qualityEditor)
            => 446 + (keyEditor ? KeyEditExtra : 0) + (qualityEditor ? QualityEditExtra : 0) + 32 + 44 + 24;

        /// <summary>
        /// 546 is at most 639, so all four flag combinations fit as the constants stand.
        /// </summary>
        public static bool Fits(bool keyEditor, bool qualityEditor)
            => ContentHeight(keyEditor, qualityEditor) <= BodyHeight;

        /// <summary>
        /// The wizard's stepper labels; this page is the third of four.
        /// </summary>
        public static readonly string[] Steps = { "Find OBS", BackupTitle, "Suggested settings", DoneLabel };

        /// <summary>
        /// The five setting rows, in the order they render top to bottom.
        /// </summary>
        public static readonly string[] RowLabels = { QualityLabel, LengthLabel, KeysLabel, PttLabel, WidgetLabel };
    }

    /// <summary>
    /// Inline key capture: an offered key becomes the pending one, Cancel
    /// goes back to the original key.
    /// </summary>
    public sealed class ClipKeyCapture
    {
        public ClipKeyCapture(KeyBind current)
        {
            // An unset row starts from the Pause key.
            Original = current.Writes ? current : KeyBind.Named("OBS_KEY_PAUSE", "Pause");
            // Pending starts equal to Original, so an immediate Cancel changes nothing.
            Pending = Original;
        }

        public KeyBind Original { get; }
        public KeyBind Pending { get; private set; }

        /// <summary>
        /// Hint and UseLabel both read Pending, so they follow each accepted Offer.
        /// </summary>
        public string Hint => SuggestedWizard.KeyHint(Pending.Label);
        public string UseLabel => SuggestedWizard.UseKey(Pending.Label);

        public void Offer(KeyBind next)
        {
            // A key that does not write is ignored and the previous pending key stays.
            if (next.Writes)
                Pending = next;
        }

        public void Cancel() => Pending = Original;
    }
}
