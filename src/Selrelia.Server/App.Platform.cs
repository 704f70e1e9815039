/*
 * Owner-only admin operations on the App partial class, plus declarations for bot licenses and two
 * plain data classes. The license operation evaluates an organisation's token before storing it.
 * The IP operation grants or withdraws a time-limited full-IP allowance on a session. Each
 * operation checks the owner first, opens one connection, and writes its audit entry on that same
 * connection after the update.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Dapper;
using Selrelia.Core;
using Selrelia.Core.Licensing;

namespace Selrelia.Server;

public partial class App
{
    // ------------------------------------------------------ лицензии орг

    public void SetOrgLicense(UserCtx owner, string orgId, string token)
    {
        RequireOwner(owner);
        // Only an Invalid status is rejected, so tokens with any other status are still stored;
        // the evaluation message is kept for the audit entry.
        var st = LicenseCodec.Evaluate(token, Opt.LicensePublicKeyPem, Now(), "hosting");
        if (st.Status == LicenseStatus.Invalid)
            throw new ApiException(400, "bad_license", st.Message);
        using var conn = Db.Open();
        // The token is stored trimmed, but it was evaluated as given.
        conn.Execute("UPDATE orgs SET license_token=@t WHERE id=@o", new { t = token.Trim(), o = orgId });
        Audit(conn, orgId, null, owner.Login, "org.license", st.Message);
    }

    public void AllowFullIp(UserCtx owner, string sessionId, int hours)
    {
        RequireOwner(owner);
        // Negative input becomes 0 and anything above the configured maximum is cut to it; for
        // example, a request for 500 hours with a maximum of 72 stores 72.
        hours = Math.Clamp(hours, 0, Opt.IpFullMaxHours);
        using var conn = Db.Open();
        conn.Execute("UPDATE sessions SET ip_full_until=@u WHERE id=@i",
            new { u = hours > 0 ? (DateTime?)Now().AddHours(hours) : null, i = sessionId });
        // Zero hours clears the deadline and also deletes the session's existing ip_full rows, so
        // the allowance ends at once instead of lapsing.
        if (hours == 0) conn.Execute("DELETE FROM ip_full WHERE session_id=@i", new { i = sessionId });
        Audit(conn, null, sessionId, owner.Login, "ip_full.allow", $"{hours} ч");
    }

    // ------------------------------------------------- лицензии ботов

    static readonly TimeSpan LeaseWindow = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan TransferWindow = TimeSpan.FromDays(30);
    /// <summary>
    /// Matches keys that start with TGR1 followed by exactly 32 characters from the base32
    /// alphabet, A–Z and 2–7.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex BotKeyRx =
        new(@"^TGR1[A-Z2-7]{32}$");

    class BotLic
    {
        public string? Plan { get; set; }
        public double Expires { get; set; }
        public long Revoked { get; set; }
        public string? Product { get; set; }
        public string Key { get; set; } = "";
    }
}

public class ModuleMeta
{
    public string Id { get; set; } = ""; public string Class { get; set; } = "player";
    public string Version { get; set; } = ""; public string Key { get; set; } = "";
    public long Size { get; set; } public string PlainSha256 { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public class ActivationKeyRow
{
    public string Id { get; set; } = ""; public string KeyHash { get; set; } = "";
    public string Kind { get; set; } = ""; public string Plan { get; set; } = "";
    public string Licensee { get; set; } = ""; public string State { get; set; } = "new";
    public int MaxDevices { get; set; } = 1; public int Days { get; set; }
    public string? MachineId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UsedAt { get; set; }
    public string? Token { get; set; }
    public string? Note { get; set; }
    public DateTime? ExpiresAt { get; set; }
}
