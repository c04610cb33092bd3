namespace VelriFen.Setup.Core;

/// <summary>
/// Input hooks register what they installed, so every exit path releases them by code.
/// </summary>
public static class InputHooks
{
    private static readonly List<Action> ReleaseActions = new();

    public static void Register(Action release)
    {
        if (release != null)
            ReleaseActions.Add(release);
    }

    /// <summary>Safe on every exit path: a throwing action never stops the rest.</summary>
    public static void ReleaseAll()
    {
        // Snapshot and clear first. A second call, or a release that registers again, then never
        // reruns an action.
        var actions = ReleaseActions.ToArray();
        ReleaseActions.Clear();
        foreach (var action in actions)
        {
            try { action(); } catch { /* one failed release must not strand the rest */ }
        }
    }
}
