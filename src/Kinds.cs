namespace VelriFen.Setup.Core;

public enum GpuKind
{
    Unknown,
    Nvidia,
    Amd,
    Intel,
}

public enum RecordingKind
{
    NotSetUp,
    Matched,
    GameElsewhere,
    Unreadable,
    Unknown,
}

public enum HealthKind
{
    Ok,
    Info,
    Guidance,
    Fix,
    Error,
}

/// <summary>
/// The keys the screens offer for a hotkey. Unset leaves the preset alone.
/// </summary>
public enum KeyChoice
{
    Unset,
    C,
    V,
    X,
    CapsLock,
    F8,
    F9,
    F10,
    F11,
    F12,
    AltF10,
    Mouse4,
    Mouse5,
}

public enum CrashClass
{
    AudioCapture,
    Plugin,
    Other,
}
