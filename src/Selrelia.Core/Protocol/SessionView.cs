/*
 * Views and small requests exchanged about sessions: the session summary, the login pair, the
 * scoreboard, participant and attempt rows, address groups and the review screen. They carry no
 * logic. Collections and most strings are created empty, so a consumer can iterate or print them
 * without null checks, while optional details stay nullable.
 */
using System;
using Selrelia.Core.Model;

namespace Selrelia.Core.Protocol
{
    /// <summary>Protocol view of a session.</summary>
    public class SessionView
    {
        public string Id { get; set; } = "";
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string State { get; set; } = "";
        public string PublicationId { get; set; } = "";
        public string PublicationHash { get; set; } = "";
        public string ProjectId { get; set; } = "";
        /// <summary>
        /// Starts as a default SessionSettings, so a view whose settings are never set carries the
        /// stock defaults rather than null.
        /// </summary>
        public SessionSettings Settings { get; set; } = new SessionSettings();
        public string Group { get; set; }
        public string TournamentState { get; set; }
        public bool TournamentPublished { get; set; }
        public bool ResultsReleased { get; set; }
        public int VersionNo { get; set; }
        public DateTime CreatedAt { get; set; }
        public int Participants { get; set; }
        public int ActiveAttempts { get; set; }
        public int Submitted { get; set; }
        public int Voided { get; set; }
        /// <summary>
        /// Kept as a string, not a DateTime, and null by default.
        /// </summary>
        public string IpFullUntil { get; set; }
    }

    public class LoginRequest
    {
        public string Login { get; set; } = "";
        /// <summary>
        /// Login and Password default to empty strings, not null.
        /// </summary>
        public string Password { get; set; } = "";
    }

    /// <summary>Scoreboard of a session: counts and ranked rows.</summary>
    public class Board
    {
        public string Title { get; set; } = "";
        public bool Published { get; set; }
        /// <summary>
        /// Published and Provisional are independent flags; the type allows any combination of the
        /// two.
        /// </summary>
        public bool Provisional { get; set; }
        public int Registered { get; set; }
        public int Finished { get; set; }
        public int Running { get; set; }
        public string State { get; set; } = "";
        public System.Collections.Generic.List<BoardRow> Rows { get; set; } = new System.Collections.Generic.List<BoardRow>();
        public string Note { get; set; } = "";
    }

    public class ParticipantView
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Nickname { get; set; }
        public string Code { get; set; }
        public int Attempts { get; set; }
        /// <summary>
        /// ExtraAttempts is kept apart from Attempts; this type does not add them together.
        /// </summary>
        public int ExtraAttempts { get; set; }
        public bool Registered { get; set; }
        public DateTime CreatedAt { get; set; }
        public string InviteLabel { get; set; }
    }

    public class AttemptListItem
    {
        public string Id { get; set; } = "";
        public string ParticipantId { get; set; } = "";
        public string Participant { get; set; } = "";
        public int Number { get; set; }
        public string State { get; set; } = "";
        public string Reason { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? SubmittedAt { get; set; }
        /// <summary>
        /// Earned and Max are raw points rather than a percentage; Pending sits beside them as a
        /// separate flag.
        /// </summary>
        public double Earned { get; set; }
        public double Max { get; set; }
        public bool Pending { get; set; }
    }

    public class IpGroupView
    {
        public string Label { get; set; } = "";
        public int Participants { get; set; }
        public int Attempts { get; set; }
        public int Starts { get; set; }
        public int Submits { get; set; }
        public int Registrations { get; set; }
        public int Joins { get; set; }
        /// <summary>
        /// SessionSettings holds IpParticipantThreshold and IpWindowMinutes; this view reports
        /// WindowMinutes and the OverThreshold flag but not the threshold value itself.
        /// </summary>
        public int WindowMinutes { get; set; }
        public bool OverThreshold { get; set; }
        /// <summary>Present only while full addresses are temporarily allowed (by a human).</summary>
        public string FullIp { get; set; }
        public System.Collections.Generic.List<string> ParticipantIds { get; set; } = new System.Collections.Generic.List<string>();
    }

    public class ReviewView
    {
        /// <summary>
        /// The two flags travel with the lists, so an empty list can be read together with whether
        /// that kind of signal was switched on.
        /// </summary>
        public bool IpSignalsEnabled { get; set; }
        public bool InputSignalsEnabled { get; set; }
        public System.Collections.Generic.List<SignalView> Signals { get; set; } = new System.Collections.Generic.List<SignalView>();
        public System.Collections.Generic.List<IpGroupView> IpGroups { get; set; } = new System.Collections.Generic.List<IpGroupView>();
        public string Limits { get; set; } = "";
    }
}
