/*
 * Host-side handling of a testing session: settings, co-hosts, invite tokens, participant lists,
 * extra attempts, per-attempt actions, the audit log, and export of attempts and attachments. Each
 * public method except LoadAnswers first calls SessionFor with the caller and session id before
 * touching data, and most then open their own connection through Db.Open. Changes are written to
 * the audit table through Audit on that connection, and settings and attempt changes also send a
 * notice through Hub.Publish, keyed by session id. Closing an attempt goes through FinalizeAttempt
 * inside a Db.Tx callback, with state "submitted" and a reason string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;

namespace Selrelia.Server;

public partial class App
{
    // ── преподаватели: завершение разом ──────────────────────────────────────

    /// <summary>Завершить ВСЕ активные попытки сессии — возвращает число
    /// обработанных. Все попытки завершаются в одной транзакции.</summary>
    public int FinishAllAttempts(string sessionId, string reason) => Db.Tx(
        (c, t) =>
        {
            // The ids are collected with ToList before the loop, so the query's reader is finished
            // before FinalizeAttempt writes on the same connection and transaction.
            var ids = c.Query<string>(
                    "SELECT id FROM attempts WHERE session_id=@s AND state='active'",
                    new { s = sessionId }, t).ToList();
            foreach (var id in ids)
                FinalizeAttempt(c, t, id, "submitted", reason);
            // The count is the number of active attempts found, so a session with none returns 0.
            return ids.Count;
        });
    // ── сессия ───────────────────────────────────────────────────────────────

    public SessionView UpdateSettings(UserCtx u, string id, SessionSettings st)
    {
        var s = SessionFor(u, id);
        // Validation against the organisation's license happens before any connection is opened,
        // so invalid settings fail without touching the database.
        ValidateSettings(st, LicenseFor(s.OrgId));
        using var c = Db.Open();
        var old = s.Settings;
        // Collects readable differences for the audit detail; for example, MaxAttempts going from
        // 1 to 3 adds "попыток: 1 → 3". Only the deadline, entry close, attempt limit and input
        // flag are compared, so other changed fields are saved without a note, and an identical
        // submission leaves an empty detail.
        var changes = new List<string>();
        if (old.DeadlineAt != st.DeadlineAt) changes.Add($"дедлайн: {old.DeadlineAt:g} → {st.DeadlineAt:g}");
        if (old.EntryClosesAt != st.EntryClosesAt)
            changes.Add($"закрытие входа: {old.EntryClosesAt:g} → {st.EntryClosesAt:g}");
        if (old.MaxAttempts != st.MaxAttempts)
            changes.Add($"попыток: {old.MaxAttempts} → {st.MaxAttempts}");
        if (old.Input.Enabled != st.Input.Enabled)
            changes.Add("сигналы ввода: " + (st.Input.Enabled ? "вкл" : "выкл"));
        // The mode check comes before the UPDATE, so a request that changes the mode is rejected
        // with 409 and nothing is stored, even if other fields changed as well.
        if (old.Mode != st.Mode)
            throw new ApiException(409, "bad_settings",
                "Режим сессии менять нельзя — создайте новую сессию.");
        // The whole settings object replaces the stored JSON; there is no partial merge.
        c.Execute("UPDATE sessions SET settings_json=@j WHERE id=@i", new { j = Json.Ser(st), i = id });
        Audit(c, s.OrgId, id, u.Login, "session.settings", string.Join("; ", changes));
        // The state sent is the one read before the update, since only the settings changed.
        Hub.Publish(id, "session", new { state = s.State, what = "settings" });
        // The view is re-read on the same connection after the UPDATE, so it shows the new
        // settings.
        return ViewSession(c, id);
    }

    public void AddHost(UserCtx u, string sessionId, string login)
    {
        var s = SessionFor(u, sessionId);
        using var c = Db.Open();
        // The target must be a teacher in the session's own organisation; a login from another
        // organisation gets the same 404 as an unknown one.
        var who = c.QueryFirstOrDefault<UserRow>(
            "SELECT * FROM users WHERE login=@l AND org_id=@o AND role='teacher'",
            new { l = login, o = s.OrgId });
        if (who == null)
            throw new ApiException(404, "no_user", "Преподаватель с таким логином в вашей организации не найден.");
        // On a constraint conflict the row is skipped instead of raising an error; the audit entry
        // is written in either case.
        c.Execute("INSERT OR IGNORE INTO session_hosts(session_id,user_id) VALUES(@s,@u)",
            new { s = sessionId, u = who.Id });
        Audit(c, s.OrgId, sessionId, u.Login, "session.add_host", login);
    }

    public InviteView CreateInvite(UserCtx u, string sessionId, string label)
    {
        var s = SessionFor(u, sessionId);
        using var c = Db.Open();
        // Only the hash of the token is stored. The plain token exists only in this response, and
        // ListInvites never sets Token.
        var token = Sec.RandomToken(18);
        var id = Ids.New();
        c.Execute(
            "INSERT INTO invites(id,session_id,label,token_hash,state,created_at) VALUES(@i,@s,@l,@h,'active',@n)",
            new { i = id, s = sessionId, l = label.Trim(), h = Sec.Hash(token), n = Now() });
        Audit(c, s.OrgId, sessionId, u.Login, "invite.create", label);
        // The label is trimmed for storage and for the view, while the audit entry above gets the
        // untrimmed text. CreatedAt comes from a second Now() call.
        return new InviteView { Id = id, Label = label.Trim(), State = "active", Token = token, CreatedAt = Now() };
    }

    public List<InviteView> ListInvites(UserCtx u, string sessionId)
    {
        SessionFor(u, sessionId);
        using var c = Db.Open();
        // SQLite integers come back as Int64, so uses is read as long and narrowed to int.
        return c.Query<(string Id, string Label, string State, long Uses, DateTime CreatedAt)>(
                "SELECT id, label, state, uses, created_at FROM invites WHERE session_id=@s ORDER BY created_at",
                new { s = sessionId })
            .Select(x => new InviteView
            {
                Id = x.Id, Label = x.Label, State = x.State, Uses = (int)x.Uses, CreatedAt = x.CreatedAt,
            })
            .ToList();
    }

    public void RevokeInvite(UserCtx u, string sessionId, string inviteId, ReasonRequest? req)
    {
        var s = SessionFor(u, sessionId);
        using var c = Db.Open();
        // The UPDATE does not filter on state, so revoking an already revoked invite succeeds
        // again and overwrites revoked_at. A 404 means no invite with that id exists in this
        // session.
        if (c.Execute("UPDATE invites SET state='revoked', revoked_at=@n WHERE id=@i AND session_id=@s",
                new { n = Now(), i = inviteId, s = sessionId }) == 0)
            throw new ApiException(404, "not_found", "Приглашение не найдено.");
        int closed = 0;
        if (req?.EndActive == true)
        {
            // Active attempts are linked to the invite through participants.invite_id. They are
            // read on connection c outside the transaction, then finalized in a separate
            // transaction opened by Db.Tx.
            var atts = c.Query<string>(
                    "SELECT a.id FROM attempts a JOIN participants p ON p.id=a.participant_id " +
                    "WHERE a.session_id=@s AND a.state='active' AND p.invite_id=@i",
                    new { s = sessionId, i = inviteId }).ToList();
            Db.Tx((cc, t) =>
            {
                foreach (var id in atts) FinalizeAttempt(cc, t, id, "submitted", "invite_revoked");
                return 0;
            });
            // closed is the number of attempts found, not a count returned by FinalizeAttempt.
            closed = atts.Count;
        }
        Audit(c, s.OrgId, sessionId, u.Login, "invite.revoke", $"{inviteId}; завершено активных: {closed}; {req?.Reason}");
    }

    public int Preregister(UserCtx u, string sessionId, IEnumerable<(string Name, string? Code)> people)
    {
        var s = SessionFor(u, sessionId);
        // Only called for its effect; the returned license is not used here.
        LicenseFor(s.OrgId);
        int added = 0;
        using var c = Db.Open();
        foreach (var p in people)
        {
            var (okN, name, nErr) = Sec.CleanName(p.Name, false, "Имя");
            if (!okN) throw new ApiException(400, "bad_name", nErr!);
            var (okC, code, cErr) = Sec.CleanName(p.Code, true, "Код");
            if (!okC) throw new ApiException(400, "bad_code", cErr!);
            // The identity key is the lowercased code with a "c:" prefix, so "AB12" and "ab12"
            // become the same participant "c:ab12".
            var ident = "c:" + code!.ToLowerInvariant();
            // Execute returns 1 for an inserted row and 0 for one skipped by OR IGNORE, so added
            // counts only new participants. There is no transaction, so rows added before a
            // validation error in a later entry stay stored.
            added += c.Execute(
                "INSERT OR IGNORE INTO participants(id,session_id,ident,display_name,code,registered,created_at) " +
                "VALUES(@i,@s,@id,@n,@c,1,@t)",
                new { i = Ids.New(), s = sessionId, id = ident, n = name, c = code, t = Now() });
        }
        Audit(c, s.OrgId, sessionId, u.Login, "session.preregister", $"добавлено: {added}");
        return added;
    }

    public List<ParticipantView> ListParticipants(UserCtx u, string sessionId)
    {
        SessionFor(u, sessionId);
        using var c = Db.Open();
        // The attempt count skips voided attempts. InviteLabel is null for participants who did
        // not come through an invite, and a missing display name becomes "".
        return c.Query<(string Id, string? DisplayName, string? Nickname, string? Code, long ExtraAttempts,
                long Registered, DateTime CreatedAt, long Attempts, string? InviteLabel)>(
                "SELECT p.id, p.display_name, p.nickname, p.code, p.extra_attempts, p.registered, p.created_at,\n" +
                "                     (SELECT COUNT(*) FROM attempts a WHERE a.participant_id=p.id AND a.state<>'voided'), " +
                "(SELECT label FROM invites i WHERE i.id=p.invite_id)\n" +
                "              FROM participants p WHERE p.session_id=@s ORDER BY p.created_at",
                new { s = sessionId })
            .Select(x => new ParticipantView
            {
                Id = x.Id, Name = x.DisplayName ?? "", Nickname = x.Nickname, Code = x.Code,
                ExtraAttempts = (int)x.ExtraAttempts, Registered = x.Registered != 0, CreatedAt = x.CreatedAt,
                Attempts = (int)x.Attempts, InviteLabel = x.InviteLabel,
            })
            .ToList();
    }

    public void GrantExtraAttempt(UserCtx u, string sessionId, string participantId, int n, string reason)
    {
        var s = SessionFor(u, sessionId);
        using var c = Db.Open();
        // n is added to the stored value as given. A 404 covers both an unknown participant and
        // one from another session.
        if (c.Execute("UPDATE participants SET extra_attempts=extra_attempts+@n WHERE id=@p AND session_id=@s",
                new { n, p = participantId, s = sessionId }) == 0)
            throw new ApiException(404, "not_found", "Участник не найден.");
        Audit(c, s.OrgId, sessionId, u.Login, "participant.extra_attempt", $"{participantId}: +{n}. {reason}");
    }

    // ── попытки ──────────────────────────────────────────────────────────────
    public List<AttemptListItem> ListAttempts(UserCtx u, string sessionId)
    {
        SessionFor(u, sessionId);
        using var c = Db.Open();
        // void_reason takes precedence over reason in the Reason column via COALESCE.
        return c.Query<(string Id, string ParticipantId, string? DisplayName, string? Nickname, string? Code,
                int Number, string State, string? Reason, DateTime StartedAt, DateTime? SubmittedAt,
                double Earned, double Max, long Pending)>(
                "SELECT a.id, a.participant_id, p.display_name, p.nickname, p.code, a.number, a.state, " +
                "COALESCE(a.void_reason,a.reason), a.started_at, a.submitted_at, a.earned, a.max, a.pending\n" +
                "              FROM attempts a JOIN participants p ON p.id=a.participant_id WHERE a.session_id=@s ORDER BY a.started_at",
                new { s = sessionId })
            .Select(x => new AttemptListItem
            {
                Id = x.Id, ParticipantId = x.ParticipantId,
                Participant = string.IsNullOrWhiteSpace(x.DisplayName)
                    ? (string.IsNullOrWhiteSpace(x.Nickname) ? x.Code ?? "Аноним" : x.Nickname)
                    : x.DisplayName,
                Number = x.Number, State = x.State, Reason = x.Reason,
                StartedAt = x.StartedAt, SubmittedAt = x.SubmittedAt,
                Earned = x.Earned, Max = x.Max, Pending = x.Pending != 0,
            })
            .ToList();
    }

    public void AttemptAction(UserCtx u, string sessionId, string attemptId, string action, ReasonRequest? req)
    {
        var s = SessionFor(u, sessionId);
        var reason = (req?.Reason ?? "").Trim();
        using var c = Db.Open();
        // The attempt must belong to this session; the filter on session_id keeps a host from
        // acting on another session's attempt by id.
        var a = c.QueryFirstOrDefault<AttRow>("SELECT * FROM attempts WHERE id=@i AND session_id=@s",
            new { i = attemptId, s = sessionId })
            ?? throw new ApiException(404, "not_found", "Попытка не найдена.");
        switch (action)
        {
            case "finish":
                // Only active attempts can be finished; FinalizeAttempt is given the fixed reason
                // "closed_by_host", and the host's text goes only into the audit.
                if (a.State != "active")
                    throw new ApiException(409, "bad_state", "Попытка уже не активна.");
                Db.Tx((cc, t) =>
                {
                    FinalizeAttempt(cc, t, attemptId, "submitted", "closed_by_host");
                    return 0;
                });
                Audit(c, s.OrgId, sessionId, u.Login, "attempt.finish", attemptId + ". " + reason);
                break;
            case "void":
                // The reason is checked before the state, so a two-character reason such as "ok"
                // gets 400 even for an attempt that is already voided. Any non-voided state,
                // including active, can be voided.
                if (reason.Length < 3) throw new ApiException(400, "reason_required", "Укажите причину аннулирования.");
                if (a.State == "voided")
                    throw new ApiException(409, "bad_state", "Результат уже аннулирован.");
                Db.Tx((cc, t) =>
                {
                    // Voiding increments rev; the restore branch below does not change it.
                    cc.Execute("UPDATE attempts SET state='voided', void_reason=@r, rev=rev+1 WHERE id=@i",
                        new { r = reason, i = attemptId }, t);
                    return 0;
                });
                Audit(c, s.OrgId, sessionId, u.Login, "attempt.void", attemptId + ". " + reason);
                break;
            case "restore":
                if (a.State != "voided")
                    throw new ApiException(409, "bad_state", "Результат не аннулирован.");
                // Restore always sets state to 'submitted' and clears void_reason, whatever state
                // the attempt had before it was voided.
                c.Execute("UPDATE attempts SET state='submitted', void_reason=NULL WHERE id=@i", new { i = attemptId });
                Audit(c, s.OrgId, sessionId, u.Login, "attempt.restore", attemptId + ". " + reason);
                break;
            default:
                throw new ApiException(400, "bad_action", "Неизвестное действие.");
        }
        // Runs only after a branch succeeds; an unknown action or a failed check throws before
        // anything is published.
        Hub.Publish(sessionId, "attempt", new { id = attemptId, what = action });
    }

    public List<AuditView> GetAudit(UserCtx u, string sessionId)
    {
        SessionFor(u, sessionId);
        using var c = Db.Open();
        // Returns at most the newest 500 entries, ordered by id descending.
        return c.Query<(long Id, DateTime At, string Actor, string Action, string? Detail)>(
                "SELECT id, at, actor, action, detail FROM audit WHERE session_id=@s ORDER BY id DESC LIMIT 500",
                new { s = sessionId })
            .Select(x => new AuditView { Id = x.Id, At = x.At, Actor = x.Actor, Action = x.Action, Detail = x.Detail })
            .ToList();
    }

    // ── экспорт ──────────────────────────────────────────────────────────────
    /// <summary>Попытки сессии — в общий формат попытки.</summary>
    public (SessionView View, List<AttemptRecord> Records) ExportAttempts(UserCtx u, string sessionId)
    {
        var s = SessionFor(u, sessionId);
        using var c = Db.Open();
        // QueryFirst throws if the session's publication row is missing, so the export fails as a
        // whole.
        var pub = c.QueryFirst<PubRow>("SELECT * FROM publications WHERE id=@p", new { p = s.PublicationId });
        var list = new List<AttemptRecord>();
        // Attempts are materialised first so the per-attempt queries below can reuse connection c.
        foreach (var a in c.Query<AttRow>("SELECT * FROM attempts WHERE session_id=@s", new { s = sessionId }).ToList())
        {
            var p = c.QueryFirst<PartRow>("SELECT * FROM participants WHERE id=@i", new { i = a.ParticipantId });
            var answers = LoadAnswers(c, a.Id);
            // Grades are keyed by question id; two rows for one question in one attempt would make
            // ToDictionary throw.
            var manual = c.Query<(string QuestionId, double Points, string? Comment, string? Reviewer, DateTime At,
                    string? HistoryJson)>(
                    "SELECT question_id, points, comment, reviewer, at, history_json FROM manual_grades WHERE attempt_id=@a",
                    new { a = a.Id })
                .Select(x => new ManualGrade
                {
                    QuestionId = x.QuestionId, Points = x.Points, Comment = x.Comment, Reviewer = x.Reviewer, At = x.At,
                    // history_json не задан → пустая история.
                    History = x.HistoryJson is null ? [] : Json.De<List<ManualGradeLog>>(x.HistoryJson) ?? [],
                })
                .ToDictionary(x => x.QuestionId, x => x);
            var atts = c.Query<(string Id, string QuestionId, string Name, string Mime, long Size, string Sha256)>(
                    "SELECT id, question_id, name, mime, size, sha256 FROM attachments WHERE attempt_id=@a",
                    new { a = a.Id })
                .Select(x => new AttachmentRef
                {
                    Id = x.Id, QuestionId = x.QuestionId, Name = x.Name, Mime = x.Mime, Size = x.Size, Sha256 = x.Sha256,
                })
                .ToList();
            // Builds one record per attempt, with the participant key prefixed "p:".
            list.Add(new AttemptRecord
            {
                Id = a.Id, Source = "server",
                SessionId = s.Id, SessionTitle = s.Title, Group = s.GroupName,
                ProjectId = pub.ProjectId ?? "", PublicationHash = pub.Hash, VersionNo = pub.VersionNo,
                Mode = s.Settings.Mode,
                ParticipantKey = "p:" + p.Id, ParticipantName = p.DisplayName ?? "",
                Nickname = p.Nickname, ParticipantCode = p.Code,
                AttemptNumber = a.Number,
                Variant = Json.De<Variant>(a.VariantJson) ?? new Variant(),
                Answers = answers, Manual = manual,
                StartedAt = a.StartedAt, SubmittedAt = a.SubmittedAt,
                DurationSec = a.SubmittedAt is { } e ? (int)(e - a.StartedAt).TotalSeconds : 0,
                State = a.State == "active" ? "in_progress" :
                    a.State == "submitted" && a.Reason == "expired" ? "expired" : a.State,
                VoidReason = a.VoidReason, Attachments = atts,
            });
        }
        // The session view is read after all records, on the same connection.
        return (ViewSession(c, sessionId), list);
    }

    /// <summary>Полная публикация сессии.</summary>
    public Publication FullPublicationFor(UserCtx u, string sessionId)
    {
        // SessionFor runs for its access check; the publication comes from GetPub without opening
        // a connection here.
        var s = SessionFor(u, sessionId);
        return GetPub(s.PublicationId).Full;
    }

    public (byte[] Bytes, string Mime)? GetAttachmentForTeacher(UserCtx u, string sessionId, string attemptId,
        string attId)
    {
        SessionFor(u, sessionId);
        using var c = Db.Open();
        // A nullable tuple type makes a missing row come back as null instead of a default tuple.
        // The join to attempts ties the attachment to this session as well as to the attempt.
        var row = c.QueryFirstOrDefault<(string Path, string Mime)?>(
            "SELECT a.path AS Path, a.mime AS Mime FROM attachments a JOIN attempts t ON t.id=a.attempt_id WHERE a.id=@i AND a.attempt_id=@t AND t.session_id=@s",
            new { i = attId, t = attemptId, s = sessionId });
        // Returns null both when no row matches and when the stored path no longer exists on disk.
        // The whole file is then read into memory.
        if (row == null || !File.Exists(row.Value.Path)) return null;
        return (File.ReadAllBytes(row.Value.Path), row.Value.Mime);
    }


    /// <summary>
    /// The optional transaction lets callers inside Db.Tx read answers within their transaction.
    /// Stored JSON that deserializes to null becomes an empty AnswerData carrying only its question
    /// id, and duplicate question ids would make ToDictionary throw.
    /// </summary>
    public Dictionary<string, AnswerData> LoadAnswers(SqliteConnection c, string attemptId, SqliteTransaction? t = null) =>
        c.Query<(string QuestionId, string Json)>("SELECT question_id, data_json FROM answers WHERE attempt_id=@a",
                new { a = attemptId }, t)
            .ToDictionary(x => x.QuestionId, x => Json.De<AnswerData>(x.Json) ?? new AnswerData { QuestionId = x.QuestionId });
}
