/*
 * Handles manual grading of answers and tournament sessions. ReviewQueue lists every non-empty
 * answer to a manually graded question, with its attachments and any saved grade. GradeAnswer
 * validates a score and stores it inside one transaction: it upserts the grade, keeps the previous
 * values as history, recomputes the attempt totals and writes an audit entry. It then publishes a
 * change event. TournamentAction moves a tournament from registration to running to finished and
 * toggles publication. BuildBoard takes one attempt per participant, ranks those rows with Rank
 * and decides what the viewer may see; PublicBoard gives the participant view by session code.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;

namespace Selrelia.Server;

public partial class App
{
    // ---- Проверка заданий с ручной проверкой -------------------------------

    /// <summary>Очередь проверки: сданные и текущие попытки сессии + сохранённые ответы по
    /// заданиям с ручной проверкой и их баллы.</summary>
    public List<ReviewQueueItem> ReviewQueue(UserCtx u, string sessionId)
    {
        var session = SessionFor(u, sessionId);
        var pub = GetPub(session.PublicationId);
        using var c = Db.Open();
        var items = new List<ReviewQueueItem>();

        // Active attempts are included, so their saved answers already show in the queue, but
        // GradeAnswer refuses to grade them until they are submitted. Ordering by start time keeps
        // the queue in the order the work began.
        var attempts = c.Query<AttRow>(
            "SELECT * FROM attempts WHERE session_id=@s AND state IN ('submitted','active') ORDER BY started_at",
            new { s = sessionId }).ToList();
        foreach (var a in attempts)
        {
            // QueryFirst throws if no participant row matches, so an attempt whose participant is
            // missing fails the whole queue.
            var part = c.QueryFirst<PartRow>(
                "SELECT * FROM participants WHERE id=@i", new { i = a.ParticipantId });
            // The attempt's variant gives the questions and their order for that attempt.
            // Questions the publication's project no longer has (q is null) are skipped along with
            // auto-graded types.
            var variant = Json.De<Variant>(a.VariantJson);
            var answers = LoadAnswers(c, a.Id);
            foreach (var vi in variant.Items)
            {
                var q = pub.Full.Project.Q(vi.QuestionId);
                if (q == null || !QuestionTypeInfo.NeedsManualReview(q.Type)) continue;
                answers.TryGetValue(q.Id, out var ans);
                if (ans == null || ans.IsEmpty) continue;     // нечего проверять
                // The nullable tuple makes a missing grade row come back as null instead of a
                // zero-filled tuple, so Grade stays null for answers nobody has scored yet.
                var grade = c.QueryFirstOrDefault<(double P, string C, string R, DateTime At, string? H)?>(
                    "SELECT points AS P, comment AS C, reviewer AS R, at AS At, history_json AS H " +
                    "FROM manual_grades WHERE attempt_id=@a AND question_id=@q", new { a = a.Id, q = q.Id });
                // Attachments are matched by both attempt and question, so each queue item carries
                // only the files uploaded for that one answer.
                var atts = c.Query<(string Id, string Name, string Mime, long Size, string Sha)>(
                    "SELECT id, name, mime, size, sha256 FROM attachments WHERE attempt_id=@a AND question_id=@q",
                    new { a = a.Id, q = q.Id }).Select(x => new AttachmentRef
                    { Id = x.Id, QuestionId = q.Id, Name = x.Name, Mime = x.Mime, Size = x.Size, Sha256 = x.Sha }).ToList();
                items.Add(new ReviewQueueItem
                {
                    AttemptId = a.Id,
                    Participant = DisplayOf(part),
                    QuestionId = q.Id,
                    QuestionText = q.Text,
                    QuestionImageId = q.ImageId,
                    Rubric = q.Rubric,
                    MaxPoints = q.Points,
                    Text = ans.Text,
                    Attachments = atts,
                    Grade = grade == null ? null : new ManualGrade
                    {
                        QuestionId = q.Id,
                        Points = grade.Value.P,
                        Comment = grade.Value.C,
                        Reviewer = grade.Value.R,
                        At = grade.Value.At,
                        History = grade.Value.H != null
                            ? (Json.De<List<ManualGradeLog>>(grade.Value.H) ?? new()) : new()
                    }
                });
            }
        }
        return items;
    }

    /// <summary>Проверка одного задания: сохранение баллов с историей изменений.
    /// Действует и для завершённой попытки — её итог пересчитывается.</summary>
    public void GradeAnswer(UserCtx u, string sessionId, string attemptId, GradeRequest req)
    {
        var session = SessionFor(u, sessionId);
        var pub = GetPub(session.PublicationId);
        var q = pub.Full.Project.Q(req.QuestionId);
        if (q == null || !QuestionTypeInfo.NeedsManualReview(q.Type))
            throw ApiException.BadReq("bad_question", "Это задание проверяется автоматически.");
        // NaN is checked first because every comparison with NaN is false and it would pass both
        // range checks. With q.Points = 5, values 0 and 5 pass, while 5.5 and -1 are rejected.
        if (double.IsNaN(req.Points) || req.Points < 0 || req.Points > q.Points)
            throw ApiException.BadReq("bad_points", $"Балл должен быть от 0 до {q.Points}.");

        // The attempt lookup, grade upsert, recalculation, totals update and audit entry all use
        // the same transaction t, so a failure in any of them leaves the stored grade and totals
        // unchanged.
        Db.Tx((c, t) =>
        {
            var atRow = c.QueryFirstOrDefault<AttRow>(
                "SELECT * FROM attempts WHERE id=@i AND session_id=@s", new { i = attemptId, s = sessionId }, t)
                ?? throw ApiException.NotFound("Попытка не найдена.");
            // Only the active state is rejected. A submitted or otherwise closed attempt can be
            // graded, and its totals are recalculated below.
            if (atRow.State == "active")
                throw ApiException.Conflict("bad_state", "Работа ещё выполняется: проверка после сдачи.");

            // История изменений: сохраняем старый балл перед заменой
            var old = c.QueryFirstOrDefault<(double P, string C, string R, DateTime At, string? H)?>(
                "SELECT points AS P, comment AS C, reviewer AS R, at AS At, history_json AS H " +
                "FROM manual_grades WHERE attempt_id=@a AND question_id=@q",
                new { a = attemptId, q = q.Id }, t);
            // The stored history is carried forward, and the grade being replaced is appended to
            // it. Scoring 3, then 4, then 5 leaves points 5 with history [3, 4]. A first grade
            // gets an empty history.
            var log = old?.H != null
                ? (Json.De<List<ManualGradeLog>>(old.Value.H) ?? new()) : new List<ManualGradeLog>();
            if (old != null)
                log.Add(new ManualGradeLog { Points = old.Value.P, Comment = old.Value.C,
                    Reviewer = old.Value.R, At = old.Value.At });

            // The upsert keeps one current grade per attempt and question. A null comment is
            // stored as an empty string, and the grader's login and the current time replace the
            // previous reviewer and time.
            c.Execute(
                @"INSERT INTO manual_grades(attempt_id,question_id,points,comment,reviewer,at,history_json) VALUES(@a,@q,@p,@c,@r,@t,@h)
                        ON CONFLICT(attempt_id,question_id) DO UPDATE SET points=excluded.points, comment=excluded.comment, reviewer=excluded.reviewer, at=excluded.at, history_json=excluded.history_json",
                new { a = attemptId, q = q.Id, p = req.Points, c = req.Comment ?? "",
                    r = u.Login, t = Now(), h = Json.Ser(log, false) }, t);

            // пересчёт итога попытки
            var res = GradeAttempt(c, t, session, atRow);
            // The pending flag is stored as 1 or 0. BuildBoard reads it as "waiting for review"
            // whenever it is non-zero.
            c.Execute("UPDATE attempts SET earned=@e, max=@m, pending=@p WHERE id=@i",
                new { e = res.Earned, m = res.Max, p = res.PendingReview ? 1 : 0, i = attemptId }, t);
            // A first grade logs grade.set with detail such as "A/Q: 4. text". A change logs
            // grade.change with "A/Q: 3 → 4. text".
            Audit(c, session.OrgId, sessionId, u.Login, old == null ? "grade.set" : "grade.change",
                                $"{attemptId}/{q.Id}: {(old == null ? "" : old.Value.P + " → ")}{req.Points}. {req.Comment}", t);
            return 0;
        });
        // The event is published only after Db.Tx returns, so an exception inside the transaction
        // leaves no event.
        Hub.Publish(sessionId, "attempt", new { kind = "graded" });
    }

    // ---- Турнирный режим ----------------------------------------------------

    public SessionView TournamentAction(UserCtx u, string sessionId, string action)
    {
        var session = SessionFor(u, sessionId);
        if (session.Settings.Mode != "tournament")
            throw ApiException.BadReq("not_tournament", "Эта сессия не является турниром.");

        using var c = Db.Open();
        // start needs an open session still in registration with at least one participant. finish
        // needs a running round. publish and unpublish work in any state and can be repeated.
        switch (action)
        {
            case "start":
                if (session.State != "open")
                    throw ApiException.Conflict("bad_state", "Турнир можно стартовать только при открытой сессии.");
                if (session.TournamentState != "registration")
                    throw ApiException.Conflict("bad_state", "Старт уже выполнен или турнир завершён.");
                if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM participants WHERE session_id=@s", new { s = sessionId }) == 0)
                    throw ApiException.Conflict("no_participants", "Нет зарегистрированных участников.");
                c.Execute("UPDATE sessions SET tournament_state='running', tournament_started_at=@n WHERE id=@i",
                    new { n = Now(), i = sessionId });
                Audit(c, session.OrgId, sessionId, u.Login, "tournament.start");
                break;
            case "finish":
                if (session.TournamentState != "running")
                    throw ApiException.Conflict("bad_state", "Раунд не идёт.");
                // The number of attempts closed here goes into the audit detail. The session state
                // is also set to finished, not just the tournament state.
                int fin = FinishAllAttempts(sessionId, "closed_by_host");
                c.Execute("UPDATE sessions SET tournament_state='finished', state='finished', finished_at=@n WHERE id=@i",
                    new { n = Now(), i = sessionId });
                Audit(c, session.OrgId, sessionId, u.Login, "tournament.finish", $"завершено попыток: {fin}");
                break;
            case "publish":
                c.Execute("UPDATE sessions SET tournament_published=1 WHERE id=@i", new { i = sessionId });
                Audit(c, session.OrgId, sessionId, u.Login, "tournament.publish", "рейтинг опубликован");
                break;
            case "unpublish":
                c.Execute("UPDATE sessions SET tournament_published=0 WHERE id=@i", new { i = sessionId });
                Audit(c, session.OrgId, sessionId, u.Login, "tournament.unpublish");
                break;
            default: throw ApiException.BadReq("bad_action", "Неизвестное действие.");
        }
        // The event kind is the action name with a prefix, for example tournament.start. Unknown
        // actions have already thrown and publish nothing.
        Hub.Publish(sessionId, "session", new { kind = "tournament." + action });
        // The view is read on the same connection after the update, so it reflects the new state.
        return ViewSession(c, sessionId);
    }

    /// <summary>Ранжирование: баллы по убыванию, при by_time — время по возрастанию;
    /// иначе равные баллы делят место со сдвигом («1,1,1,4»).</summary>
    public static List<BoardRow> Rank(List<BoardRow> rows, string tieBreak)
    {
        // LINQ OrderBy is stable, so rows with equal score (and equal time under by_time) keep
        // their input order. From BuildBoard that is registration order.
        var ordered = tieBreak == "by_time"
            ? rows.OrderByDescending(r => r.Score).ThenBy(r => r.DurationSec).ToList()
            : rows.OrderByDescending(r => r.Score).ToList();
        int place = 0, position = 0;
        double? prev = null;
        foreach (var r in ordered)
        {
            position++;
            // Under by_time every row gets its own place, even when score and time are both equal.
            if (tieBreak == "by_time")
                place = position;   // время тоже различает: место идёт строго по порядку
            else if (prev == null || Math.Abs(r.Score - prev.Value) > 1e-9)
                place = position;  // место — позиция в таблице
            prev = r.Score;
            r.Place = place;
        }
        return ordered;
    }

    public Board BuildBoard(string sessionId, bool host)
    {
        using var c = Db.Open();
        var s = c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i", new { i = sessionId });
        var settings = s.Settings;
        // Called before attempts are read, so the board sees its effects on this session's
        // attempts.
        ExpireOverdue(c, sessionId);

        // The stable order fixes idx, so the "Участник N" numbering follows registration order and
        // is the same on every call.
        var participants = c.Query<PartRow>(
            "SELECT * FROM participants WHERE session_id=@s ORDER BY created_at, id",
            new { s = sessionId }).ToList();
        var attempts = c.Query<AttRow>(
            // аннулированные попытки в рейтинг не входят
            "SELECT * FROM attempts WHERE session_id=@s AND state<>'voided'", new { s = sessionId }).ToList();

        var rows = new List<BoardRow>();
        int idx = 0;
        foreach (var p in participants)
        {
            idx++;
            // Highest score first, and the lower attempt number wins ties.
            var pAtts = attempts.Where(a => a.ParticipantId == p.Id)
                .OrderByDescending(a => a.Earned).ThenBy(a => a.Number).ToList();
            // A submitted attempt beats a better-scoring active one. With #1 submitted at 8 and #2
            // active at 9, #1 is shown.
            var a = pAtts.FirstOrDefault(x => x.State == "submitted")
                    ?? pAtts.FirstOrDefault(); // лучшая сданная, иначе любая другая или никакая
            // Hosts always see the full display name. Other viewers see the nickname, or a
            // numbered placeholder when the nickname is blank, but only if PublicNicknames is set.
            string name = host ? DisplayOf(p)
                : settings.Tournament.PublicNicknames
                    ? (!string.IsNullOrWhiteSpace(p.Nickname) ? p.Nickname! : $"Участник {idx}")
                    : DisplayOf(p);
            rows.Add(new BoardRow
            {
                Name = name,
                ParticipantId = host ? p.Id : "",
                Score = a?.Earned ?? 0,
                Max = a?.Max ?? 0,
                DurationSec = a?.SubmittedAt != null ? (int)(a.SubmittedAt.Value - a.StartedAt).TotalSeconds : 0,
                Status = a == null ? "Ждёт старта"
                    : a.State == "active" ? "Идёт"
                    : a.Pending != 0 ? "Ожидает проверки" : "Завершил",
                Provisional = a == null || a.State == "active" || a.Pending != 0
            });
        }

        var tournament = settings.Tournament;
        // Participants without any attempt are left out of ranking. Only the host sees them,
        // appended after the ranked rows.
        var finished = rows.Where(r => r.Status != "Ждёт старта").ToList();
        var noStart = rows.Where(r => r.Status == "Ждёт старта").ToList();
        finished = Rank(finished, settings.Tournament.TieBreak);

        // Provisional stays true unless the ratings are published, the tournament is finished and
        // no row with an attempt is still active or awaiting review.
        var board = new Board
        {
            Title = s.Title,
            State = s.TournamentState ?? s.State,
            Published = s.TournamentPublished != 0,
            Registered = participants.Count,
            Finished = rows.Count(r => r.Status is "Завершил" or "Ожидает проверки"),
            Running = rows.Count(r => r.Status == "Идёт"),
            Provisional = s.TournamentPublished == 0 || s.TournamentState != "finished"
                          || rows.Any(r => r.Provisional && r.Status != "Ждёт старта")
        };
        // Показ рейтинга участникам: после публикации или, если разрешено, во время раунда и после
        if (host) board.Rows = finished.Concat(noStart).ToList();
        else
        {
            // The "is running or finished" pattern applies only to TournamentState. Preliminary
            // results therefore need ShowPreliminary and a running or finished tournament, while
            // publication alone is also enough.
            bool show = s.TournamentPublished != 0
                        || (tournament.ShowPreliminary && s.TournamentState is "running" or "finished");
            if (show)
                board.Rows = finished;
            else
                board.Note = "Рейтинг пока не опубликован.";
        }
        if (!host && board.Rows.Count > 0 && board.Provisional)
            board.Note = "Предварительные результаты: часть работ ещё не проверена или идёт раунд.";
        // Tie-break notes are appended to any earlier note. Trim removes the leading space when
        // there was no earlier note.
        if (board.Rows.Count > 0 && settings.Tournament.TieBreak == "shared_place")
            board.Note = (board.Note + " Равные баллы — одинаковое место.").Trim();
        if (board.Rows.Count > 0 && settings.Tournament.TieBreak == "by_time")
            board.Note = (board.Note + " При равных баллах выше тот, кто сдал быстрее.").Trim();
        return board;
    }

    public Board PublicBoard(string code)
    {
        var s = SessionByCode(code) ?? throw ApiException.NotFound("Турнир не найден.");
        // A session that exists but is not a tournament gets the same not-found error as an
        // unknown code. The board is always built as the non-host view.
        if (s.Settings.Mode != "tournament") throw ApiException.NotFound("Турнир не найден.");
        return BuildBoard(s.Id, false);
    }
}
