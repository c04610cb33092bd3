namespace VelriFen.Setup.Core;

/// <summary>
/// The radio push-to-talk keys. FiveM's radio listens for them itself, so OBS is not changed;
/// they are only kept clear of the other keys.
/// </summary>
public static class RadioPtt
{
    public static string Note(KeyBind radioPtt, KeyBind radioPttExtra)
    {
        var labels = new[] { radioPtt, radioPttExtra }.Where(key => key.Writes).Select(key => key.Label).Distinct().ToList();
        return labels.Count == 0
            ? "Radio push-to-talk: none chosen."
            : "Radio push-to-talk: " + string.Join(" or ", labels) + ". OBS is not changed for it.";
    }
}
