using System.Diagnostics;
using System.Threading;

namespace VelriFen.Setup.Core;

/// <summary>Which window to open; a two-step preview wins over everything.</summary>
public sealed class LaunchChoice
{
    public string? PreviewStep { get; init; }
    public string? Error { get; init; }
    public bool Cadence { get; init; }
    public bool Startup { get; init; }
    public bool Settings { get; init; }
    public bool Quit { get; init; }

    /// <summary>
    /// A preview launch runs beside any other copy and never touches the mutex.
    /// </summary>
    public bool SkipSingleInstance => PreviewStep != null;
}

/// <summary>
/// Owns the single-instance Mutex for the life of a launcher instance. On a
/// second launch it signals the running instance's event and reports
/// SignaledExisting true so the second process can shut down silently.
/// </summary>
public sealed class SingleInstanceSession : IDisposable
{
    private readonly Mutex? _mutex;
    private bool _disposed;

    public bool IsOwner { get; }
    public bool SignaledExisting { get; }

    /// <summary>Test seam: adopt a mutex a test already holds.</summary>
    public static SingleInstanceSession Adopt(Mutex? mutex, bool owner) =>
        new(mutex, owner, false);

    private SingleInstanceSession(Mutex? mutex, bool owner, bool signaled)
    {
        _mutex = mutex;
        IsOwner = owner;
        SignaledExisting = signaled;
    }

    public static SingleInstanceSession Acquire(
        bool cadence, Action signalSetup, Action signalCadence,
        bool quiet = false, bool settings = false, Action? signalSettings = null)
    {
        // Checked before the new mutex is created. While an older copy runs, this launch owns
        // neither mutex and only wakes that copy.
        if (InstanceLaunch.LegacyCopyIsRunning())
        {
            if (!quiet)
            {
                Wake(cadence, settings, signalSetup, signalCadence, signalSettings, legacy: true);
            }
            // Non-owning either way. SignaledExisting is true only when a wake was sent, so a
            // quiet launch reports false.
            return new SingleInstanceSession(null, false, !quiet);
        }

        // With created false the name already existed and this handle does not own it, so it is
        // disposed without a release.
        var mutex = new Mutex(true, InstanceLaunch.MutexName, out var created);
        if (!created)
        {
            mutex.Dispose();
            if (!quiet)
            {
                Wake(cadence, settings, signalSetup, signalCadence, signalSettings, legacy: false);
            }
            return new SingleInstanceSession(null, false, !quiet);
        }
        return new SingleInstanceSession(mutex, true, false);
    }

    private static void Wake(
        bool cadence, bool settings, Action signalSetup, Action signalCadence,
        Action? signalSettings, bool legacy)
    {
        // Settings beats cadence, which beats setup. For a legacy copy a named event is set as
        // well as the callback.
        if (settings)
        {
            if (legacy)
            {
                InstanceLaunch.Signal(InstanceLaunch.ShowSettingsEvent);
            }
            signalSettings?.Invoke();
            return;
        }
        if (cadence)
        {
            if (legacy)
            {
                InstanceLaunch.Signal(InstanceLaunch.LegacyShowCadenceEvent);
            }
            signalCadence?.Invoke();
            return;
        }
        if (legacy)
        {
            InstanceLaunch.Signal(InstanceLaunch.LegacyShowSetupEvent);
        }
        signalSetup?.Invoke();
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed) return;
        _disposed = true;
        if (IsOwner && _mutex != null)
        {
            try
            {
                // A mutex belongs to the thread that took it. Releasing from another thread throws
                // ApplicationException, which is swallowed so Dispose does not throw here.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }
        _mutex?.Dispose();
    }
}

public static class InstanceLaunch
{
    /// <summary>
    /// The Local\ prefix scopes every name here to the current Windows session, so copies in other
    /// sessions do not see each other.
    /// </summary>
    public const string MutexName = "Local\\VelriFenConfig";
    public const string ShowSetupEvent = "Local\\VelriFenConfig.ShowSetup";
    public const string ShowCadenceEvent = "Local\\VelriFenConfig.ShowCadence";
    public const string ShowSettingsEvent = "Local\\VelriFenConfig.ShowSettings";
    public const string AckEventName = "Local\\VelriFenConfig.Ack";
    public const string LegacyMutexName = "Local\\ClipperConfigurator";
    public const string LegacyShowSetupEvent = "Local\\ClipperConfigurator.ShowSetup";
    public const string LegacyShowCadenceEvent = "Local\\ClipperConfigurator.ShowCadence";
    public const string LegacyProcessName = "OBSConfigurator";

    public static LaunchChoice Choose(string[] args)
    {
        if (!PreviewSteps.TryRead(args, out var step, out var error))
        {
            // A bad preview argument gives a choice with only Error set, which Enter turns away.
            return new LaunchChoice { Error = error ?? "Unknown preview step." };
        }
        if (step != null)
        {
            return new LaunchChoice { PreviewStep = step };
        }
        return new LaunchChoice
        {
            Cadence = HasFlag(args, "--cadence"),
            Startup = HasFlag(args, "--startup") || HasFlag(args, "--tray"),
            Settings = HasFlag(args, "--settings"),
            Quit = HasFlag(args, "--quit")
        };
    }

