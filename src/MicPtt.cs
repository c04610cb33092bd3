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
}
