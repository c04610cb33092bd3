namespace VelriFen.Setup.Core;

/// <summary>The output settings of one profile, as read from its basic.ini.</summary>
public readonly record struct OutputSnapshot(bool Advanced, bool ReplayOn, bool ReplayAvailable, bool Subdirs, string? RawPath);
