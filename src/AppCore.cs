namespace VelriFen.AppCore;

/// <summary>
/// How well the recorder and Testicle agree on the clip folder.
/// </summary>
public enum MatchLevel
{
    Green,
    Amber,
    Red,
}

/// <summary>
/// What detection found: one ready profile, a choice to make, or why there is nothing to read.
/// </summary>
public enum DetectionKind
{
    Ready,
    ChooseInstall,
    ChooseProfile,
    NoProfile,
    NotInstalled,
    NotOpenedYet,
    Unreadable,
}
