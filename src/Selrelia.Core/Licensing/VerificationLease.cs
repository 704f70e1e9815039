/*
 * Defines signed lease tokens, which bind a plan, a device and a module list to a time window, and
 * the server response that delivers them. LeaseCodec.Sign serializes a LeasePayload to UTF-8 JSON
 * and appends an ECDSA SHA-256 signature, with both parts in base64url without padding. Verify
 * reverses this and returns the payload only when the signature matches. Check adds device, clock
 * and expiry tests on top of Verify and reports the first failure as a Verdict.
 */
using System.Security.Cryptography;
using Selrelia.Core.Model;

namespace Selrelia.Core.Licensing;

/// <summary>Описание зашифрованного модуля.</summary>
public class ModuleInfo
{
    public string Id { get; set; } = "";
    public string Class { get; set; } = "player";
    public string Version { get; set; } = "";
    public string PlainSha256 { get; set; } = "";
    public long Size { get; set; }
}

public class LeasePayload
{
    public bool Trial { get; set; }
    public string KeyId { get; set; } = "";
    public string Device { get; set; } = "";
    public string Plan { get; set; } = "";
    public List<ModuleInfo> Modules { get; set; } = new();
    public DateTime IssuedAt { get; set; }
    public DateTime LeaseUntil { get; set; }
    public DateTime? SubscriptionEnd { get; set; }
}

public class LeaseResponse
{
    public bool Ok { get; set; }
    public string Code { get; set; } = "ok";
    public string Message { get; set; } = "";
    public string? License { get; set; }   // текст файла лицензии
    public string? Lease { get; set; }
    public DateTime ServerTime { get; set; }
    public DateTime? LeaseUntil { get; set; }
    public DateTime? SubscriptionEnd { get; set; }
    public int DevicesUsed { get; set; }
    public int DevicesMax { get; set; }
    public string? Plan { get; set; }
    public string? Licensee { get; set; }
    public Dictionary<string, string> ModuleKeys { get; set; } = new();
    public bool CanActivate { get; set; }
}

/// <summary>Токен lease: префикс TMLEASE1, затем полезная нагрузка и подпись ECDSA SHA-256 в base64url через точку.</summary>
public static class LeaseCodec
{
    public const string Prefix = "TMLEASE1";

    /// <summary>
    /// Base64url is standard base64 with the '=' padding stripped and '+' and '/' replaced by '-'
    /// and '_'.
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a length of 6 gets two '=' to reach 8, and a length of 8 gets
        // none, since (4 - 0) % 4 is 0.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    public static string Sign(LeasePayload p, ECDsa key)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(Json.Ser(p, false));
        // The signature covers the exact UTF-8 bytes embedded in the token, so Verify checks those
        // bytes without serializing again.
        return $"{Prefix}.{B64(bytes)}.{B64(key.SignData(bytes, HashAlgorithmName.SHA256))}";
    }

    public static LeasePayload? Verify(string token, ECDsa pub)
    {
        try
        {
            // A null token becomes empty, which splits into one part and fails the part-count
            // check.
            var parts = (token ?? "").Trim().Split('.');
            if (parts.Length != 3 || parts[0] != Prefix) return null;
            var bytes = UnB64(parts[1]);
            // JSON is parsed only after the signature verifies. Malformed base64, a bad signature
            // encoding or a JSON error all end in null instead of an exception.
            return pub.VerifyData(bytes, UnB64(parts[2]), HashAlgorithmName.SHA256) ? Json.De<LeasePayload>(bytes) : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or System.Text.Json.JsonException) { return null; }
    }

    public enum Verdict { Ok, Missing, Forged, WrongDevice, Expired, ClockBack }

    /// <summary>Все проверки сразу, в нужном порядке: подпись, устройство, откат часов, срок.
    /// lastSeen — последнее известное время; часы, отставшие от него больше чем на 10 минут, дают ClockBack.</summary>
    public static (Verdict verdict, LeasePayload? payload) Check(string token, string pubPem, string device,
        DateTime now, DateTime? lastSeen = null)
    {
        if (string.IsNullOrWhiteSpace(token)) return (Verdict.Missing, null);
        using var pub = LicenseCodec.LoadPublic(pubPem);
        var p = Verify(token, pub);
        if (p == null) return (Verdict.Forged, null);
        // Device ids compare case-insensitively. On this and the later failures the verified
        // payload is still returned, so callers can read its fields.
        if (!string.Equals(p.Device, device, StringComparison.OrdinalIgnoreCase)) return (Verdict.WrongDevice, p);
        // Example: with lastSeen at 12:00, a now of 11:55 passes, but 11:49 gives ClockBack. This
        // test runs before the expiry test, so a clock set far back yields ClockBack rather than
        // Ok.
        if (lastSeen != null && now < lastSeen.Value.AddMinutes(-10)) return (Verdict.ClockBack, p);
        // A now exactly equal to LeaseUntil still counts as Ok.
        return now > p.LeaseUntil ? (Verdict.Expired, p) : (Verdict.Ok, p);
    }
}