    /// <summary>
    /// Takes the single-instance role for this launch. Returns null for the
    /// preview window (it never owns the mutex) and for window-less launches
    /// (bad arguments, --quit): neither falls back to an already-running
    /// instance, because auto-detection launches every flagless process --
    /// including the configurator's own startup -- and that made stray processes un-closeable.
    /// </summary>
    public static SingleInstanceSession? Enter(
        LaunchChoice choice, Action signalSetup, Action signalCadence, Action? signalSettings = null)
    {
        if (choice.SkipSingleInstance || choice.Error != null || choice.Quit)
        {
            return null;
        }
        return SingleInstanceSession.Acquire(
            choice.Cadence, signalSetup, signalCadence,
            quiet: choice.Startup && !choice.Settings, settings: choice.Settings, signalSettings);
    }

    /// <summary>True while the short-lived pre-rename clipping copy is alive.</summary>
    public static bool LegacyCopyIsRunning()
    {
        return LegacyCopyIsRunning(ProcessNamed);
    }

    public static bool LegacyCopyIsRunning(Func<string, bool> processNamed)
    {
        // A process list that cannot be read counts as no match, leaving the decision to the mutex
        // check.
        if (processNamed(LegacyProcessName))
        {
            return true;
        }
        // A copy mid-startup already holds the old mutex but has no process
        // in the list yet; this closes that window before we create ours.
        return MutexIsHeld(LegacyMutexName);
    }

    public static void ResetAck()
    {
        // The ack event is manual-reset: after PulseAck it stays set for every waiter until
        // ResetAck.
        WithAck(handle => handle.Reset());
    }

    public static void PulseAck()
    {
        WithAck(handle => handle.Set());
    }

    public static bool WaitForAck(int milliseconds)
    {
        // Stays false when the event cannot be opened, as if no ack arrived.
        var seen = false;
        WithAck(handle => seen = handle.WaitOne(milliseconds));
        return seen;
    }

    /// <summary>
    /// Waits up to three seconds for another copy to let go of the
    /// single-instance mutex and returns a session that owns it, or a
    /// non-owning session if that copy would not let go. This is for a launch
    /// that has work only it can do -- the pending-pack staging, which would
    /// otherwise race the running copy's own staging.
    /// </summary>
    public static SingleInstanceSession? TakeOver()
    {
        // Not owned at creation, so the wait below is what takes it.
        var mutex = new Mutex(false, MutexName);
        try
        {
            try
            {
                if (!mutex.WaitOne(TimeSpan.FromSeconds(3)))
                {
                    mutex.Dispose();
                    return SingleInstanceSession.Adopt(null, false);
                }
            }
            catch (AbandonedMutexException)
            {
            }
            return SingleInstanceSession.Adopt(mutex, true);
        }
        catch
        {
            mutex.Dispose();
            return SingleInstanceSession.Adopt(null, false);
        }
    }

    private static void WithAck(Action<EventWaitHandle> use)
    {
        try
        {
            using var handle = new EventWaitHandle(false, EventResetMode.ManualReset, AckEventName);
            use(handle);
        }
        catch (Exception ex) when (
            ex is PlatformNotSupportedException or
            UnauthorizedAccessException or
            WaitHandleCannotBeOpenedException)
        {
        }
    }

    /// <summary>
    /// Asks a running instance to act. No instance is not an error: the next
    /// launch finds nothing to wake and proceeds normally.
    /// </summary>
    public static void Signal(string name)
    {
        try
        {
            // Auto-reset: each Set releases one waiter. If no process has the event open, it is
            // created here and gone again on dispose, so the signal is lost.
            using var handle = new EventWaitHandle(false, EventResetMode.AutoReset, name);
            handle.Set();
        }
        catch (PlatformNotSupportedException)
        {
        }
    }

    public static bool MutexIsHeld(string name)
    {
        Mutex? mutex = null;
        var created = false;
        try
        {
            mutex = new Mutex(true, name, out created);
            // Created false means some process has the name open, whether or not it owns it right
            // now.
            return !created;
        }
        catch (UnauthorizedAccessException)
        {
            // Can exist but not be opened from this account; treat as held.
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return true;
        }
        finally
        {
            // Only a mutex this call created is owned here. It is released before dispose so the
            // probe leaves nothing held.
            if (created && mutex != null)
            {
                try
                {
                    mutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                }
            }
            mutex?.Dispose();
        }
    }

    private static bool ProcessNamed(string name)
    {
        Process[] found;
        try
        {
            found = Process.GetProcessesByName(name);
        }
        catch
        {
            return false;
        }
        var seen = found.Length > 0;
        foreach (var process in found)
        {
            // Each Process holds an OS handle and is disposed once counted.
            process.Dispose();
        }
        return seen;
    }

    private static bool HasFlag(string[] args, string flag)
    {
        // Index 0 is never checked, so a flag placed there is ignored. Matching ignores case.
        for (var i = 1; i < args.Length; i++)
        {
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
