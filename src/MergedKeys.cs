using System;

namespace VelriFen.Setup.Core
{
    /// <summary>
    /// Constants and key detection for the combined unlock credential.
    /// Any accepted credential unlocks both tools.
    /// </summary>
    public static class MergedKeys
    {
        public const string WindowTitle = "Testicle Bypass";
        public const string Version = "2.0.0";

        /// <summary>
        /// Every product ID that AcceptsLemon should admit must be in this list; an ID left out is
        /// rejected even if it has a named constant below.
        /// </summary>
        public static readonly int[] LemonProducts =
            { 1419299, 1419301, 1419306, 1419309, 1415427, 1421323 };

        public const int LemonStoreId = 490933;
        public const int LemonDayPass = 1419299;
        public const int LemonWeek = 1419301;
        public const int LemonMonthly = 1419306;
        public const int LemonLifetime = 1419309;
        public const int LemonOlder = 1415427;
        public const int LegacyProductId = 1421323;
        public const int LemonActivationLimit = 5;

        public const string PricingUrl = "https://velrifen.example/#pricing";
        public const string DiscordInvite = "https://discord.gg/example";
        public const string DiscordPage = "https://velrifen.example/discord";
        public const string LegacyPlanLabel = "Legacy monthly plan";

        public const string NvidiaDisclaimer = "Not affiliated with or endorsed by NVIDIA.";

        public const string PolarOrganization = "POLAR_ORGANIZATION_ID";
        public const string PolarLicenseBenefit = "POLAR_LICENSE_BENEFIT_ID";
        public const string PolarDayPassBenefit = "POLAR_DAY_PASS_BENEFIT_ID";
        public static int? PolarActivationLimit => null;

