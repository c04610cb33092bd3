/*
 * Applies two of the fixes offered by the health check by editing OBS's basic ini file.
 * RetargetSaveKey moves the Save Replay hotkey to a key FiveM does not use. PointAtNvidia rewrites
 * the output folder. Both load the file, change values and write it back through
 * IniFiles.SaveAtomic. They return text for the user: a note, or the folder value that was
 * written.
 */
namespace VelriFen.Setup.Core
{
    /// <summary>
    /// Offline health fixes. OBS must be closed when these run.
    /// </summary>
    public static class HealthFixes
    {
        public static string RetargetSaveKey(string basicIniPath, ClipChoices choices, string cfg)
        {
            // The preferred choice is checked twice. If it writes nothing, the file is left alone.
            // If its key is still bound in cfg, every candidate is taken and nothing is written.
            ClipChoices preferred = FiveMBinds.Prefer(choices, cfg);
            if (!preferred.SaveReplay.Writes)
            {
                return "Save Replay was left unchanged.";
            }

            if (FiveMBinds.IsBound(cfg, preferred.SaveReplay.ObsKey))
            {
                return "Every candidate key is bound in FiveM, so Save Replay was left on "
                    + preferred.SaveReplay.Label + ".";
            }

            ClipChoices next = preferred.WithSaveReplay(preferred.SaveReplay, replace: true);
            IniDocument basic = IniFiles.Load(basicIniPath);
            ReplayHotkey.MergeResult merged =
                ReplayHotkey.Merge(basic.Get("Hotkeys", "ReplayBuffer"), next);
            // When the merge declines or gives no value, its note is returned and the ini file is
            // not saved.
            if (!merged.Write || merged.Value == null)
            {
                return merged.Note;
            }

            // Only Hotkeys/ReplayBuffer is replaced. The rest of the loaded document is saved back
            // as it was loaded.
            basic.Set("Hotkeys", "ReplayBuffer", merged.Value);
            IniFiles.SaveAtomic(basicIniPath, basic);
            return merged.Note;
        }

        public static string PointAtNvidia(string basicIniPath, string folder)
        {
            IniDocument basic = IniFiles.Load(basicIniPath);
            string value = PathRules.ToConfigValue(folder);
            // The same converted value goes into both the SimpleOutput and the AdvOut sections, so
            // both output paths point at the folder.
            basic.Set("SimpleOutput", "FilePath", value);
            basic.Set("AdvOut", "RecFilePath", value);
            IniFiles.SaveAtomic(basicIniPath, basic);
            return value;
        }
    }
}
