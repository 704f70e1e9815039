namespace Selrelia.Server;

using Selrelia.Core.Licensing;

/// <summary>Options of the HTTP server (environment variables and command line).</summary>
public class ServerOptions
{
    public string DataDir { get; set; } = "data";               // database, publications, uploads
    public string Name { get; set; } = "Тестограф";             // shown in the white label
    public string[] Urls { get; set; } = ["http://0.0.0.0:5280"];

    /// <summary>Informational only: the package zip lying next to Testograf.exe is the client update source of truth; the server does not manage client packages.</summary>
    public string? ModulesDir { get; set; }
    public bool Lan { get; set; }                               // local network audience: no captcha, no IP signals
    /// <summary>Proxies whose X-Forwarded-For is trusted; everything else is taken directly.</summary>
    public string[] TrustedProxies { get; set; } = [];
    public string CaptchaProvider { get; set; } = "none";       // none | local | turnstile
    public string? TurnstileSiteKey { get; set; }
    public string? TurnstileSecret { get; set; }
    public string TurnstileVerifyUrl { get; set; } = "https://challenges.cloudflare.com/turnstile/v0/siteverify";
    public string CaptchaOnProviderFailure { get; set; } = "deny";  // deny | allow_limited
    public int CaptchaAdaptiveJoinsPerGroup { get; set; } = 80;
    public int CaptchaAdaptiveJoinsPerSession { get; set; } = 400;
    public string? PublicUrl { get; set; }
    /// <summary>
    /// 64 MiB is 67,108,864 bytes, and together with the attachment limit it sets Kestrel's request
    /// body limit.
    /// </summary>
    public long MaxPublicationBytes { get; set; } = 64 * 1024 * 1024;
    public long MaxAttachmentBytes { get; set; } = 10 * 1024 * 1024;
    public long MinFreeDiskBytes { get; set; } = 64 * 1024 * 1024;
    public int BotKeyDevices { get; set; } = 1;
    public string ServerVersion { get; set; } = "1.0.0";
    public string? BotDbPath { get; set; }                      // path to bot.db (WAL): bot key states
    public Func<LicenseState>? InstallationLicense { get; set; }

    public string? LicensePublicKeyPem { get; set; }
    public string? InstallationLicenseFile { get; set; }
    public int LeaseDays { get; set; } = 14;                    // server-signed lease of the bot key
    public int SubscriptionGraceDays { get; set; } = 3;         // the lease holds through grace, then the key dims on subscription
    public int IpFullMaxHours { get; set; } = 24;               // "IP got the full version" ceiling
    public string? LicenseSigningKeyFile { get; set; }          // only the store keeps the private key

    public bool EnableTestCaptchaHttp { get; set; }
    public HttpMessageHandler? CaptchaHttpHandler { get; set; }

    /// <summary>
    /// Every variable is read as TM_&lt;name&gt;. An empty value counts as unset and keeps the
    /// default.
    /// </summary>
    public static ServerOptions FromEnvironment()
    {
        var o = new ServerOptions();
        if (Env("DATA_DIR") is { } d) o.DataDir = d;
        if (Env("NAME") is { } n) o.Name = n;
        // URLS splits on ; or , and trims each entry. TRUSTED_PROXIES also splits on spaces but
        // does no trimming.
        if (Env("URLS") is { } u) o.Urls = u.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (Env("TRUSTED_PROXIES") is { } p) o.TrustedProxies = p.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // The provider name is lowercased, while CAPTCHA_ON_FAILURE is taken exactly as given.
        if (Env("CAPTCHA_PROVIDER") is { } cp) o.CaptchaProvider = cp.ToLowerInvariant();
        // Turnstile keys are always assigned, so an unset variable yields null.
        o.TurnstileSiteKey = Env("TURNSTILE_SITEKEY");
        o.TurnstileSecret = Env("TURNSTILE_SECRET");
        if (Env("CAPTCHA_ON_FAILURE") is { } cf) o.CaptchaOnProviderFailure = cf;
        o.PublicUrl = Env("PUBLIC_URL");
        // Only the exact strings 1 and true turn LAN mode on.
        o.Lan = Env("LAN") is "1" or "true";
        if (Env("LICENSE_FILE") is { } lf) o.InstallationLicenseFile = lf;
        // A missing public key file is ignored, and the key stays null.
        if (Env("LICENSE_PUBLIC_KEY_FILE") is { } lpk && File.Exists(lpk))
            o.LicensePublicKeyPem = File.ReadAllText(lpk);
        if (Env("LICENSE_SIGNING_KEY_FILE") is { } lsk) o.LicenseSigningKeyFile = lsk;
        if (Env("MODULES_DIR") is { } md) o.ModulesDir = md;
        if (Env("BOT_DB") is { } bd) o.BotDbPath = bd;
        // Unparsable numbers keep the default. Parsed ones are clamped, so BOT_KEY_DEVICES=50
        // becomes 20 and LEASE_DAYS=0 becomes 1.
        if (Env("BOT_KEY_DEVICES") is { } bk && int.TryParse(bk, out var bkN)) o.BotKeyDevices = Math.Clamp(bkN, 1, 20);
        if (Env("LEASE_DAYS") is { } ld && int.TryParse(ld, out var ldN)) o.LeaseDays = Math.Clamp(ldN, 1, 60);
        // Not clamped: 25 gives 26,214,400 bytes, and Build raises Kestrel's body limit to match.
        if (Env("MAX_ATTACHMENT_MB") is { } ma && long.TryParse(ma, out var maN)) o.MaxAttachmentBytes = maN * 1024 * 1024;
        return o;
    }

    internal static string? Env(string k)
    {
        var v = Environment.GetEnvironmentVariable("TM_" + k);
        return string.IsNullOrEmpty(v) ? null : v;
    }
}