        /// <summary>True for a Polar.sh license key (TG_ prefix).</summary>
        public static bool IsPolarKey(string key)
        {
            // The key is trimmed and the prefix matched case-insensitively, so " tg_…" passes;
            // null or empty returns false.
            return !string.IsNullOrEmpty(key)
                && key.Trim().StartsWith("TG_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True for a 36-character hyphenated hexadecimal key.</summary>
        public static bool IsUuidKey(string key)
        {
            // Null is treated as empty, so it fails the length check. Surrounding whitespace is
            // ignored.
            string trimmed = (key ?? "").Trim();
            if (trimmed.Length != 36)
            {
                return false;
            }

            for (int index = 0; index < trimmed.Length; index++)
            {
                char character = trimmed[index];
                // Dashes sit at 8, 13, 18 and 23, which is the 8-4-4-4-12 grouping. Every other
                // position must be a hex digit in either case.
                bool dash = index == 8 || index == 13 || index == 18 || index == 23;
                if (dash)
                {
                    if (character != '-')
                    {
                        return false;
                    }

                    continue;
                }

                bool hex = (character >= '0' && character <= '9') ||
                    (character >= 'a' && character <= 'f') ||
                    (character >= 'A' && character <= 'F');
                if (!hex)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether a Lemon Squeezy validate-key answer belongs to our store
        /// and one of our products. Without a product ID, the product name
        /// is checked instead.
        /// </summary>
        public static bool AcceptsLemon(
            string productName,
            int? productId,
            int? storeId)
        {
            // A missing or zero store ID does not reject the key; only a different non-zero store
            // does.
            if (storeId.HasValue && storeId.Value != 0 && storeId.Value != MergedKeys.LemonStoreId)
            {
                return false;
            }

            // A zero product ID counts as no ID, so the product name decides.
            if (productId.HasValue && productId.Value != 0)
            {
                return Array.IndexOf(MergedKeys.LemonProducts, productId.Value) >= 0;
            }

            // This is a case-insensitive substring test, so any name containing "VelriFen Config"
            // passes.
            return !string.IsNullOrEmpty(productName)
                && productName.Contains("VelriFen Config", StringComparison.OrdinalIgnoreCase);
        }

        public static bool AcceptsPolarBenefit(string benefitId)
        {
            // A null benefit ID matches neither constant and returns false.
            return string.Equals(benefitId, PolarLicenseBenefit, StringComparison.OrdinalIgnoreCase)
                || string.Equals(benefitId, PolarDayPassBenefit, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Where the unlock came from: "trial", "config-legacy" or "testicle".
        /// </summary>
        public static string Origin(string key, int? productId, bool polarTrial)
        {
            if (polarTrial)
            {
                return "trial";
            }

            // A missing product ID reads as 0, so a non-trial key without an ID yields "testicle".
            return productId.GetValueOrDefault() == MergedKeys.LegacyProductId
                ? "config-legacy"
                : "testicle";
        }

        /// <summary>Buyer-facing plan name for a product or benefit.</summary>
        public static string PlanLabel(int? productId, string benefitId = null)
        {
            // Checks run in order, so the legacy product wins first. A day-pass benefit then wins
            // over any other product ID.
            if (productId.GetValueOrDefault() == LegacyProductId)
            {
                return LegacyPlanLabel;
            }
            if (string.Equals(benefitId, PolarDayPassBenefit, StringComparison.OrdinalIgnoreCase)
                || productId.GetValueOrDefault() == LemonDayPass)
            {
                return "Day Pass";
            }
            if (productId.GetValueOrDefault() == LemonWeek)
            {
                return "Week";
            }
            if (productId.GetValueOrDefault() == LemonMonthly)
            {
                return "Monthly";
            }
            if (productId.GetValueOrDefault() == LemonLifetime)
            {
                return "Lifetime";
            }
            // Older product or Polar license benefit.
            if (productId.GetValueOrDefault() == LemonOlder
                || string.Equals(benefitId, PolarLicenseBenefit, StringComparison.OrdinalIgnoreCase))
            {
                return "License";
            }
            // An empty string means no known product or benefit matched, including when both are
            // absent.
            return "";
        }

        /// <summary>
        /// Any accepted credential unlocks both tools.
        /// </summary>
        public static bool FullUnlock(bool accepted)
        {
            return accepted;
        }


        /// <summary>
        /// Maps a Polar.sh error to a device-seat message only when the error
        /// is a seat limit; otherwise returns null.
        /// </summary>
        public static string PolarLimitMessage(string error)
        {
            if (string.IsNullOrEmpty(error))
            {
                return null;
            }
            string lower = error.ToLowerInvariant();
            // Substrings are matched case-insensitively, but "notpermitted" must be the whole
            // message.
            if (lower.Contains("activation limit") || lower.Contains("limit reached")
                || lower.Contains("not permitted") || lower == "notpermitted")
            {
                return "This key is already active on another PC.";
            }
            return null;
        }

        /// <summary>
        /// Polar is tried after Lemon only for a UUID key that Lemon did not find.
        /// </summary>
        public static bool ShouldTryPolarAfterLemon(string key, string lemonError)
        {
            // Non-UUID keys never go on to Polar, and neither does a key with an empty Lemon
            // error.
            if (!IsUuidKey(key) || string.IsNullOrEmpty(lemonError))
            {
                return false;
            }

            string lower = lemonError.ToLowerInvariant();
            return lower.Contains("not_found") || lower.Contains("not found");
        }

        /// <summary>
        /// Support text: the message, then the license key's last four
        /// characters, the version and the PC name, each on its own line.
        /// An empty key yields an empty tag.
        /// </summary>
        public static string CopyableError(string message, string key, string version, string pc)
        {
            const int tagLength = 4;
            string trimmed = (key ?? "").Trim();
            // For example, " abcd-1234 " gives "1234". Keys of four characters or fewer are shown
            // whole.
            string tag = trimmed.Length > tagLength
                ? trimmed.Substring(trimmed.Length - tagLength)
                : trimmed;
            // Lines are joined with CRLF; a null argument adds an empty line.
            return message + "\r\n" + tag + "\r\n" + version + "\r\n" + pc;
        }

        /// <summary>
        /// Unlocked is unlocked: either tool's credential opens both.
        /// </summary>
        public static bool Licensed(bool testicleValid, bool configuratorValid)
        {
            return testicleValid || configuratorValid;
        }

        /// <summary>
        /// The Configurator entitlement fills a gap and never overrides a
        /// valid Testicle credential.
        /// </summary>
        public static bool ShouldImport(
            bool testicleLicenseMissing,
            bool configuratorHasActiveLemon)
        {
            return testicleLicenseMissing && configuratorHasActiveLemon;
        }
    }
}
