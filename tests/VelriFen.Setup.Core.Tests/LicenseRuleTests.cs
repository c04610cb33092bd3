namespace VelriFen.Setup.Core.Tests;

// Licence rules.
public class LicenseRuleTests
{
    [Fact]
    public void LemonParseAcceptsOnlyAnActivatedOrValidKeyWithNoError()
    {
        // A full activation reply. It is accepted because activated is true and error is null, and
        // the product id arrives as the string "1421323" but is read back as the number 1421323.
        var reply = LemonLicense.Parse("""
            {"activated":true,"error":null,"license_key":{"status":"active","expires_at":null},
             "instance":{"id":"i-1"},"meta":{"product_name":"VelriFen Config Monthly","product_id":"1421323","store_id":490933}}
            """, 200);
        Assert.True(reply.Accepted);
        Assert.Equal(("active", "i-1", 1421323), (reply.Status, reply.InstanceId, reply.ProductId));
        Assert.True(LemonLicense.IsOurProduct(reply.ProductName, reply.ProductId));

        // Activated alone does not accept a key: an explicit valid of false refuses it, and so
        // does a null valid.
        Assert.False(LemonLicense.Parse("{\"activated\":true,\"valid\":false}", 200).Accepted);
        Assert.False(LemonLicense.Parse("{\"valid\":null}", 200).Accepted);
        // The server's own error text is passed through unchanged, here under a 404.
        Assert.Equal("license_key not found.", LemonLicense.Parse("{\"activated\":false,\"error\":\"license_key not found.\"}", 404).Error);
        // An unreadable body under 503 or 429 counts as offline, not as a refusal. Under 200 the
        // same kind of body becomes an error message instead.
        Assert.True(LemonLicense.Parse("<html>", 503).Offline);
        Assert.True(LemonLicense.Parse("", 429).Offline);
        Assert.Equal("The license server returned an empty response.", LemonLicense.Parse(" ", 200).Error);
        Assert.Equal("The license server sent a response this app could not read.", LemonLicense.Parse("[1]", 200).Error);
    }

    [Fact]
    public void OurProductIsDecidedByIdThenByName()
    {
        // A product id that is not ours refuses the key even when the name matches.
        Assert.False(LemonLicense.IsOurProduct("VelriFen Config", 7));
        // With a third argument of 0, even the build's own product id is refused.
        Assert.False(LemonLicense.IsOurProduct("VelriFen Config", LicenseBuild.ProductId, 0));
        // With no id, the name decides. It matches case-insensitively, inside a longer title.
        Assert.True(LemonLicense.IsOurProduct("the velrifen config pass", null));
        // The status is trimmed and lower-cased before it is put in the message.
        Assert.Equal("Your VelriFen Configurator subscription has ended (status: expired). Renew at velrifen.example/config",
            LicenseBuild.EndedMessage(" Expired "));
    }

    [Fact]
    public void MergedKeysAcceptOurStoreAndProducts()
    {
        // These pairs pin which product and third argument are accepted. The name alone never
        // decides.
        Assert.True(MergedKeys.AcceptsLemon("anything", MergedKeys.LemonWeek, null));
        Assert.False(MergedKeys.AcceptsLemon("VelriFen Config", MergedKeys.LemonWeek, 1));
        Assert.True(MergedKeys.AcceptsLemon("VelriFen Config", 0, 0));
        Assert.False(MergedKeys.AcceptsLemon("VelriFen Config", 5, null));
        // The legacy product id wins over the day-pass benefit. A null plan gives an empty label,
        // not null.
        Assert.Equal("Legacy monthly plan", MergedKeys.PlanLabel(MergedKeys.LegacyProductId, MergedKeys.PolarDayPassBenefit));
        Assert.Equal("Day Pass", MergedKeys.PlanLabel(MergedKeys.LemonMonthly, MergedKeys.PolarDayPassBenefit));
        Assert.Equal("", MergedKeys.PlanLabel(null));
        Assert.Equal("config-legacy", MergedKeys.Origin("k", MergedKeys.LegacyProductId, false));
        // The trial flag overrides the legacy origin.
        Assert.Equal("trial", MergedKeys.Origin("k", MergedKeys.LegacyProductId, true));
    }

