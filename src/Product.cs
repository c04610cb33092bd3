/*
 * Holds the product's name, folder and executable names, legacy names and notice text, and decides
 * whether a license's product string belongs to this product.
 */
namespace VelriFen.Setup.Core;

public static class Product
{
    public const string Name = "VelriFen Configurator";
    public const string Tagline = "A few clicks and OBS is set up for clipping.";
    public const string Folder = "VelriFenConfig";
    public const string ExeName = "VelriFenConfig.exe";
    public const string LegacyExeName = "OBSConfigurator.exe";
    public const string Disclaimer = "Not affiliated with (or endorsed by) the OBS Project. OBS is a trademark of the OBS Project.";
    public const string About = "VelriFen Configurator sets up OBS for clipping. Not affiliated with (or endorsed by) the OBS Project. OBS is a trademark of the OBS Project.";

    public static readonly string[] LegacyFolders = { "OBSConfigurator", "ClipperConfigurator", "VelriFenSetup", "ReplayConfigurator" };
    public static readonly string[] LegacyLicenseProducts = { "VelriFen Config", "VelriFen Setup", "Replay Configurator" };

    /// <summary>
    /// An exact, case-sensitive match against Name or a LegacyLicenseProducts entry, so "velrifen
    /// config" is rejected.
    /// </summary>
    public static bool IsLicenseProduct(string product)
    {
        // The static string.Equals also copes with null, which matches nothing here and ends up
        // returning false.
        if (string.Equals(product, Name, StringComparison.Ordinal))
            return true;

        // Legacy names use the same ordinal comparison, so a difference in case or one extra space
        // fails.
        foreach (var legacy in LegacyLicenseProducts)
            if (string.Equals(product, legacy, StringComparison.Ordinal))
                return true;

        return false;
    }
}
