/*
 * Handles the server side of testing sessions: scheduled retention purge, join codes,
 * access-checked lookup, creation, read models and host state changes. Purge walks every session
 * and deletes old rows according to that session's own retention settings. SessionFor and
 * SessionByCode are the two entry points that other methods use to resolve a session, one for
 * teachers and one for participants. CreateSession checks the license and settings before it
 * inserts a row, then returns the same ViewSession projection that listing and actions return.
 * SessionAction changes the state, writes an audit entry and then notifies Hub subscribers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;

namespace Selrelia.Server;

/// <summary>Бизнес-логика сервера.</summary>
public partial class App
{
    // ─────────────── retention / purge ───────────────

    public Dictionary<string, int> Purge()
    {
        var res = new Dictionary<string, int>();
        using var c = Db.Open();
        var now = Now();
        // ip_full rows go as soon as expires_at has passed, with no grace period.
        res["ip_full"] = c.Execute("DELETE FROM ip_full WHERE expires_at<@n", new { n = now });
        // Captcha challenges stay one hour past expiry, so a challenge expiring at 10:00 is
        // deleted by the first purge after 11:00.
        res["captcha"] = c.Execute("DELETE FROM captcha_challenges WHERE expires_at<@n", new { n = now.AddHours(-1) });
        res["tokens"] = c.Execute("DELETE FROM tokens WHERE expires_at<@n", new { n = now });
        int ipE = 0, inE = 0, sig = 0, attachments = 0, attempts = 0;
        // The whole session list is read before the per-session deletes run on the same
        // connection.
        foreach (var s in c.Query<SessionRow>("SELECT * FROM sessions").ToList())
        {
            var st = s.Settings;
            // Each session applies its own retention, so IpRetentionDays = 30 removes that
            // session's ip_events older than now minus 30 days.
            ipE += c.Execute("DELETE FROM ip_events WHERE session_id=@s AND at<@t", new { s = s.Id, t = now.AddDays(-st.IpRetentionDays) });
            inE += c.Execute("DELETE FROM input_events WHERE session_id=@s AND at<@t", new { s = s.Id, t = now.AddDays(-st.Input.RetentionDays) });
            // Signals outlive both event kinds: with IP retention 30 and input retention 7,
            // signals are kept 30 days.
            sig += c.Execute("DELETE FROM signals WHERE session_id=@s AND created_at<@t", new { s = s.Id, t = now.AddDays(-Math.Max(st.IpRetentionDays, st.Input.RetentionDays)) });
            // A session without FinishedAt is measured from CreatedAt, though only sessions in
            // state "finished" pass the checks below.
            var fin = s.FinishedAt ?? s.CreatedAt;
            // With attachments retention 14 and results retention 60, files are removed 14 days
            // after finishing and attempts after 60.
            if (now > fin.AddDays(Math.Min(st.AttachmentsRetentionDays, st.ResultsRetentionDays)) && s.State == "finished")   // вложения уходят не позже попыток, через которые их находим
            {
                // Attachments are found through the session's attempts, so this block has to run
                // before the attempts delete further down in the same pass.
                foreach (var a in c.Query<(string id, string path)>("SELECT id, path FROM attachments WHERE attempt_id IN (SELECT id FROM attempts WHERE session_id=@s)", new { s = s.Id }))
                {
                    // If Delete throws but the file no longer exists, control falls through and
                    // the row is removed anyway.
                    try { File.Delete(a.path); } catch { if (File.Exists(a.path)) continue; }   // файл не удалён (занят, нет прав) — запись остаётся до следующей очистки
                    c.Execute("DELETE FROM attachments WHERE id=@i", new { i = a.id }); attachments++;
                }
            }
            // Dependent rows are deleted before the attempts themselves, and participants go last.
            // Only the attempts count is reported.
            if (now > fin.AddDays(st.ResultsRetentionDays) && s.State == "finished")
            {
                foreach (var a in c.Query<string>("SELECT id FROM attempts WHERE session_id=@s", new { s = s.Id }))
                {
                    c.Execute("DELETE FROM answers WHERE attempt_id=@i", new { i = a });
                    c.Execute("DELETE FROM manual_grades WHERE attempt_id=@i", new { i = a });
                }
                attempts += c.Execute("DELETE FROM attempts WHERE session_id=@s", new { s = s.Id });
                c.Execute("DELETE FROM participants WHERE session_id=@s", new { s = s.Id });
            }
        }
        // The first three counts were stored above. These are the totals across all sessions.
        res["ip_events"] = ipE; res["input_events"] = inE; res["signals"] = sig; res["attachments"] = attachments; res["attempts"] = attempts;
        Limiter.Sweep();
        return res;
    }

    /// <summary>
    /// Keeps only letters and digits and uppercases them, so "ab12-cd34" becomes "AB12CD34". A null
    /// input gives "".
    /// </summary>
    public static string NormalizeCode(string c) => new string((c ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    /// <summary>
    /// Each of 8 random bytes picks a character from CodeAlphabet by modulo, so every code is
    /// exactly 8 characters long.
    /// </summary>
    static string NewCode() => new string(RandomNumberGenerator.GetBytes(8).Select(x => CodeAlphabet[x % CodeAlphabet.Length]).ToArray());
    /// <summary>
    /// "AB12CD34" becomes "AB12-CD34". Any other length is returned unchanged, and NormalizeCode
    /// removes the dash again.
    /// </summary>
    public static string FormatCode(string c) => c.Length == 8 ? c[..4] + "-" + c[4..] : c;

    /// <summary>
    /// A missing session, a session in another org, or a user who is neither owner nor host all get
    /// the same 404, so the caller cannot tell these cases apart.
    /// </summary>
    public SessionRow SessionFor(UserCtx u, string sessionId)
    {
        RequireTeacher(u);
        using var c = Db.Open();
        var s = c.QueryFirstOrDefault<SessionRow>("SELECT * FROM sessions WHERE id=@i", new { i = sessionId });
        if (s == null || s.OrgId != u.OrgId || (s.OwnerId != u.Id && c.ExecuteScalar<long>("SELECT COUNT(*) FROM session_hosts WHERE session_id=@s AND user_id=@u", new { s = sessionId, u = u.Id }) <= 0))
            throw new ApiException(404, "not_found", "Сессия не найдена или у вас нет прав на неё.");
        return s;
    }

    /// <summary>
    /// Accepts the code in any case or punctuation. No org or state check happens here, so callers
    /// judge the state themselves.
    /// </summary>
    public SessionRow SessionByCode(string code)
    {
        using var c = Db.Open();
        var s = c.QueryFirstOrDefault<SessionRow>("SELECT * FROM sessions WHERE code=@c", new { c = NormalizeCode(code) });
        if (s == null) throw new ApiException(404, "bad_code", "Сессия с таким кодом не найдена. Проверьте код и адрес сервера.");
        return s;
    }

    // ─────────────── сессии и управление ───────────────
    public SessionView CreateSession(UserCtx u, SessionCreate req)
    {
        RequireTeacher(u);
        var lic = LicenseFor(u.OrgId);
        // An expired license blocks only creation. Viewing and export stay available.
        if (!lic.CanCreate) throw new ApiException(402, "license_expired", "Срок лицензии истёк: создание новых сессий отключено. Доступны просмотр и выгрузка результатов.");
        using var c = Db.Open();
        var pub = c.QueryFirstOrDefault<PubRow>("SELECT * FROM publications WHERE id=@i AND org_id=@o", new { i = req.PublicationId, o = u.OrgId })
                  ?? throw new ApiException(404, "publication_missing", "Публикация не найдена. Сначала загрузите её на сервер.");
        var st = req.Settings;
        // ValidateSettings may modify st in place, and the modified settings are what gets
        // serialized below.
        ValidateSettings(st, lic);
        // Only open and entry_closed sessions count as active. With cap 3 and three active
        // sessions, the fourth request gets 402.
        var active = c.ExecuteScalar<long>("SELECT COUNT(*) FROM sessions WHERE org_id=@o AND state IN ('open','entry_closed')", new { o = u.OrgId });
        if (lic.Effective.MaxActiveSessions is int cap && active >= cap)
            throw new ApiException(402, "license_limit", $"Лицензия допускает активных сессий: {cap}. Завершите одну из них.");
        if (st.Mode == "tournament" && !lic.Effective.Tournaments)
            throw new ApiException(402, "license_limit", "Турниры недоступны в ознакомительном режиме.");
        if (st.Captcha != "off" && !Captcha.Configured)
            throw new ApiException(400, "captcha_unavailable", "Капча на этом сервере не настроена. Используйте индивидуальные приглашения или попросите администратора настроить провайдера.");
        // A server-wide LAN option forces the flag into the stored settings, so later reads such
        // as PublicInfo see it without checking Opt.
        if (st.Lan || Opt.Lan) st.Lan = true; // сеттинг аудитории фиксируется при создании
        var id = Ids.New();
        var code = "";
        // уникальный код
        do { code = NewCode(); } while (c.ExecuteScalar<long>("SELECT COUNT(*) FROM sessions WHERE code=@c", new { c = code }) > 0);
        c.Execute("INSERT INTO sessions(id,org_id,owner_id,publication_id,code,title,group_name,state,settings_json,seed,created_at,opened_at,tournament_state)\n                    VALUES(@id,@o,@u,@p,@code,@t,@g,'open',@s,@seed,@now,@now,@ts)",
            new { id, o = u.OrgId, u = u.Id, p = pub.Id, code, t = string.IsNullOrWhiteSpace(req.Title) ? pub.Title : req.Title, g = req.Group, s = Json.Ser(st), seed = Ids.Long(), now = Now(), ts = st.Mode == "tournament" ? "registration" : null });
        Audit(c, u.OrgId, id, u.Login, "session.create", $"{st.Mode}, публикация v{pub.VersionNo}");
        // Reads the new row back through the same projection used by listing.
        return ViewSession(c, id);
    }

    /// <summary>
    /// Bad always throws, so the first failing check decides the message. Some rules normalize
    /// instead of failing: prereg turns on RequireCode, and tournament forces MaxAttempts to 1.
    /// </summary>
    public void ValidateSettings(SessionSettings st, LicenseState lic)
    {
        void Bad(string m) => throw new ApiException(400, "bad_settings", m);
        if (st.Mode is not ("practice" or "exam" or "tournament")) Bad("Режим: practice, exam или tournament.");
        if (st.Admission is not ("open" or "code" or "invite" or "prereg")) Bad("Допуск: open, code, invite или prereg.");
        // This range check runs before the tournament override, so a tournament with MaxAttempts =
        // 0 is rejected, not corrected.
        if (st.MaxAttempts is < 1 or > 50) Bad("Число попыток должно быть от 1 до 50.");
        // A null duration skips this check.
        if (st.DurationMinutes is { } du && du is < 1 or > 1440) Bad("Длительность попытки — от 1 минуты до 24 часов.");
        if (st.EntryOpensAt != null && st.EntryClosesAt != null && st.EntryClosesAt <= st.EntryOpensAt) Bad("Окно входа: закрытие раньше открытия.");
        // The deadline is compared with the current time, so settings whose deadline has passed
        // fail validation again.
        if (st.DeadlineAt != null && st.DeadlineAt <= Now()) Bad("Общий дедлайн уже прошёл.");
        if (st.RetakeRule is not ("first" or "last" or "best")) Bad("Зачёт пересдачи: first, last или best.");
        if (st.ResultsRelease is not ("immediate" or "after_close" or "manual" or "never")) Bad("Момент открытия результатов задан неверно.");
        if (st.Captcha is not ("off" or "always" or "adaptive")) Bad("Капча: off, always или adaptive.");
        if (st.LeaseSeconds is < 15 or > 600) Bad("Период доступа в строгом режиме — от 15 до 600 секунд.");
        if (st.Anonymous && st.RequireName) Bad("Несовместимо: «анонимный режим» и «обязательное ФИО».");
        if (st.Anonymous && st.Admission == "prereg") Bad("Несовместимо: анонимный режим и предварительная регистрация.");
        if (st.Admission == "prereg" && !st.RequireCode) st.RequireCode = true; // код = контроль входа с предрегистрированного списка
        if (st.Mode == "tournament" && st.MaxAttempts != 1) st.MaxAttempts = 1;
        if (st.Mode == "tournament" && st.Anonymous) Bad("Для турнира нужен псевдоним или имя: анонимный режим недоступен.");
        if (st.Mode == "tournament" && !st.AllowNickname && !st.RequireName) Bad("Для турнира включите псевдоним или обязательное имя.");
        if (st.Mode == "practice" && st.ResultsRelease == "never") Bad("В тренировке результаты всегда доступны.");
        if (st.Feedback is not ("immediate" or "after" or "none")) Bad("Показ правильности: immediate, after или none.");
        if (st.IpParticipantThreshold < 2) Bad("Порог участников для IP-сигнала — не меньше 2.");
        if (st.Input.Enabled)
        {
            // Input thresholds are checked only when input tracking is enabled.
            if (st.Input.RapidClickBurst < 3 || st.Input.RegularityCv <= 0) Bad("Пороги сигналов ввода заданы неверно.");
        }
    }

    /// <summary>
    /// QueryFirst throws if the session or publication row is missing, so callers pass ids they
    /// have already resolved.
    /// </summary>
    public SessionView ViewSession(Microsoft.Data.Sqlite.SqliteConnection c, string id)
    {
        var s = c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i", new { i = id });
        var pub = c.QueryFirst<PubRow>("SELECT * FROM publications WHERE id=@p", new { p = s.PublicationId });
        return new SessionView
        {
            Id = s.Id, Code = FormatCode(s.Code), Title = s.Title, Group = s.GroupName, State = s.State, TournamentState = s.TournamentState,
            TournamentPublished = s.TournamentPublished != 0, ResultsReleased = s.ResultsReleased != 0,
            PublicationId = s.PublicationId, PublicationHash = pub.Hash, VersionNo = pub.VersionNo,
            ProjectId = pub.ProjectId ?? "",
            Settings = s.Settings, CreatedAt = s.CreatedAt,
            Participants = (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM participants WHERE session_id=@i", new { i = id }),
            ActiveAttempts = (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM attempts WHERE session_id=@i AND state='active'", new { i = id }),
            Submitted = (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM attempts WHERE session_id=@i AND state='submitted'", new { i = id }),
            Voided = (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM attempts WHERE session_id=@i AND state='voided'", new { i = id }),
            IpFullUntil = s.IpFullUntil is { } fu && fu > Now() ? fu.ToString("O") : null,
        };
    }

    public List<SessionView> ListSessions(UserCtx u)
    {
        RequireTeacher(u);
        using var c = Db.Open();
        // Lists sessions the user owns or hosts within their org, newest first. Each view then
        // runs its own queries on this connection.
        var ids = c.Query<string>("SELECT id FROM sessions WHERE org_id=@o AND (owner_id=@u OR id IN (SELECT session_id FROM session_hosts WHERE user_id=@u)) ORDER BY created_at DESC", new { o = u.OrgId, u = u.Id });
        return ids.Select(i => ViewSession(c, i)).ToList();
    }

    public SessionView GetSessionView(UserCtx u, string id)
    {
        // Used only for the access check. Its own connection is already closed, and a new one is
        // opened for the view.
        SessionFor(u, id);
        using var c = Db.Open();
        return ViewSession(c, id);
    }

    /// <summary>Информация о сессии по коду — для участника по приглашению.</summary>
    public SessionPublic PublicInfo(string code)
    {
        var s = SessionByCode(code);
        using var conn = Db.Open();
        conn.QueryFirst<PubRow>("SELECT * FROM publications WHERE id=@p", new { p = s.PublicationId });
        var pub = GetPub(s.PublicationId);
        var st = s.Settings;
        var msg = "";
        var now = Now();
        // Message priority: finished, entry closed, window not yet open, window passed. The
        // message is empty otherwise, and the state itself is not changed here.
        if (s.State == "finished") msg = "Сессия завершена.";
        else if (s.State == "entry_closed") msg = "Вход закрыт: новые участники не принимаются.";
        else if (st.EntryOpensAt is { } o && o > now) msg = $"Вход откроется {o.ToLocalTime():dd.MM.yyyy HH:mm}.";
        else if (st.EntryClosesAt is { } e && e < now) msg = "Окно входа закончилось.";
        return new SessionPublic
        {
            Code = FormatCode(s.Code), Title = s.Title, State = s.State, Mode = st.Mode, Admission = st.Admission,
            Settings = PublicSettings(st),
            Notice = DataNotice.Build(st, Opt.Lan || st.Lan ? "компьютер преподавателя (локальная сеть)" : "сервер «" + Opt.Name + "»"),
            ProjectTitle = pub.Full.Project.Title, Description = pub.Full.Project.Description, Instructions = pub.Full.Project.Instructions,
            Questions = st.Mode != "practice"
                ? (pub.Full.Project.Rules.TakeN ?? pub.Full.Project.GradedPool().Count())
                : pub.Full.Project.GradedPool().Count(),
            CaptchaRequired = Captcha.Configured && st.Captcha == "always" && !st.Lan,
            ServerName = Opt.Name,
            Message = msg,
        };
    }

    static SessionSettings PublicSettings(SessionSettings s) => Json.Clone(s);

    /// <summary>Действия преподавателя над сессией.</summary>
    public SessionView SessionAction(UserCtx u, string id, string action, ReasonRequest? req = null)
    {
        // SessionFor both authorizes the user and supplies the current state that each case
        // checks.
        var s = SessionFor(u, id);
        var r = req?.Reason?.Trim() ?? "";
        string state;
        using (var c = Db.Open())
        {
        // Each case checks the current state, updates the row, audits, and sets state for the
        // notification sent after the connection closes.
        switch (action)
        {
            case "close-entry":
                if (s.State != "open") throw new ApiException(409, "bad_state", "Вход можно закрыть только у открытой сессии.");
                c.Execute("UPDATE sessions SET state='entry_closed', entry_closed_at=@n WHERE id=@i", new { n = Now(), i = id });
                Audit(c, s.OrgId, id, u.Login, "session.close_entry", r); state = "entry_closed"; break;
            case "finish":
                if (s.State == "finished") throw new ApiException(409, "bad_state", "Сессия уже завершена.");
                // The returned count goes into the audit text.
                var n = FinishAllAttempts(id, "closed_by_host");
                c.Execute("UPDATE sessions SET state='finished', finished_at=@n WHERE id=@i", new { n = Now(), i = id });
                // A running tournament or one still in registration is finished together with the
                // session.
                if (s.TournamentState is "running" or "registration") c.Execute("UPDATE sessions SET tournament_state='finished' WHERE id=@i", new { i = id });
                Audit(c, s.OrgId, id, u.Login, "session.finish", $"завершено активных попыток: {n}. {r}"); state = "finished"; break;
            case "reopen":
                if (s.State == "open") throw new ApiException(409, "bad_state", "Сессия уже открыта.");
                if (!LicenseFor(s.OrgId).CanCreate) throw new ApiException(402, "license_expired", "Срок лицензии истёк.");
                // Reopening works from entry_closed or finished and clears both timestamps. It
                // needs a license that still allows creation.
                c.Execute("UPDATE sessions SET state='open', finished_at=NULL, entry_closed_at=NULL WHERE id=@i", new { i = id });
                // A finished tournament returns to registration.
                if (s.TournamentState == "finished") c.Execute("UPDATE sessions SET tournament_state='registration' WHERE id=@i", new { i = id });
                Audit(c, s.OrgId, id, u.Login, "session.reopen", r); state = "open"; break;
            case "release-results":
                // Release-results has no state check and leaves the state unchanged.
                c.Execute("UPDATE sessions SET results_released=1 WHERE id=@i", new { i = id });
                Audit(c, s.OrgId, id, u.Login, "session.release_results", r); state = s.State; break;
            default: throw new ApiException(400, "bad_action", "Неизвестное действие.");
        }
        }
        // Publishes the new state and the action name to the session's subscribers.
        Hub.Publish(id, "session", new { state, action });
        // A fresh connection reads the updated row for the response.
        using var cf = Db.Open(); return ViewSession(cf, id);
    }
}