    [Fact]
    public void MergedKeysRouteErrorsAndSupportText()
    {
        // The limit text is matched without regard to case. Text that is not about the limit gives
        // null.
        Assert.Equal("This key is already active on another PC.", MergedKeys.PolarLimitMessage("Activation LIMIT reached"));
        Assert.Null(MergedKeys.PolarLimitMessage("xnotpermitted"));
        // A key in UUID form that the first server reports as not found is tried on Polar. A key
        // of another form is not.
        Assert.True(MergedKeys.ShouldTryPolarAfterLemon("0123abcd-89ab-cdef-0123-456789abcdef", "license_key not_found"));
        Assert.False(MergedKeys.ShouldTryPolarAfterLemon("TG_x", "not found"));
        // Parts are joined with CRLF. Only the key's part after the dash is kept, trimmed: "
        // abcd-1234 " becomes "1234".
        Assert.Equal("m\r\n1234\r\n2.0\r\npc", MergedKeys.CopyableError("m", " abcd-1234 ", "2.0", "pc"));
        // The same pair of flags counts as licensed, yet does not lead to an import.
        Assert.True(MergedKeys.Licensed(false, true));
        Assert.False(MergedKeys.ShouldImport(false, true));
    }

    [Fact]
    public void ProductNamesMatchExactly()
    {
        // Product names must match exactly. A lower-case short form is refused.
        Assert.True(Product.IsLicenseProduct("Replay Configurator"));
        Assert.False(Product.IsLicenseProduct("velrifen config"));
    }

    [Fact]
    public void PolarParseChecksBenefitThenStatusThenActivation()
    {
        // Polar's "granted" is reported as "active", and the activation id comes from the
        // top-level id.
        var ok = PolarLicense.ParseActivate("""
            {"id":"act-1","license_key":{"benefit_id":"POLAR_LICENSE_BENEFIT_ID","status":"granted","expires_at":"2027-01-01"}}
            """, 200);
        Assert.True(ok.Ok);
        Assert.Equal(("act-1", "active"), (ok.ActivationId, ok.Status));

        // A trial status still passes. The nested numeric activation id 42 comes back as the
        // string "42".
        var validate = PolarLicense.ParseValidate("""{"benefit_id":"POLAR_DAY_PASS_BENEFIT_ID","status":"trial","activation":{"id":42}}""", 200);
        Assert.True(validate.Ok);
        Assert.True(validate.Trial);
        Assert.Equal("42", validate.ActivationId);

        // The benefit is checked before the status, so a foreign benefit gets the wrong-product
        // message even when expired.
        Assert.Equal("This license key is not for Testicle Bypass.",
            PolarLicense.ParseValidate("""{"benefit_id":"other","status":"expired"}""", 200).Message);
        // A blank status is not active.
        Assert.Equal("This license is not active.",
            PolarLicense.ParseValidate("""{"benefit_id":"POLAR_LICENSE_BENEFIT_ID","status":" "}""", 200).Message);
        // A valid key with no activation id still fails to activate.
        Assert.Equal("Activation failed.",
            PolarLicense.ParseActivate("""{"license_key":{"benefit_id":"POLAR_LICENSE_BENEFIT_ID","status":"active"}}""", 200).Message);
        // A 403 with the limit detail maps to the same text as PolarLimitMessage.
        Assert.Equal("This key is already active on another PC.",
            PolarLicense.ParseActivate("""{"detail":"License key activation limit reached"}""", 403).Message);
        // A non-JSON body under 502 is offline.
        Assert.True(PolarLicense.ParseValidate("oops", 502).Offline);
    }
}
