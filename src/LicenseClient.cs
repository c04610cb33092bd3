using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace VelriFen.Setup.Core;

/// <summary>
/// One Lemon Squeezy license call, decoded. A usable answer can still reject
/// a key (revoked, uses at the limit), so Accepted is what callers branch on;
/// Error is the text Lemon Squeezy sent back for display verbatim.
/// </summary>
public sealed class LemonReply
{
    /// <summary>Could not reach Lemon Squeezy or it answered with a server fault.</summary>
    public bool Offline { get; init; }

    /// <summary>
    /// Set only by Parse. An offline reply is never accepted.
    /// </summary>
    public bool Accepted { get; init; }

    /// <summary>Validate's own verdict; null on the other two calls.</summary>
    public bool? Valid { get; init; }
    public string? Error { get; init; }

    /// <summary>Lemon Squeezy key status (e.g. active, inactive, expired, disabled).</summary>
    public string? Status { get; init; }
    public string? InstanceId { get; init; }
    public string? ProductName { get; init; }
    public int? ProductId { get; init; }
    public int? StoreId { get; init; }

    /// <summary>Absent for a non-expiring key, which Lemon Squeezy reports as null.</summary>
    public string? ExpiresAt { get; init; }

    public static LemonReply OfflineResult() => new() { Offline = true };
}

/// <summary>
/// Pure decoding and classification, unit-tested without Lemon Squeezy.
/// Lemon Squeezy wraps every license reply in an envelope: `{"activated": bool,
/// "valid": bool, "error": null|message, "license_key": {...}, "instance":
/// {...}, "meta": {...}}`. HTTP 5xx and 429 count as offline for grace
/// purposes; any other HTTP body is parsed as JSON.
/// </summary>
public static class LemonLicense
{
    public const string ActivateUrl = "https://api.lemonsqueezy.com/v1/licenses/activate";
    public const string ValidateUrl = "https://api.lemonsqueezy.com/v1/licenses/validate";
    public const string DeactivateUrl = "https://api.lemonsqueezy.com/v1/licenses/deactivate";

    /// <summary>
    /// VelriFen Lemon Squeezy product check. A reply carrying a product id
    /// must match <paramref name="expectedProductId"/> (zero matches nothing);
    /// a reply without one falls back to a VelriFen product-name check.
    /// </summary>
    public static bool IsOurProduct(string? productName, int? productId) =>
        IsOurProduct(productName, productId, LicenseBuild.ProductId);

    public static bool IsOurProduct(string? productName, int? productId, int expectedProductId)
    {
        // A present id decides alone. The name is then ignored even if it matches.
        if (productId is { } id)
        {
            return expectedProductId != 0 && id == expectedProductId;
        }
        // Substring match ignoring case, so any product name containing the prefix passes.
        return !string.IsNullOrEmpty(productName) && productName.Contains(LicenseBuild.StoreNamePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Everything but HTTP 429 and server faults is a real answer.</summary>
    public static LemonReply Parse(string body, int statusCode)
    {
        // Checked before the body, which is never read for these codes.
        if (statusCode == 429 || statusCode >= 500)
        {
            return LemonReply.OfflineResult();
        }
        if (string.IsNullOrWhiteSpace(body))
        {
            // An empty body on any other code is a real, rejected answer, not offline.
            return new LemonReply { Error = "The license server returned an empty response." };
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new LemonReply { Error = "The license server sent a response this app could not read." };
            }
            // A non-string error such as false or 0 comes back as text and still blocks
            // acceptance.
            var error = ReadString(root, "error");
            var activated = ReadBool(root, "activated");
            var valid = ReadBool(root, "valid");
            string? status = null;
            string? expiresAt = null;
            if (root.TryGetProperty("license_key", out var key) && key.ValueKind == JsonValueKind.Object)
            {
                status = ReadString(key, "status");
                expiresAt = ReadString(key, "expires_at");
            }
            string? instanceId = null;
            if (root.TryGetProperty("instance", out var instance) && instance.ValueKind == JsonValueKind.Object)
            {
                instanceId = ReadString(instance, "id");
            }
            string? productName = null;
            int? productId = null;
            int? storeId = null;
            if (root.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object)
            {
                productName = ReadString(meta, "product_name");
                productId = ReadInt(meta, "product_id");
                storeId = ReadInt(meta, "store_id");
            }
            // Needs no error text, valid not false, and activated or valid true.
            // {"activated":true} passes; {"activated":true,"valid":false} and {"valid":null} do
            // not.
            var accepted = string.IsNullOrEmpty(error) && valid != false && (activated == true || valid == true);
            return new LemonReply
            {
                Accepted = accepted,
                Valid = valid,
                Error = error,
                Status = status,
                InstanceId = instanceId,
                ProductName = productName,
                ProductId = productId,
                StoreId = storeId,
                ExpiresAt = expiresAt
            };
        }
        catch (JsonException)
        {
            return new LemonReply { Error = "The license server sent a response this app could not read." };
        }
    }

    /// <summary>
    /// Missing and null give null. Numbers, booleans and objects come back as text, so 5 reads as
    /// "5".
    /// </summary>
    private static string? ReadString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var node) && node.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? (node.ValueKind == JsonValueKind.String ? node.GetString() : node.ToString())
            : null;

