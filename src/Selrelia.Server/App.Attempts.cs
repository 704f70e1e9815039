/*
 * Runs a participant's attempt from start to close: starting or resuming an attempt, reading it,
 * saving answers, submitting, and closing attempts whose deadline or session has ended. Each
 * changing path runs inside Db.Tx and reads the stored rows again before acting. EnsureWritable is
 * the shared gate: it rejects closed attempts, and when the session is finished or the deadline
 * has passed it calls FinalizeAttempt and then throws with CommitFirst set. FinalizeAttempt grades
 * an attempt and closes it, and does nothing if the attempt is no longer active. IP recording and
 * hub notifications happen after the transaction, on a separate connection.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Selrelia.Core.Engine;
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;

namespace Selrelia.Server;

public partial class App
{
    /// <summary>
    /// Returns the participant's active attempt if one exists, and otherwise creates a new one
    /// after checking the invite, the attempt limit and CanStart.
    /// </summary>
    public AttemptPayload StartAttempt(PartCtx ctx, IPAddress ip)
    {
        var s = ctx.S; var p = ctx.P;
        // Allows 20 starts per participant per minute; retry is passed back with the 429.
        if (!Limiter.Allow("start:" + p.Id, 20, TimeSpan.FromMinutes(1), out var retry))
            throw new ApiException(429, "rate_limited", "Слишком частые запросы старта.", retry);
        CheckDisk();
        var payload = Db.Tx((c, t) =>
        {
            var ss = c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i", new { i = s.Id }, t);
            var set = ss.Settings;
            var atts = c.Query<AttRow>("SELECT * FROM attempts WHERE participant_id=@p ORDER BY number", new { p = p.Id }, t).ToList();
            var active = atts.FirstOrDefault(a => a.State == "active");
            if (active != null)
            {
                // A resumed attempt still passes the gate, so an overdue or host-closed attempt is
                // finalized here and an error is thrown instead of a payload.
                EnsureWritable(c, t, active, ss, forWrite: false);
                return BuildPayload(c, t, ss, active);
            }
            var part = c.QueryFirst<PartRow>("SELECT * FROM participants WHERE id=@i", new { i = p.Id }, t);
            // A missing invite row yields null, which is not "active", so it is rejected the same
            // way as a revoked invite.
            if (part.InviteId != null && c.ExecuteScalar<string>("SELECT state FROM invites WHERE id=@i", new { i = part.InviteId }, t) != "active")
                throw new ApiException(403, "invite_revoked", "Приглашение отозвано преподавателем.");
            // Voided attempts do not count toward the limit. For example, with MaxAttempts 2,
            // ExtraAttempts 1 and attempts in states submitted and voided, used is 1 and max is 3.
            var used = atts.Count(a => a.State != "voided");
            var max = set.MaxAttempts + part.ExtraAttempts;
            var (ok, why) = CanStart(ss, part, used, (int)max, hasActive: false);
            if (!ok)
            {
                // Picks the error code in priority order: finished session, closed entry,
                // exhausted attempts, tournament not running, then a generic code. Only
                // not_started returns 425.
                var code = ss.State == "finished" ? "session_closed" : ss.State == "entry_closed" ? "entry_closed" :
                    used >= max ? "attempts_exhausted" : set.Mode == "tournament" && ss.TournamentState != "running" ? "not_started" : "cannot_start";
                throw new ApiException(code == "not_started" ? 425 : 403, code, why ?? "Начать нельзя.");
            }
            var pub = GetPub(ss.PublicationId);
            var attemptSeed = Ids.Long();
            // Tournament mode passes the session's shared seed as the first seed. Other modes pass
            // the per-attempt seed in both positions.
            var seed = set.Mode == "tournament" ? ss.Seed : attemptSeed;
            Variant variant;
            try { variant = VariantBuilder.Build(pub.Full, seed, attemptSeed); }
            catch (SelectionException e) { throw new ApiException(500, "selection_failed", "Не удалось собрать набор вопросов: " + e.Message); }
            var now = Now();
            DateTime? dl = null;
            if (set.DurationMinutes != null) dl = now.AddMinutes((double)set.DurationMinutes);
            // The deadline is the earlier of start plus duration and the session deadline. For
            // example, starting at 10:00 with 45 minutes gives 10:45, and a session deadline of
            // 10:30 lowers it to 10:30. If neither is set, the attempt has no deadline.
            if (set.DeadlineAt != null && (dl == null || set.DeadlineAt < dl)) dl = set.DeadlineAt;
            // Numbers continue from the highest existing number, including voided attempts, so a
            // number is never reused.
            var number = atts.Count == 0 ? 0 : atts.Max(a => a.Number);
            var aid = Ids.Long();
            c.Execute("INSERT INTO attempts(id,session_id,participant_id,number,state,variant_json,started_at,deadline_at,rev) VALUES(@i,@s,@p,@n,'active',@v,@t,@d,0)",
                      new { i = aid, s = ss.Id, p = p.Id, n = number + 1, v = Json.Ser(variant), t = now, d = dl }, t);
            Audit(c, ss.OrgId, ss.Id, "participant", "attempt.start", $"{aid} #{number + 1}", t);
            // Reads the inserted row again so the payload carries exactly what was stored.
            var att = c.QueryFirst<AttRow>("SELECT * FROM attempts WHERE id=@i", new { i = aid }, t);
            return BuildPayload(c, t, ss, att);
        });
        // Runs only after the transaction has returned, on its own connection.
        using (var c = Db.Open()) RecordIp(c, s, p.Id, payload.AttemptId, "start", ip);
        Hub.Publish(s.Id, "attempt", new { a = "start" });
        return payload;
    }

    /// <summary>
    /// Practice sessions with immediate feedback receive the full publication, and every other case
    /// receives the student version. LeaseUntil is set only in strict mode.
    /// </summary>
    private AttemptPayload BuildPayload(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? t, SessionRow s, AttRow a)
    {
        var pub = GetPub(s.PublicationId);
        var set = s.Settings;
        var now = Now();
        var practice = set.Mode == "practice";
        return new AttemptPayload
        {
            AttemptId = a.Id,
            Number = a.Number,
            State = a.State,
            Publication = practice && set.Feedback == "immediate" ? pub.Full : pub.Student,
            MediaHashes = pub.MediaHashes,
            Variant = Json.De<Variant>(a.VariantJson),
            Answers = LoadAnswers(c, a.Id, t),
            StartedAt = a.StartedAt,
            DeadlineAt = a.DeadlineAt,
            ServerTime = now,
            LeaseUntil = set.StrictMode ? now.AddSeconds(set.LeaseSeconds) : null,
            Rev = a.Rev,
            Practice = practice,
            Navigation = set.Navigation,
            InputSignals = set.Input.Enabled,
            InputSettings = set.Input.Enabled ? set.Input : null,
            StrictMode = set.StrictMode,
            SessionState = s.State
        };
    }

    public AttemptPayload GetCurrentAttempt(PartCtx ctx)
    {
        using var c = Db.Open();
        // Closes this session's overdue attempts first, so the query below sees them as already
        // closed.
        ExpireOverdue(c, ctx.S.Id);
        var s = c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i", new { i = ctx.S.Id });
        // Prefers the active attempt and otherwise takes the highest-numbered one.
        var a = c.QueryFirstOrDefault<AttRow>("SELECT * FROM attempts WHERE participant_id=@p ORDER BY CASE state WHEN 'active' THEN 0 ELSE 1 END, number DESC LIMIT 1", new { p = ctx.P.Id });
        if (a == null) throw new ApiException(404, "no_attempt", "Попытка ещё не начата.");
        if (a.State == "active") EnsureWritable(c, null, a, s, forWrite: false);
        a = c.QueryFirst<AttRow>("SELECT * FROM attempts WHERE id=@i", new { i = a.Id });
        // A closed attempt gets a reduced payload without publication, variant or answers.
        if (a.State != "active")
            return new AttemptPayload
            {
                AttemptId = a.Id, Number = a.Number, State = a.State, StartedAt = a.StartedAt,
                ServerTime = Now(), Rev = a.Rev, SessionState = s.State
            };
        return BuildPayload(c, null, s, a);
    }

    /// <summary>
    /// Checks run in a fixed order: the attempt is already closed, then the session is finished,
    /// then the deadline has passed. The last two finalize the attempt before throwing.
    /// </summary>
    private void EnsureWritable(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? t, AttRow a, SessionRow s, bool forWrite)
    {
        if (a.State != "active")
            throw new ApiException(409, "attempt_closed", a.State == "voided" ? "Результат аннулирован преподавателем." :
                a.Reason == "closed_by_host" ? "Преподаватель завершил работу. Принятые ответы сохранены." :
                a.Reason == "expired" ? "Время вышло. Принятые ответы сохранены." : "Попытка уже сдана.");
        if (s.State == "finished")
        {
            FinalizeAttempt(c, t, a.Id, "submitted", "closed_by_host");
            throw new ApiException(409, "session_closed", "Сессия завершена преподавателем. Принятые ответы сохранены.") { CommitFirst = true };
        }
        // Allows 3 seconds of grace. With a deadline of 10:30:00, a request at 10:30:02 passes and
        // one at 10:30:04 finalizes the attempt as expired.
        if (a.DeadlineAt != null && Now() > a.DeadlineAt.Value.AddSeconds(3))
        {
            FinalizeAttempt(c, t, a.Id, "submitted", "expired");
            throw new ApiException(409, "time_over", "Время вышло. Принятые ответы сохранены.") { CommitFirst = true };
        }
    }

    private void ExpireOverdue(Microsoft.Data.Sqlite.SqliteConnection c, string sessionId)
    {
        // Collects the ids outside the transaction. FinalizeAttempt skips any that another path
        // has closed in the meantime.
        var due = c.Query<string>("SELECT id FROM attempts WHERE session_id=@s AND state='active' AND deadline_at IS NOT NULL AND deadline_at<@t",
                                  new { s = sessionId, t = Now().AddSeconds(-3) }).ToList();
        if (due.Count == 0) return;
        Db.Tx((c2, t) =>
        {
            foreach (var id in due) FinalizeAttempt(c2, t, id, "submitted", "expired");
            return 0;
        });
    }

    /// <summary>
    /// Does the same sweep across all sessions. It returns the number of candidates found, which
    /// can be more than the number actually changed.
    /// </summary>
    public int SweepExpired()
    {
        using var c = Db.Open();
        var due = c.Query<string>("SELECT id FROM attempts WHERE state='active' AND deadline_at IS NOT NULL AND deadline_at<@t",
                                  new { t = Now().AddSeconds(-3) }).ToList();
        if (due.Count > 0) Db.Tx((c2, t) => { foreach (var id in due) FinalizeAttempt(c2, t, id, "submitted", "expired"); return 0; });
        return due.Count;
    }

    public SaveAnswersResponse SaveAnswers(PartCtx ctx, SaveAnswersRequest req)
    {
        // Caps a request at 500 answers.
        if (req.Answers.Count > 500) throw new ApiException(413, "too_large", "Слишком много ответов в одном запросе.");
        string? aid;
        using (var c0 = Db.Open())
            aid = c0.ExecuteScalar<string>("SELECT id FROM attempts WHERE participant_id=@p AND state='active' LIMIT 1", new { p = ctx.P.Id });
        if (aid != null && !Limiter.Allow("save:" + aid, 300, TimeSpan.FromMinutes(1), out var retry))
            throw new ApiException(429, "rate_limited", "Слишком частое сохранение.", retry);
        CheckDisk();
        return Db.Tx((c, t) =>
        {
            var s = c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i", new { i = ctx.S.Id }, t);
            var a = c.QueryFirstOrDefault<AttRow>("SELECT * FROM attempts WHERE participant_id=@p AND state='active'", new { p = ctx.P.Id }, t);
            if (a == null)
            {
                var x = c.QueryFirstOrDefault<AttRow>("SELECT * FROM attempts WHERE participant_id=@p ORDER BY number DESC", new { p = ctx.P.Id }, t);
                // If the latest attempt is closed, the gate throws attempt_closed with a
                // reason-specific message. The 404 is only reached when the participant has no
                // attempts at all.
                if (x != null) EnsureWritable(c, t, x, s, true);
                throw new ApiException(404, "no_attempt", "Активной попытки нет.");
            }
            EnsureWritable(c, t, a, s, true);
            var v = Json.De<Variant>(a.VariantJson);
            var pub = GetPub(s.PublicationId);
            var resp = new SaveAnswersResponse();
            // Only attachments already stored for this attempt may be referenced.
            var validAtt = c.Query<string>("SELECT id FROM attachments WHERE attempt_id=@a", new { a = a.Id }, t).ToHashSet();
            foreach (var ad in req.Answers)
            {
                var item = v.Item(ad.QuestionId);
                var q = pub.Full.Project.Q(ad.QuestionId);
                // Answers for questions outside the variant or the publication are reported as
                // stale, not rejected.
                if (item == null || q == null) { resp.Stale.Add(ad.QuestionId); continue; }
                var clean = SanitizeAnswer(q, item, ad, validAtt);
                // The upsert overwrites only when the incoming seq is greater. If the stored seq
                // is 5, an incoming 5 or 4 affects 0 rows and is marked stale, while 6 is
                // accepted.
                var rows = c.Execute(
                    @"INSERT INTO answers(attempt_id,question_id,seq,data_json,updated_at) VALUES(@a,@q,@s,@d,@t)
                      ON CONFLICT(attempt_id,question_id) DO UPDATE SET seq=excluded.seq, data_json=excluded.data_json, updated_at=excluded.updated_at WHERE excluded.seq > answers.seq",
                    new { a = a.Id, q = q.Id, s = ad.Seq, d = Json.Ser(clean), t = Now() }, t);
                if (rows > 0) resp.Accepted.Add(q.Id); else resp.Stale.Add(q.Id);
            }
            // rev increases once per request, however many answers were accepted.
            if (resp.Accepted.Count > 0)
                c.Execute("UPDATE attempts SET rev=rev+1 WHERE id=@i", new { i = a.Id }, t);
            resp.Rev = a.Rev + (resp.Accepted.Count > 0 ? 1 : 0);
            resp.State = "active";
            resp.SessionState = s.State;
            resp.ServerTime = Now();
            resp.DeadlineAt = a.DeadlineAt;
            resp.LeaseUntil = s.Settings.StrictMode ? Now().AddSeconds(s.Settings.LeaseSeconds) : null;
            return resp;
        });
    }

    /// <summary>
    /// Builds a new answer that copies only checked fields. Anything not handled below is dropped.
    /// </summary>
    private static AnswerData SanitizeAnswer(Question q, VariantItem item, AnswerData a, HashSet<string> attachmentIds)
    {
        var d = new AnswerData { QuestionId = q.Id, Seq = a.Seq, At = a.At, Skipped = a.Skipped };
        var allowedOpts = item.Options.ToHashSet();
        if (a.Choices != null)
            d.Choices = a.Choices.Where(allowedOpts.Contains).Distinct().Take(100).ToList();
        if (q.Type == QuestionType.Single && d.Choices is { Count: > 1 })
            d.Choices = new List<string> { d.Choices[0] };
        if (a.Text != null) d.Text = a.Text.Length > 20000 ? a.Text[..20000] : a.Text;
        if (a.Order != null)
            d.Order = a.Order.Where(allowedOpts.Contains).Distinct().ToList();
        if (a.Matches != null)
            d.Matches = a.Matches.Where(kv => kv.Key.Length <= 40 && kv.Value.Length <= 40).Take(100).ToDictionary(kv => kv.Key, kv => kv.Value);
        // The coordinates are kept only when both lie in [0, 1].
        if (a.X is double x && a.Y is double y && x >= 0 && x <= 1 && y >= 0 && y <= 1)
        {
            d.X = x; d.Y = y;
        }
        if (a.Pins != null && q.Type == QuestionType.Pins)
            d.Pins = a.Pins.Take(Math.Min(q.Regions.Count, 20)).Select(p =>
                p != null && double.IsFinite(p.X) && double.IsFinite(p.Y) && p.X >= 0 && p.X <= 1 && p.Y >= 0 && p.Y <= 1
                    ? new PinPoint { X = p.X, Y = p.Y } : null).ToList();
        if (a.Attachments != null)
            d.Attachments = a.Attachments.Where(attachmentIds.Contains).ToList();
        return d;
    }

    public AttemptResultView Submit(PartCtx ctx, SubmitRequest req, IPAddress ip)
    {
        // Allows 30 submits per participant per minute.
        if (!Limiter.Allow("submit:" + ctx.P.Id, 30, TimeSpan.FromMinutes(1), out var retry))
            throw new ApiException(429, "rate_limited", "Слишком частые запросы.", retry);
        var already = false;
        var v = Db.Tx((c, t) =>
        {
            var s = c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i", new { i = ctx.S.Id }, t);
            var a = c.QueryFirstOrDefault<AttRow>("SELECT * FROM attempts WHERE participant_id=@p ORDER BY CASE state WHEN 'active' THEN 0 ELSE 1 END, number DESC", new { p = ctx.P.Id }, t);
            if (a == null) throw new ApiException(404, "no_attempt", "Нечего сдавать: попытка не начата.");
            string attemptId = a.Id;
            // Resubmitting a closed attempt returns its stored result, with no IP record or
            // publish.
            if (a.State == "active")
            {
                // The gate can finalize the attempt as expired or closed by host and throw before
                // the submit is recorded.
                EnsureWritable(c, t, a, s, forWrite: true);
                FinalizeAttempt(c, t, a.Id, "submitted", "submitted", submitId: req.ClientSubmitId);
            }
            else already = true;
            var a2 = c.QueryFirst<AttRow>("SELECT * FROM attempts WHERE id=@i", new { i = attemptId }, t);
            return ResultView(c, t, s, a2);
        });
        if (!already)
        {
            using var c = Db.Open();
            RecordIp(c, ctx.S, ctx.P.Id, v.AttemptId, "submit", ip);
            Hub.Publish(ctx.S.Id, "attempt", new { a = "submit" });
        }
        return v;
    }

    /// <summary>
    /// Grades and closes an attempt. Calling it on an attempt that is not active does nothing.
    /// </summary>
    public void FinalizeAttempt(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? t,
                                string attemptId, string state, string reason, string? submitId = null)
    {
        var a = c.QueryFirst<AttRow>("SELECT * FROM attempts WHERE id=@i", new { i = attemptId }, t);
        if (a.State != "active") return;
        var s = c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i", new { i = a.SessionId }, t);
        var grade = GradeAttempt(c, t, s, a);
        c.Execute(
            "UPDATE attempts SET state=@st, reason=@r, submitted_at=@n, submit_id=@sid, earned=@e, max=@m, pending=@p, rev=rev+1 WHERE id=@i AND state='active'",
            new
            {
                st = state,
                r = reason,
                n = reason == "expired" && a.DeadlineAt != null ? a.DeadlineAt : Now(),
                sid = submitId,
                e = grade.Earned,
                m = grade.Max,
                p = grade.PendingReview ? 1 : 0,
                i = attemptId
            }, t);
    }
}
