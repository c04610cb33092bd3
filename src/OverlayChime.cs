namespace VelriFen.Setup.Core
{
    /// <summary>Our replay-save sound plays unless the overlay's own sound
    /// is known to be on.</summary>
    public static class OverlayChime
    {
        public static bool PlayOurs(bool? overlaySoundOn)
        {
            // Unknown (null) counts as off, so our sound plays.
            return overlaySoundOn != true;
        }
    }

}
