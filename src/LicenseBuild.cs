using System.Net.Http;

namespace VelriFen.Setup.Core;

/// <summary>
/// The subscription this build belongs to.
/// </summary>
public static class LicenseBuild
{
    /// <summary>
    /// VelriFen's Lemon Squeezy storefront, for unbranded no-tenant builds.
    /// </summary>
    public const string StoreSlug = "jalratro";

    /// <summary>
    /// Owner-only dev/testing key when AllowTestKey is true (repo builds only).
    /// </summary>
    public const string TestKey = "SETUP-TEST-KEY";

    /// <summary>The one place a viewer is sent to resubscribe.</summary>
    public const string RenewUrl = "https://velrifen.example/config";

    /// <summary>Same URL; places code read more clearly than overloading RenewUrl.</summary>
    public const string CheckoutUrl = "https://velrifen.example/config";

    /// <summary>The Lemon Squeezy product this key verifies against.</summary>
    public const int ProductId = 1421323;

    /// <summary>VelriFen Lemon Squeezy product name prefix for no-ProductId branded builds.</summary>
    public const string StoreNamePrefix = "VelriFen Config";

    /// <summary>Host covering every VelriFen checkout and activated-download URL form.</summary>
    public const string RenewHost = "velrifen.example/config";

    public static string EndedMessage(string status)
    {
        // A blank status reads "rejected". Any other status is trimmed and lowered, so " Expired "
        // shows as "expired".
        var word = string.IsNullOrWhiteSpace(status) ? "rejected" : status.Trim().ToLowerInvariant();
        return
            "Your VelriFen Configurator subscription has ended (status: " + word + "). " +
            "Renew at " + RenewHost;
    }

    /// <summary>
    /// Built anew on each read, as EndedMessage with that status.
    /// </summary>
    public static string ExpiredMessage => EndedMessage("expired");

    public static string DisabledMessage => EndedMessage("disabled");

    /// <summary>Offline grace shown in license status text.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(72);

    /// <summary>Owner repo builds only; release builds must leave this false.</summary>
    public static bool AllowTestKey { get; set; } = false;

    public static string Kind => "v1.0";
}
