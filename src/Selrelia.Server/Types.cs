/*
 * Defines the server's error type, which carries an HTTP-style status, an error code and an
 * optional retry delay. It also holds plain row classes mapped from database columns, and small
 * records that pair request identity with loaded rows. SessionRow parses its SettingsJson only
 * when Settings is first read and then keeps the parsed object. CachedPub bundles two Publication
 * objects with a media path-to-hash map.
 */
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;

namespace Selrelia.Server;

public class ApiException : Exception
{
    public int Status { get; }
    public string Code { get; }
    /// <summary>
    /// Null means no retry hint. The factory helpers below never set it, so only the full
    /// constructor supplies a value.
    /// </summary>
    public int? RetryAfter { get; }
    /// <summary><see cref="Db.Tx{T}"/> commits its transaction before rethrowing — what was
    /// written before the throw (the attempt just closed) is kept.</summary>
    public bool CommitFirst { get; init; }
    /// <summary>
    /// The message goes to the base Exception. Status and Code stay separate, so callers can report
    /// both.
    /// </summary>
    public ApiException(int status, string code, string message, int? retryAfter = null) : base(message)
    { Status = status; Code = code; RetryAfter = retryAfter; }
    /// <summary>
    /// Each helper fixes the status: BadReq gives 400, Conflict gives 409, and NotFound gives 404
    /// with the fixed code "not_found".
    /// </summary>
    public static ApiException BadReq(string code, string message) => new(400, code, message);
    public static ApiException Conflict(string code, string message) => new(409, code, message);
    public static ApiException NotFound(string message) => new(404, "not_found", message);
}

// ───────────── DB rows (snake ↔ Pascal via Dapper inference) ─────────────

public class SessionRow
{
    public string Id { get; set; } = "";
    public string OrgId { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string PublicationId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string State { get; set; } = "";
    public string SettingsJson { get; set; } = "{}";
    public string Seed { get; set; } = "";
    public string? GroupName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? OpenedAt { get; set; }
    public DateTime? EntryClosedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public long ResultsReleased { get; set; }
    public string? TournamentState { get; set; }
    public long TournamentPublished { get; set; }
    public DateTime? TournamentStartedAt { get; set; }
    public DateTime? IpFullUntil { get; set; }
    /// <summary>
    /// Backing cache for Settings. Once it is filled, later changes to SettingsJson on the same
    /// instance are not reflected.
    /// </summary>
    SessionSettings? _s;
    /// <summary>
    /// Parses on the first read only. If Json.De yields null, a default SessionSettings is created
    /// and cached in its place.
    /// </summary>
    public SessionSettings Settings => _s ??= Json.De<SessionSettings>(SettingsJson) ?? new();
}

public class UserRow
{
    public string Id { get; set; } = "";
    public string? OrgId { get; set; }
    public string Login { get; set; } = "";
    public string Role { get; set; } = "";
    public string PassHash { get; set; } = "";
    public string? DisplayName { get; set; }
    public long Disabled { get; set; }
}

public class PartRow
{
    public string Id { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Ident { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Nickname { get; set; }
    public string? Code { get; set; }
    public string? InviteId { get; set; }
    public long Registered { get; set; }
    public long ExtraAttempts { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? IpGroup { get; set; }
}

public class AttRow
{
    public string Id { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string ParticipantId { get; set; } = "";
    public int Number { get; set; }
    public string State { get; set; } = "";
    public string VariantJson { get; set; } = "{}";
    public DateTime StartedAt { get; set; }
    public DateTime? DeadlineAt { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public string? Reason { get; set; }
    public long Rev { get; set; }
    public string? VoidReason { get; set; }
    public string? SubmitId { get; set; }
    public double Earned { get; set; }
    public double Max { get; set; }
    public long Pending { get; set; }
}

public class PubRow
{
    public string Id { get; set; } = "";
    public string OrgId { get; set; } = "";
    public string? ProjectId { get; set; }
    public int VersionNo { get; set; }
    public string Title { get; set; } = null!;
    public string? Notes { get; set; }
    public string Hash { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public long Size { get; set; }
}

// ───────────── request contexts ─────────────

public record UserCtx(string Id, string Login, string Role, string? OrgId, string? Display);
/// <summary>
/// Pairs a participant row with the session row it belongs to, so handlers get both from one value.
/// </summary>
public record PartCtx(PartRow P, SessionRow S);

/// <summary>
/// Fields are public and start as null-forgiving placeholders. Full and Student must be assigned
/// before anything reads them.
/// </summary>
public sealed class CachedPub
{
    public Publication Full = null!;
    public Publication Student = null!;
    public Dictionary<string, string> MediaHashes = new();   // item-media original path → blob hash
}
