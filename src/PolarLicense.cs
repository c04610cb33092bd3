/*
 * Activates and validates license keys against Polar's customer-portal endpoints and turns every
 * reply into an Outcome. ActivateOnline and ValidateOnline build a JSON body, Post sends it
 * synchronously through one shared client, and Parse classifies the status code and body;
 * ParseActivate and ParseValidate reach Parse directly for a body already in hand. Network
 * failures, rate limits and 5xx replies are marked Offline, which separates "could not check" from
 * "checked and refused". Acceptance also rests on MergedKeys judging the benefit id.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace VelriFen.Setup.Core;

public static class PolarLicense
{
    public const string ActivateUrl = "https://api.polar.sh/v1/customer-portal/license-keys/activate";
    public const string ValidateUrl = "https://api.polar.sh/v1/customer-portal/license-keys/validate";

    /// <summary>Per call, and no retry.</summary>
    public const int TimeoutMilliseconds = 15_000;

    /// <summary>
    /// One static client serves every call, so the 15-second timeout applies to each request
    /// separately.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMilliseconds(TimeoutMilliseconds) };

    /// <summary>Ok is the only success.</summary>
    public readonly record struct Outcome(
        bool Ok,
        bool Offline,
        string Message = "",
        string? ActivationId = null,
        string? BenefitId = null,
        string? Status = null,
        string? ExpiresAt = null,
        bool Trial = false);

    public static Outcome ParseActivate(string body, int statusCode) => Parse(body, statusCode, activateShape: true);
    public static Outcome ParseValidate(string body, int statusCode) => Parse(body, statusCode, activateShape: false);

    public static Outcome ActivateOnline(string key, string label)
    {
        // The key and label go through JsonEscape before being placed inside the hand-built quoted
        // strings.
        var payload = "{\"key\":\"" + JsonEscape(key) + "\",\"organization_id\":\"POLAR_ORGANIZATION_ID" +
                      "\",\"label\":\"" + JsonEscape(label) + "\"}";
        return Post(ActivateUrl, payload, activateShape: true);
    }

    public static Outcome ValidateOnline(string key, string activationId)
    {
        var payload = "{\"key\":\"" + JsonEscape(key) + "\",\"organization_id\":\"POLAR_ORGANIZATION_ID" +
                      "\",\"activation_id\":\"" + JsonEscape(activationId) + "\"}";
        return Post(ValidateUrl, payload, activateShape: false);
    }

    private static Outcome Post(string url, string json, bool activateShape)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", "TesticleBypass/2.0.0");
            // Send blocks the calling thread, and reading the body through GetResult blocks as
            // well.
            using var response = Http.Send(request);
            return Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), (int)response.StatusCode, activateShape);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            // A timeout surfaces as TaskCanceledException, so it is reported as offline too.
            return new Outcome(false, Offline: true, Message: "Could not reach the license server.");
        }
    }

    private static Outcome Parse(string body, int statusCode, bool activateShape)
    {
        // A rate limit or a server error says nothing about the key, so it counts as offline.
        if (statusCode == 429 || statusCode >= 500)
            return new Outcome(false, Offline: true, Message: "The license server did not answer.");

        // An empty body is a plain failure, not offline, whatever the remaining status.
        if (string.IsNullOrWhiteSpace(body))
            return new Outcome(false, false, "The license server returned an empty response.");

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            return new Outcome(false, false, "The license server sent a response this app could not read.");
        }

        // The document is disposed only after every read, since JsonElement values point into it.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new Outcome(false, false, "The license server sent a response this app could not read.");

            // For a non-2xx reply such as 404 or 422, the server's "detail" text (else "error") is
            // shown unless MergedKeys maps it to a limit message; with neither, "Activation
            // failed." is used.
            if (statusCode < 200 || statusCode >= 300)
            {
                var serverMessage = ReadError(root);
                var limit = MergedKeys.PolarLimitMessage(serverMessage);
                return new Outcome(false, false, limit ?? (string.IsNullOrEmpty(serverMessage) ? "Activation failed." : serverMessage));
            }

            string? activationId;
            JsonElement record;
            // Activate replies carry the activation id at root "id" and the key record under
            // "license_key"; validate replies are the key record itself, with an optional
            // "activation" object.
            if (activateShape)
            {
                activationId = ReadString(root, "id");
                if (!root.TryGetProperty("license_key", out record) || record.ValueKind != JsonValueKind.Object)
                    return new Outcome(false, false, "Activation failed.");
            }
            else
            {
                record = root;
                activationId = null;
                if (root.TryGetProperty("activation", out var activation) && activation.ValueKind == JsonValueKind.Object)
                    activationId = ReadString(activation, "id");
            }

            var benefitId = ReadString(record, "benefit_id");
            var status = Normalize(ReadString(record, "status"));
            var expires = ReadString(record, "expires_at");
            // Trial is true when the normalized status is "trial" or the record's "trial" is the
            // literal true.
            var trial = string.Equals(status, "trial", StringComparison.OrdinalIgnoreCase) ||
                        (record.TryGetProperty("trial", out var trialFlag) && trialFlag.ValueKind == JsonValueKind.True);

            if (!MergedKeys.AcceptsPolarBenefit(benefitId))
                return new Outcome(false, false, "This license key is not for Testicle Bypass.", activationId, benefitId, status, expires, trial);

            // A missing status normalizes to "" and fails here; "granted" was mapped to "active"
            // and passes.
            if (status is "expired" or "disabled" or "revoked" or "inactive" or "")
                return new Outcome(false, false, "This license is not active.", activationId, benefitId, status, expires, trial);

            // Activation must yield an id to succeed, while validation succeeds without one.
            if (activateShape && string.IsNullOrEmpty(activationId))
                return new Outcome(false, false, "Activation failed.", null, benefitId, status, expires, trial);

            return new Outcome(true, false, "License valid.", activationId, benefitId, status, expires, trial);
        }
    }

    /// <summary>
    /// Trims, lowercases and maps "granted" to "active"; for example " Granted " gives "active",
    /// and null or blank gives "".
    /// </summary>
    private static string Normalize(string status) => string.IsNullOrWhiteSpace(status) ? "" : status.Trim().ToLowerInvariant() switch
    {
        "granted" => "active",
        var other => other
    };

    private static string ReadError(JsonElement root)
    {
        var detail = ReadString(root, "detail");
        return string.IsNullOrEmpty(detail) ? ReadString(root, "error") : detail;
    }

    /// <summary>
    /// Strings come back as-is and other non-null values as their JSON text (number 42 gives "42");
    /// absent or null gives null despite the non-nullable return type.
    /// </summary>
    private static string ReadString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? value.ValueKind == JsonValueKind.String ? value.GetString()! : value.ToString()!
            : null!;

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled
    /// again; a"b\ becomes a\"b\\.
    /// </summary>
    private static string JsonEscape(string value) => value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
}
