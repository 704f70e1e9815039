/*
 * Request and response shapes for joining a session, polling play state, loading and saving an
 * attempt, submitting, and reading the result, plus the input-signal aggregate. They hold no
 * logic; their rules live in their defaults. Most strings and nested objects start as empty
 * values, so a field that is never set reads as empty rather than null, while optional data stays
 * nullable. ServerTime fields are stamped with UTC when an object is constructed.
 */
using System;
using System.Collections.Generic;
using Selrelia.Core.Model;

namespace Selrelia.Core.Protocol
{
    /// <summary>
    /// No defaults here: any credential the client leaves out stays null.
    /// </summary>
    public class JoinRequest
    {
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string ParticipantCode { get; set; }
        public string InviteToken { get; set; }
        public string ClientKey { get; set; }
        public string CaptchaPass { get; set; }
    }

    public class JoinResponse
    {
        public string Token { get; set; } = "";
        public string ParticipantId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool Registered { get; set; }
        public SessionPublic Session { get; set; } = new SessionPublic();
    }

    /// <summary>What a joined client polls: the session state and its own progress.</summary>
    public class PlayState
    {
        public string SessionState { get; set; } = "";
        public string TournamentState { get; set; }
        public DateTime ServerTime { get; set; } = DateTime.UtcNow;
        public DateTime? LeaseUntil { get; set; }

        public string AttemptId { get; set; }
        public string AttemptState { get; set; }
        public int AttemptsUsed { get; set; }
        public int AttemptsAllowed { get; set; }
        public string DisplayName { get; set; } = "";
        public DateTime? DeadlineAt { get; set; }
        public bool CanStart { get; set; }
        public string Message { get; set; }
        public int WaitingCount { get; set; }
        public int Registered { get; set; }
        public bool ResultsAvailable { get; set; }
    }

    /// <summary>
    /// One request populates the whole attempt. Settings that change what the client
    /// shows and how it reacts travel with the attempt.
    /// </summary>
    public class AttemptPayload
    {
        public string AttemptId { get; set; } = "";
        public int Number { get; set; }
        public string State { get; set; } = "";
        public DateTime StartedAt { get; set; }
        public DateTime? DeadlineAt { get; set; }
        public DateTime? LeaseUntil { get; set; }
        public long Rev { get; set; }
        /// <summary>
        /// Publication, Variant, MediaHashes and Answers are created empty, so code reading a
        /// payload needs no null checks on them; InputSettings alone starts null.
        /// </summary>
        public Publication Publication { get; set; } = new Publication();
        public Dictionary<string, string> MediaHashes { get; set; } = new Dictionary<string, string>();
        public Variant Variant { get; set; } = new Variant();
        public Dictionary<string, AnswerData> Answers { get; set; } = new Dictionary<string, AnswerData>();
        public DateTime ServerTime { get; set; } = DateTime.UtcNow;
        public bool Practice { get; set; }
        /// <summary>
        /// Defaults to "free", the same default as SessionSettings.Navigation.
        /// </summary>
        public string Navigation { get; set; } = "free";
        public bool InputSignals { get; set; }
        public InputSignalSettings InputSettings { get; set; }
        public bool StrictMode { get; set; }
        public string SessionState { get; set; } = "";
    }

    public class SaveAnswersRequest
    {
        /// <summary>
        /// Rev in AttemptPayload, BaseRev here and Rev in SaveAnswersResponse share the long type,
        /// so a revision the client received can be sent back unchanged.
        /// </summary>
        public long BaseRev { get; set; }
        public List<AnswerData> Answers { get; set; } = new List<AnswerData>();
    }

    public class SaveAnswersResponse
    {
        public long Rev { get; set; }
        /// <summary>
        /// Accepted and Stale start as empty lists, so a response that names nothing in either
        /// still carries both.
        /// </summary>
        public List<string> Accepted { get; set; } = new List<string>();
        public List<string> Stale { get; set; } = new List<string>();
        public string State { get; set; } = "";
        public DateTime? LeaseUntil { get; set; }
        public DateTime? DeadlineAt { get; set; }
        public string SessionState { get; set; } = "";
        public DateTime ServerTime { get; set; } = DateTime.UtcNow;
    }

    public class SubmitRequest
    {
        public string ClientSubmitId { get; set; }
    }

    /// <summary>
    /// What the participant sees after the attempt is locked. Explanations and
    /// correct keys obey the session "results" setting on the server; a participant
    /// never sees them while the release rule (immediate / at a time) says "later".
    /// </summary>
    public class AttemptResultView
    {
        public string AttemptId { get; set; } = "";
        /// <summary>submitted | expired</summary>
        public string State { get; set; } = "";
        public string Message { get; set; } = "";
        public bool Released { get; set; }
        public GradeResult Grade { get; set; }
        public bool Incomplete { get; set; }
        /// <summary>
        /// Explanations, CorrectKeys and Comments default to null rather than empty, so an absent
        /// dictionary can be told apart from an empty one; Grade is likewise null until set.
        /// </summary>
        public Dictionary<string, string> Explanations { get; set; }
        public Dictionary<string, List<string>> CorrectKeys { get; set; }
        /// <summary>
        /// Breakdown stays on unless something turns it off.
        /// </summary>
        public bool Breakdown { get; set; } = true;
        public Dictionary<string, string> Comments { get; set; }
        public int DurationSec { get; set; }
    }

    /// <summary>
    /// Input/attention signals. Aggregates only, never keystrokes.
    /// Off unless the session asks.
    /// </summary>
    public class InputSignalBatch
    {
        public int RapidBursts { get; set; }
        public int MaxBurst { get; set; }
        public int Clicks { get; set; }
        /// <summary>
        /// This is nullable because InputAggregator.Cv returns null below three intervals or for a
        /// non-positive mean; IntervalSamples gives the count it was computed from.
        /// </summary>
        public double? IntervalCv { get; set; }
        public int IntervalSamples { get; set; }
        public int FocusLosses { get; set; }
        /// <summary>
        /// InputAggregator.Snapshot rounds both to whole seconds; the focus figure includes a loss
        /// still in progress at snapshot time.
        /// </summary>
        public double FocusLostSeconds { get; set; }
        public double IdleSecondsMax { get; set; }
        /// <summary>Question currently shown, if any — attributes the signal.</summary>
        public string QuestionId { get; set; }
    }
}
