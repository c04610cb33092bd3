using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core.Tests;

// The licence, through SetupLicense and the real client against the refusing stand-in.
public class LicenseTests
{
    /// <summary>
    /// A fixed clock, so the grace and future-date cases do not depend on the real time.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    /// <summary>A server that is never reached, as when the PC is offline.</summary>
    private sealed class Unreachable : ILicenseApi
    {
        public LemonReply Activate(string licenseKey, string instanceName) => LemonReply.OfflineResult();
        public LemonReply Validate(string licenseKey, string instanceId) => LemonReply.OfflineResult();
        public void Deactivate(string licenseKey, string instanceId) { }
    }

    /// <summary>A server that accepts every key, but for a product of another store.</summary>
    private sealed class OtherProduct : ILicenseApi
    {
        /// <summary>
        /// Accepted, active, and with a matching name. Only product id 7 marks the key as foreign.
        /// </summary>
        private static LemonReply Reply() => new() { Accepted = true, Status = "active", InstanceId = "i-9", ProductId = 7, ProductName = "VelriFen Config" };
        public LemonReply Activate(string licenseKey, string instanceName) => Reply();
        public LemonReply Validate(string licenseKey, string instanceId) => Reply();
        public void Deactivate(string licenseKey, string instanceId) { }
    }

    /// <summary>
    /// Only CompanionDir is set, because the licence file lives under it.
    /// </summary>
    private static SetupRoots Roots(TempTree tree) => new() { CompanionDir = tree.Path("VelriFenConfig") };

    /// <summary>
    /// Writes the saved licence directly, without activation, so each check starts from a known
    /// file. The key and instance id are always the same.
    /// </summary>
    private static void WriteLicense(SetupRoots roots, string status, DateTimeOffset validated, string product = "VelriFen Configurator")
    {
        Directory.CreateDirectory(roots.CompanionDir);
        File.WriteAllText(SetupLicense.FilePath(roots), new JsonObject
        {
            ["product"] = product, ["key"] = "OLD-KEY", ["instanceId"] = "i-1", ["status"] = status,
            ["validatedAt"] = validated.ToString("o"),
        }.ToJsonString());
    }

    [Fact]
    public void AKeyTheServerRefusesLeavesThePcNotActivated()
    {
        using var tree = new TempTree();
        var roots = Roots(tree);
        var api = LicenseServerSetup.Client();
        // With no file, the startup check gives the Missing snapshot's message.
        var fresh = SetupLicense.Check(roots, api, Now, startup: true);
        Assert.False(fresh.Activated);
        Assert.Equal(LicenseSnapshot.Missing().Message, fresh.Message);

        // Even the build's test key gets the server's not-found text.
        foreach (var key in new[] { "SOME-KEY", LicenseBuild.TestKey })
        {
            var result = SetupLicense.Activate(roots, key, Now, api);
            Assert.False(result.Activated);
            Assert.Equal("license_key not found.", result.Message);
        }
        // A refusal writes no file and leaves no token.
        Assert.False(File.Exists(SetupLicense.FilePath(roots)));
        Assert.Null(SetupLicense.FileToken(roots));
        // A blank key gets its own prompt, not the server's reply.
        Assert.Equal("Enter a license key.", SetupLicense.Activate(roots, " ", Now, api).Message);
    }

    [Fact]
    public void ASavedKeyTheServerNowRefusesStopsReadingAsActive()
    {
        using var tree = new TempTree();
        var roots = Roots(tree);
        // The file says active and was validated just now, yet the server's refusal wins. Announce
        // is set, and the file no longer reads active.
        WriteLicense(roots, "active", Now);
        var checkedNow = SetupLicense.Check(roots, LicenseServerSetup.Client(), Now, startup: true);
        Assert.False(checkedNow.Activated);
        Assert.True(checkedNow.Announce);
        Assert.Equal("license_key not found.", checkedNow.Message);
        Assert.False(SetupLicense.Read(roots).Activated);
    }

    [Fact]
    public void OfflineRefusesPastTheGraceAndFromAFutureCheck()
    {
        using var tree = new TempTree();
        var roots = Roots(tree);
        // Validated one minute past the offline grace, which the message gives as 72 hours.
        WriteLicense(roots, "active", Now - LicenseBuild.OfflineGrace - TimeSpan.FromMinutes(1));
        var late = SetupLicense.Check(roots, new Unreachable(), Now, true);
        Assert.False(late.Activated);
        Assert.StartsWith("The license could not be checked for more than 72 hours.", late.Message);

        // A check dated after now does not carry the licence while offline.
        WriteLicense(roots, "active", Now + TimeSpan.FromDays(3650));
        Assert.False(SetupLicense.Check(roots, new Unreachable(), Now, false).Activated);

        // A refused licence does not come back while offline.
        WriteLicense(roots, "expired", Now);
        Assert.False(SetupLicense.Check(roots, new Unreachable(), Now, false).Activated);
        // A refused status stays on disk and reads as needing renewal.
        Assert.True(SetupLicense.Read(roots).NeedsRenewal);
    }

    [Fact]
    public void AFileForAnotherProductIsNotALicence()
    {
        using var tree = new TempTree();
        var roots = Roots(tree);
        // The product field does not match, so the file is present but is no licence, even
        // offline.
        WriteLicense(roots, "active", Now, product: "Some Other App");
        var read = SetupLicense.Read(roots);
        Assert.False(read.Activated);
        Assert.True(read.FilePresent);
        Assert.False(SetupLicense.Check(roots, new Unreachable(), Now, false).Activated);

        // A key accepted for another product is refused, on activation and on the check.
        File.Delete(SetupLicense.FilePath(roots));
        Assert.Equal("That license key is not for VelriFen Configurator.", SetupLicense.Activate(roots, "K", Now, new OtherProduct()).Message);
        Assert.False(File.Exists(SetupLicense.FilePath(roots)));
        WriteLicense(roots, "active", Now);
        // A saved active licence stops reading as active once the check sees another product.
        Assert.False(SetupLicense.Check(roots, new OtherProduct(), Now, false).Activated);
        Assert.False(SetupLicense.Read(roots).Activated);
    }

    [Fact]
    public void DeactivateRemovesTheFile()
    {
        using var tree = new TempTree();
        var roots = Roots(tree);
        WriteLicense(roots, "active", Now);
        // A token exists only while the file does.
        Assert.NotNull(SetupLicense.FileToken(roots));
        var cleared = SetupLicense.Deactivate(roots, LicenseServerSetup.Client());
        Assert.False(cleared.Activated);
        Assert.False(File.Exists(SetupLicense.FilePath(roots)));
    }
}
