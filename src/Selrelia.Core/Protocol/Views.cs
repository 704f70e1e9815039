/*
 * Plain data shapes for a session and its surroundings: what is visible before joining,
 * leaderboard rows, signals, login, session creation, invites, audit entries and error replies.
 * String properties with an initializer start as an empty string, while those without one stay
 * null until set.
 */
using System;

namespace Selrelia.Core.Protocol
{
    /// <summary>What anyone with the code sees of a session before joining.</summary>
    public class SessionPublic
    {
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string State { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Admission { get; set; } = "";
        public SessionSettings Settings { get; set; } = new SessionSettings();
        /// <summary>
        /// No initializer here, unlike most neighbours, so Notice is null unless it is assigned.
        /// </summary>
        public DataNotice Notice { get; set; }
        public string ProjectTitle { get; set; } = "";
        public string Description { get; set; } = "";
        public string Instructions { get; set; } = "";
        public int Questions { get; set; }
        public bool CaptchaRequired { get; set; }
        public string ServerName { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public class BoardRow
    {
        /// <summary>
        /// Place and the other row values are carried as given; nothing in this class computes or
        /// orders them.
        /// </summary>
        public int Place { get; set; }
        public string Name { get; set; } = "";
        public string ParticipantId { get; set; } = "";
        public double Score { get; set; }
        public double Max { get; set; }
        public int DurationSec { get; set; }
        public string Status { get; set; } = "";
        public bool Provisional { get; set; }
    }

    public class SignalView
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Severity { get; set; } = "";
        public string Summary { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public bool Resolved { get; set; }
        /// <summary>
        /// ResolvedBy, AttemptId and ParticipantId have no initializer and stay null when not set.
        /// </summary>
        public string ResolvedBy { get; set; }
        public string AttemptId { get; set; }
        public string ParticipantId { get; set; }
    }

    public class LoginResponse
    {
        public string Token { get; set; } = "";
        public string Login { get; set; } = "";
        public string Role { get; set; } = "";
        /// <summary>
        /// OrgId and OrgName may be null; the other strings in this reply default to empty.
        /// </summary>
        public string OrgId { get; set; }
        public string OrgName { get; set; }
        public string DisplayName { get; set; } = "";
    }

    public class SessionCreate
    {
        public string PublicationId { get; set; } = "";
        /// <summary>
        /// Title and Group are optional and stay null unless given; Settings always starts as a
        /// fresh object.
        /// </summary>
        public string Title { get; set; }
        public string Group { get; set; }
        public SessionSettings Settings { get; set; } = new SessionSettings();
    }

    public class InviteView
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public string State { get; set; } = "";
        /// <summary>Only in the answer to create: the server keeps a hash.</summary>
        public string Token { get; set; }
        public int Uses { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class AuditView
    {
        public long Id { get; set; }
        public DateTime At { get; set; }
        public string Actor { get; set; } = "";
        public string Action { get; set; } = "";
        public string Detail { get; set; }
    }

    public class ApiError
    {
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>
        /// Null when the error carries no retry delay.
        /// </summary>
        public int? RetryAfter { get; set; }
    }
}
