using System.Globalization;
using System.Text;
using System.Text.Json;

namespace VelriFen.Setup.Core;

/// <summary>
/// This PC's licence: license.json in the companion folder, written only after the licence server
/// accepted a key for our product, and checked against the server on each start. While the server
/// cannot be reached, the last good check carries the licence through LicenseBuild.OfflineGrace.
/// </summary>
public static class SetupLicense
{
    public const string FileName = "license.json";

    public static string FilePath(SetupRoots roots) => Path.Combine(roots.CompanionDir, FileName);

    /// <summary>
    /// What the file says, without asking the server.
    /// </summary>
    public static LicenseSnapshot Read(SetupRoots roots)
    {
        var record = Load(roots, out var present);
        if (!present) return LicenseSnapshot.Missing();
        if (record is null) return Unreadable();
        return IsActive(record.Status)
            ? Active(record, "VelriFen Configurator is activated.", announce: false)
            : Refused(record.Status, null);
    }

    /// <summary>
    /// Changes whenever license.json is written or removed; null while there is none.
    /// </summary>
    public static string? FileToken(SetupRoots roots)
    {
        var file = new FileInfo(FilePath(roots));
        return file.Exists
            ? file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + ":" + file.Length.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Validates the saved key with the server. An offline answer keeps the licence only within
    /// OfflineGrace of the last accepted check, and never from a check dated after now; a refusal
    /// is written back, so the file no longer reads as active. Startup marks a refusal to be
    /// announced.
    /// </summary>
    public static LicenseSnapshot Check(SetupRoots roots, ILicenseApi api, DateTimeOffset now, bool startup)
    {
        var record = Load(roots, out var present);
        if (!present) return LicenseSnapshot.Missing();
        if (record is null) return Unreadable();

        var reply = api.Validate(record.Key, record.InstanceId);
        if (reply.Offline)
        {
            if (IsActive(record.Status) && record.ValidatedAt <= now && now - record.ValidatedAt <= LicenseBuild.OfflineGrace)
            {
                var active = Active(record, "VelriFen Configurator is activated.", announce: false);
                return With(active, hint: "The license server could not be reached. It is checked again on the next start.");
            }
            return new LicenseSnapshot
            {
                FilePresent = true,
                Announce = startup,
                Message = "The license could not be checked for more than "
                    + LicenseBuild.OfflineGrace.TotalHours.ToString(CultureInfo.InvariantCulture)
                    + " hours. Connect to the internet, then open VelriFen Configurator again.",
            };
        }

        if (reply.Accepted && LemonLicense.IsOurProduct(reply.ProductName, reply.ProductId))
        {
            record.Status = reply.Status ?? "active";
            record.ExpiresAt = reply.ExpiresAt;
            record.ValidatedAt = now;
            Save(roots, record);
            return Active(record, "VelriFen Configurator is activated.", announce: false);
        }

        // A key for another product counts as refused, whatever its status.
        record.Status = !reply.Accepted && !string.IsNullOrWhiteSpace(reply.Status) ? reply.Status : "rejected";
        Save(roots, record);
        return With(Refused(record.Status, reply.Accepted ? null : reply.Error), announce: startup);
    }

    /// <summary>
    /// Activates a key on this PC. Only a key the server accepts for our product is written;
    /// anything else leaves license.json as it was.
    /// </summary>
    public static LicenseSnapshot Activate(SetupRoots roots, string key, DateTimeOffset now, ILicenseApi api)
    {
        var trimmed = (key ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return With(LicenseSnapshot.Missing(), message: "Enter a license key.");
        }
        var reply = api.Activate(trimmed, Product.Name + " on " + Environment.MachineName);
        if (reply.Offline)
        {
            return With(LicenseSnapshot.Missing(), message: "The license server could not be reached. Check the connection, then try again.");
        }
        if (!reply.Accepted)
        {
            return With(LicenseSnapshot.Missing(), message: string.IsNullOrWhiteSpace(reply.Error)
                ? "That license key was not accepted."
                : reply.Error!);
        }
        if (!LemonLicense.IsOurProduct(reply.ProductName, reply.ProductId))
        {
            return With(LicenseSnapshot.Missing(), message: "That license key is not for " + Product.Name + ".");
        }

        var record = new LicenseRecord
        {
            Product = Product.Name,
            Key = trimmed,
            InstanceId = reply.InstanceId ?? "",
            ProductId = reply.ProductId,
            ProductName = reply.ProductName,
            Status = reply.Status ?? "active",
            ExpiresAt = reply.ExpiresAt,
            ActivatedAt = now,
            ValidatedAt = now,
        };
        Save(roots, record);
        return Active(record, "VelriFen Configurator is activated on this PC.", announce: true);
    }

    /// <summary>
    /// Removes license.json first, then tells the server, so a failed call never keeps the local
    /// licence.
    /// </summary>
    public static LicenseSnapshot Deactivate(SetupRoots roots, ILicenseApi api)
    {
        var record = Load(roots, out var present);
        if (present)
        {
            File.Delete(FilePath(roots));
        }
        if (record is not null && record.Key.Length > 0 && record.InstanceId.Length > 0)
        {
            api.Deactivate(record.Key, record.InstanceId);
        }
        return LicenseSnapshot.Missing();
    }

    private static bool IsActive(string? status) =>
        string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);

