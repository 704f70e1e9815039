/*
 * Encodes, verifies and evaluates signed license tokens. Sign serializes the payload to JSON,
 * signs those exact bytes with ECDSA and SHA-256, and joins prefix, payload and signature with
 * dots in unpadded URL-safe Base64; Verify checks the signature over the decoded bytes before
 * parsing. Evaluate turns a token into a LicenseState: a missing or unverifiable token, a wrong
 * kind or a wrong machine falls back to Plans.Trial, and otherwise the status follows the current
 * time against NotBefore, ExpiresAt and the grace window. The public key comes from a given PEM
 * string or an embedded resource.
 */
using System.Security.Cryptography;
using System.Text;
using Selrelia.Core.Model;

namespace Selrelia.Core.Licensing;

/// Signed license token: ECDSA P-256 / SHA-256 over the payload JSON.
///
/// Wire format: "TMLIC1." + B64url(payload-json) + "." + B64url(signature),
/// where the signature is over the exact payload bytes (raw ECDSA P1363,
/// not DER).
public static class LicenseCodec
{
    public const string Prefix = "TMLIC1";

    /// <summary>
    /// Standard Base64 becomes URL-safe: padding is stripped, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Pads back to a multiple of 4: length 10 gets two '=', length 11 one, length 12 none; a
        // length of 4n+1 fails in FromBase64String.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    public static string Sign(LicensePayload p, ECDsa privateKey)
    {
        // The signature covers exactly these bytes, and Verify checks them before deserializing,
        // so JSON formatting never affects validity.
        byte[] payload = Encoding.UTF8.GetBytes(Json.Ser(p, false));
        byte[] sig = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        return Prefix + "." + B64(payload) + "." + B64(sig);
    }

    public static (LicensePayload? Payload, string? Error) Verify(string token, ECDsa publicKey)
    {
        try
        {
            // Whitespace around the token, such as a trailing newline in a file, is ignored.
            token = token.Trim();
            var parts = token.Split('.');
            // Exactly three dot-separated parts with the expected prefix are required.
            if (parts.Length != 3 || parts[0] != Prefix)
                return (null, Loc.S("Это не лицензионный файл Тестографа."));
            byte[] payload = UnB64(parts[1]);
            byte[] sig = UnB64(parts[2]);
            if (!publicKey.VerifyData(payload, sig, HashAlgorithmName.SHA256))
                return (null, Loc.S("Подпись недействительна: файл изменён или выдан другим издателем."));
            var p = Json.De<LicensePayload>(payload);
            // A JSON "null" payload is reported as damaged rather than returned.
            return p == null ? ((LicensePayload?)null, Loc.S("Лицензия повреждена.")) : (p, null);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or System.Text.Json.JsonException)
        {
            // Only decode, signature and JSON errors become an error result; other exceptions
            // propagate.
            return (null, Loc.S("Лицензия повреждена: ") + ex.Message);
        }
    }

    public static ECDsa LoadPublic(string pem)
    {
        // The caller owns and disposes the key; Evaluate does so with using.
        var ec = ECDsa.Create();
        ec.ImportFromPem(pem.AsSpan());
        return ec;
    }

    /// The issuer's public key, embedded as a resource.
    public static string EmbeddedPublicPem()
    {
        // The null-forgiving operator means a missing resource fails on the next line rather than
        // here.
        using var s = typeof(LicenseCodec).Assembly
            .GetManifestResourceStream("license-public.pem")!;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// expectKind: when non-null, a license signed by the right key but of a
    /// different kind is rejected.
    public static LicenseState Evaluate(string? token, string? publicPem = null,
        DateTime? now = null, string? expectKind = null, string? machineId = null)
    {
        // Defaults to the current UTC time; callers can pass a fixed time.
        now ??= DateTime.UtcNow;
        if (string.IsNullOrWhiteSpace(token))
            return new LicenseState { Status = LicenseStatus.Missing,
                Message = Loc.S("Ознакомительный режим: лицензия не установлена."), Effective = Plans.Trial };
        // The key is parsed again on every call.
        using var pub = LoadPublic(publicPem ?? EmbeddedPublicPem());
        var (p, err) = Verify(token, pub);
        if (p == null)
            return new LicenseState { Status = LicenseStatus.Invalid,
                Message = err ?? Loc.S("Лицензия недействительна."), Effective = Plans.Trial };
        // The kind is compared only when expectKind is given.
        if (expectKind != null && p.Kind != expectKind)
            return new LicenseState { Status = LicenseStatus.Invalid, Payload = p,
                Message = Loc.F("Лицензия другого типа ({0}), ожидается {1}.", new object[] { p.Kind, expectKind }),
                Effective = Plans.Trial };
        // The machine binding applies only when both the payload and the caller supply an id,
        // compared case-insensitively.
        if (p.MachineId != null && machineId != null
            && !string.Equals(p.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            return new LicenseState { Status = LicenseStatus.Invalid, Payload = p,
                Message = Loc.S("Лицензия выдана для другого компьютера. Ключ активации " +
                          "работает один раз; для переноса обратитесь к владельцу."),
                Effective = Plans.Trial };
        // Starts from the licensed limits; only the not-yet-valid and expired branches replace
        // them with trial.
        var s = new LicenseState { Payload = p, Effective = p.Limits };
        if (now < p.NotBefore)
        {
            s.Status = LicenseStatus.NotYetValid;
            s.Message = Loc.F("Лицензия начнёт действовать {0:d}.", new object[] { p.NotBefore.ToLocalTime() });
            s.Effective = Plans.Trial;   // not yet started → trial runs
            return s;
        }
        // Rounds up: 2.1 days left shows 3; after expiry it becomes zero or negative, with -1.5
        // giving -1.
        s.DaysLeft = (int)Math.Ceiling((p.ExpiresAt - now.Value).TotalDays);
        if (now <= p.ExpiresAt)
        {
            s.Status = LicenseStatus.Valid;
            s.Message = Loc.F("Лицензия действует до {0:d} (осталось {1} дн.).",
                new object[] { p.ExpiresAt.ToLocalTime(), s.DaysLeft });
        }
        else if (now <= p.ExpiresAt.AddDays(p.GraceDays))
        {
            // Example: expired two days ago with GraceDays 7 gives Grace, with 5 days reported as
            // left.
            s.Status = LicenseStatus.Grace;               // effective limits kept
            s.Message = Loc.F("Срок лицензии истёк {0:d}. Льготный период ещё " +
                        "{1} дн. — продлите лицензию.",
                        new object[] { p.ExpiresAt.ToLocalTime(),
                            (int)Math.Ceiling((p.ExpiresAt.AddDays(p.GraceDays) - now.Value).TotalDays) });
        }
        else
        {
            s.Status = LicenseStatus.Expired;
            s.Message = Loc.F("Срок лицензии истёк {0:d}. Проекты и выгрузка " +
                        "результатов доступны; создание экспортов, публикаций и сессий " +
                        "отключено до продления.", new object[] { p.ExpiresAt.ToLocalTime() });
            // Past the grace window the effective plan drops to trial, while the payload stays
            // attached.
            s.Effective = Plans.Trial;                     // hard features off
        }
        return s;
    }
}