    private static bool? ReadBool(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var node))
        {
            return null;
        }
        // Only JSON true and false count. The string "true" reads as null.
        return node.ValueKind == JsonValueKind.True ? true : node.ValueKind == JsonValueKind.False ? false : null;
    }

    private static int? ReadInt(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var node))
        {
            return null;
        }
        if (node.ValueKind == JsonValueKind.Number && node.TryGetInt32(out var i))
        {
            return i;
        }
        // A number with a fraction or outside int range, such as 1.5, gives null. A numeric string
        // such as "42" is accepted.
        return node.ValueKind == JsonValueKind.String && int.TryParse(node.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)
            ? s
            : null;
    }
}

/// <summary>Activate/Validate/Deactivate with the 15s timeout the site uses.</summary>
public sealed class LemonSqueezyClient : ILicenseApi
{
    public const int TimeoutMilliseconds = 15000;

    /// <summary>
    /// One client serves every call, so the 15 s timeout applies to each. Hitting it throws
    /// TaskCanceledException, which Post reports as offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMilliseconds(TimeoutMilliseconds) };

    public LemonReply Activate(string licenseKey, string instanceName) =>
        Post(At(LemonLicense.ActivateUrl), new Dictionary<string, string>
        {
            ["license_key"] = licenseKey,
            ["instance_name"] = instanceName
        });

    public LemonReply Validate(string licenseKey, string instanceId) =>
        Post(At(LemonLicense.ValidateUrl), new Dictionary<string, string>
        {
            ["license_key"] = licenseKey,
            ["instance_id"] = instanceId
        });

    /// <summary>
    /// Best-effort and last: a failed deactivation must not undo removing the
    /// local files, since the code is the one encouraged to remove them.
    /// </summary>
    public void Deactivate(string licenseKey, string instanceId)
    {
        try
        {
            // The reply is discarded, so a rejection or an offline answer goes unreported.
            Post(At(LemonLicense.DeactivateUrl), new Dictionary<string, string>
            {
                ["license_key"] = licenseKey,
                ["instance_id"] = instanceId
            });
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException)
        {
        }
    }

    private readonly string? _server;

    /// <summary>
    /// <paramref name="server"/> is the base address of the licence server the caller names (such
    /// as http://127.0.0.1:5057); none keeps the real addresses.
    /// </summary>
    public LemonSqueezyClient(string? server = null) => _server = server;

    private string At(string url) =>
        string.IsNullOrWhiteSpace(_server) ? url : _server.TrimEnd('/') + new Uri(url).AbsolutePath;

    private static LemonReply Post(string url, Dictionary<string, string> fields)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(fields)
            };
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", "VelriFenConfig/1.0");
            // Synchronous: the caller's thread is blocked for up to the timeout.
            using var response = Http.Send(request);
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // 4xx bodies are parsed too. Only 429 and 5xx count as offline.
            return LemonLicense.Parse(body, (int)response.StatusCode);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Network failures, timeouts and read errors all become Offline rather than an
            // exception.
            return LemonReply.OfflineResult();
        }
    }
}