    private static LicenseSnapshot Active(LicenseRecord record, string message, bool announce) => new()
    {
        Activated = true,
        FilePresent = true,
        Announce = announce,
        Message = message,
        PlanLabel = MergedKeys.PlanLabel(record.ProductId),
    };

    private static LicenseSnapshot Refused(string? status, string? error)
    {
        var ended = status is "expired" or "disabled";
        return new LicenseSnapshot
        {
            FilePresent = true,
            NeedsRenewal = ended,
            Message = ended ? LicenseBuild.EndedMessage(status!) : error ?? LicenseBuild.EndedMessage(status ?? ""),
            Hint = ended ? LicenseBuild.RenewUrl : "",
        };
    }

    private static LicenseSnapshot Unreadable() => new()
    {
        FilePresent = true,
        Message = "The license file could not be read. Enter the license key again.",
    };

    private static LicenseSnapshot With(LicenseSnapshot s, string? message = null, string? hint = null, bool? announce = null) => new()
    {
        Activated = s.Activated,
        FilePresent = s.FilePresent,
        NeedsRenewal = s.NeedsRenewal,
        PlanLabel = s.PlanLabel,
        Message = message ?? s.Message,
        Hint = hint ?? s.Hint,
        Announce = announce ?? s.Announce,
    };

    /// <summary>
    /// Null with present true for a file that is there but not a licence of ours.
    /// </summary>
    private static LicenseRecord? Load(SetupRoots roots, out bool present)
    {
        var path = FilePath(roots);
        present = File.Exists(path);
        if (!present) return null;
        try
        {
            var record = JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(path), Json);
            return record is not null && Product.IsLicenseProduct(record.Product) && record.Key.Length > 0 ? record : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void Save(SetupRoots roots, LicenseRecord record)
    {
        Directory.CreateDirectory(roots.CompanionDir);
        File.WriteAllText(FilePath(roots), JsonSerializer.Serialize(record, Json), new UTF8Encoding(false));
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>license.json; "product" is the label CompanionStore brings across from older names.</summary>
    private sealed class LicenseRecord
    {
        public string Product { get; set; } = "";
        public string Key { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public int? ProductId { get; set; }
        public string? ProductName { get; set; }
        public string? Status { get; set; }
        public string? ExpiresAt { get; set; }
        public DateTimeOffset ActivatedAt { get; set; }
        public DateTimeOffset ValidatedAt { get; set; }
    }
}
