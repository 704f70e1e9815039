/*
 * Handles a participant's entry into a session by code and builds the state of the play screen.
 * JoinAsync checks rate limits, session and tournament state, the invite, names and admission
 * rules. It then creates or refreshes the participant row, stores a hashed participant token and
 * records a network event. RecordIp logs each event under an address group and calls EvaluateIp,
 * which counts participants and attempts in a recent window and raises or refreshes deduplicated
 * signals through UpsertSignal. GetPlayState counts used and allowed attempts and asks CanStart
 * and ResultsReleased whether a new attempt may begin and whether results may be shown.
 */
namespace Selrelia.Server;

using System.Net;
using System.Text.Json;
using Dapper;
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;

/// <summary>Экран ввода кода, вход участника/студента, игровой экран попытки.</summary>
public partial class App
{
    /// <summary>Записывает событие сетевого входа (анти‑читинг: сигнал без причин‑запретов).</summary>
    public void RecordIp(Microsoft.Data.Sqlite.SqliteConnection c, SessionRow s, string? participantId, string? attemptId,
        string kind, IPAddress ip)
    {
        // Nothing is recorded or evaluated when IP signals are disabled, or when either the
        // session settings or the global options select LAN mode.
        if (!s.Settings.IpSignals || s.Settings.Lan || Opt.Lan)
        {
            return;
        }
        var group = IpGroup(s.Id, ip);
        // The event stores only the group key from IpGroup, not the raw address. EvaluateIp later
        // counts the kinds "start", "join" and "register".
        c.Execute("INSERT INTO ip_events(session_id,ip_group,participant_id,attempt_id,kind,at) VALUES(@s,@g,@p,@a,@k,@t)",
            new { s = s.Id, g = group, p = participantId, a = attemptId, k = kind, t = Now() });
        // The raw address goes to ip_full only while the session's IpFullUntil is still in the
        // future, and the row expires at that same moment.
        if (s.IpFullUntil is { } until && until > Now())
        {
            c.Execute("INSERT INTO ip_full(session_id,ip_group,ip,expires_at) VALUES(@s,@g,@ip,@e)",
                new { s = s.Id, g = group, ip = ip.ToString(), e = until });
        }
        // Evaluation runs after the insert, so the current event is already among the counted
        // rows.
        EvaluateIp(c, s, group, participantId);
    }

    private void EvaluateIp(Microsoft.Data.Sqlite.SqliteConnection c, SessionRow s, string group, string? participantId)
    {
        var st = s.Settings;
        // The window is relative to now. With IpWindowMinutes = 10, only events stamped later than
        // ten minutes ago are loaded.
        var since = Now().AddMinutes(-st.IpWindowMinutes);
        var rows = c.Query<(string? participantId, string? attemptId, string kind)>(
            "SELECT participant_id, attempt_id, kind FROM ip_events WHERE session_id=@s AND ip_group=@g AND at>@t",
            new { s = s.Id, g = group, t = since }).ToList();
        // Events without a participant or attempt are left out of these distinct counts. Three
        // joins by the same participant count as one participant.
        var participants = rows.Where(e => e.participantId != null).Select(e => e.participantId!).Distinct().Count();
        var attempts = rows.Where(e => e.attemptId != null).Select(e => e.attemptId!).Distinct().Count();
        // Example: with a threshold of 3, events from participants A, B and C in one group give 3
        // ≥ 3 and raise a warning. The dedupe key "ip:" plus the group keeps one open signal per
        // group, and later evaluations rewrite its counts.
        if (participants >= st.IpParticipantThreshold)
        {
            var msg = $"Один сетевой адрес · {participants} участников · {attempts} попыток за {st.IpWindowMinutes} минут";
            UpsertSignal(c, s.Id, "ip_group", "ip:" + group, msg, "warning", null, null,
                Selrelia.Core.Model.Json.Ser(new { ipGroup = group, participants, attempts }));
        }
        // The repeat check covers only the participant of the current event, and only when that
        // participant is known.
        if (participantId != null)
        {
            var starts = rows.Count(e => e.participantId == participantId && e.kind == "start");
            var logins = rows.Count(e => e.participantId == participantId && (e.kind == "join" || e.kind == "register"));
            var attemptsUsed = rows.Where(e => e.participantId == participantId && e.attemptId != null)
                .Select(e => e.attemptId!).Distinct().Count();
            // The limits are fixed: a fourth start, or a ninth join or register within the window,
            // triggers an info signal keyed by participant.
            if (starts > 3 || logins > 8)
            {
                UpsertSignal(c, s.Id, "repeat", "rep:" + participantId,
                    $"Один участник · повторные обращения: входов {logins}, стартов {starts}, попыток {attemptsUsed} за {st.IpWindowMinutes} минут",
                    "info", null, participantId, null);
            }
        }
    }

    private void UpsertSignal(Microsoft.Data.Sqlite.SqliteConnection c, string sessionId, string kind, string dedupe,
        string summary, string severity, string? attemptId, string? participantId, string? data)
    {
        // Only an unresolved signal with the same dedupe key is rewritten. Summary and data
        // change, while kind, severity and created_at keep their first values.
        var updated = c.Execute("UPDATE signals SET summary=@m, data_json=@d WHERE session_id=@s AND dedupe=@k AND resolved_at IS NULL",
            new { s = sessionId, k = dedupe, m = summary, d = data });
        // When no open signal matched, either because none exists or because all were resolved, a
        // new row with a fresh id is inserted. INSERT OR IGNORE skips the row instead of raising
        // an error if it conflicts with a table constraint.
        if (updated == 0)
        {
            c.Execute("INSERT OR IGNORE INTO signals(id,session_id,attempt_id,participant_id,kind,severity,summary,data_json,created_at,dedupe) " +
                "VALUES(@i,@s,@a,@p,@k,@v,@m,@d,@t,@dd)",
                new { i = Ids.New(), s = sessionId, a = attemptId, p = participantId, k = kind, v = severity, m = summary, d = data, t = Now(), dd = dedupe });
        }
    }

    /// <summary>
    /// Normalises the client-supplied key, which JoinAsync uses as a fallback identity.
    /// </summary>
    private static string? CleanClientKey(string? k)
    {
        if (string.IsNullOrWhiteSpace(k))
        {
            return null;
        }
        // Keeps only letters, digits, '-' and '_', cut to 64 characters, so "ab c!-1" becomes
        // "abc-1". A key made only of other characters comes back as an empty string rather than
        // null.
        return new string(k.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').Take(64).ToArray());
    }

    /// <summary>Вход в сессию: пересоздание устройства поверх существующего участника.</summary>
    public async Task<JoinResponse> JoinAsync(string code, JoinRequest req, IPAddress ip)
    {
        var session = SessionByCode(code);
        var st = session.Settings;
        var group = IpGroup(session.Id, ip);
        // The first limit is per address group: 600 joins per minute. It is checked before the
        // session state, so requests for closed sessions also count. The retry delay is passed
        // into the 429 error.
        if (!Limiter.Allow("joinip:" + group, 600, TimeSpan.FromMinutes(1), out var retry))
        {
            throw new ApiException(429, "rate_limited", "Слишком много обращений с вашего адреса. Подождите немного.", retry);
        }
        var now = Now();
        if (session.State == "finished")
        {
            throw new ApiException(410, "session_closed", "Сессия завершена: вход закрыт.");
        }
        // Taken together, the conditions reject only when the mode is tournament and the
        // tournament state is "finished".
        if (session.TournamentState is not ("registration" or "running") && st.Mode == "tournament" && session.TournamentState == "finished")
        {
            throw new ApiException(410, "session_closed", "Турнир завершён.");
        }
        string? inviteId = null;
        string? inviteLabel = null;
        // The token is matched by its hash within this session only. An unknown token or a
        // non-active invite is refused even where admission does not require invites.
        if (!string.IsNullOrEmpty(req.InviteToken))
        {
            using var c = Db.Open();
            var inv = c.QueryFirstOrDefault<(string Id, string Label, string State)?>(
                "SELECT id AS Id, label AS Label, state AS State FROM invites WHERE token_hash=@h AND session_id=@s",
                new { h = Sec.Hash(req.InviteToken), s = session.Id });
            if (inv == null)
            {
                throw new ApiException(403, "bad_invite", "Приглашение недействительно для этой сессии.");
            }
            if (inv.Value.State != "active")
            {
                throw new ApiException(403, "invite_revoked", "Приглашение отозвано преподавателем.");
            }
            inviteId = inv.Value.Id;
            inviteLabel = inv.Value.Label;
        }
        if (st.Admission == "invite" && inviteId == null)
        {
            throw new ApiException(403, "invite_required", "Для входа нужно индивидуальное приглашение от преподавателя.");
        }
        // A real name is mandatory only when the settings require it, the session is not anonymous
        // and no invite label can stand in for it.
        var name = Sec.CleanName(req.Name, st.RequireName && !st.Anonymous && inviteLabel == null, "Фамилия и имя");
        if (!name.ok)
        {
            throw new ApiException(400, "bad_name", name.error);
        }
        var nick = Sec.CleanName(req.Nickname, false, "Псевдоним");
        if (!nick.ok)
        {
            throw new ApiException(400, "bad_name", nick.error);
        }
        var codePart = Sec.CleanName(req.ParticipantCode, st.RequireCode, "Код участника");
        if (!codePart.ok)
        {
            throw new ApiException(400, "bad_code", codePart.error);
        }
        // An anonymous session stores an empty display name and, below, no nickname, whatever was
        // sent. Otherwise the nickname is kept only when nicknames are allowed or the mode is
        // tournament.
        var displayName = st.Anonymous ? "" : name.value!;
        var nickname = st.AllowNickname || st.Mode == "tournament" ? nick.value : null;
        // An empty participant code becomes null, so it cannot form an identity.
        var participantCode = codePart.value!.Length > 0 ? codePart.value : null;
        if (st.Anonymous)
        {
            nickname = null;
        }
        if (string.IsNullOrEmpty(displayName) && inviteLabel != null && !st.Anonymous)
        {
            displayName = inviteLabel;
        }
        if (st.Mode == "tournament" && string.IsNullOrWhiteSpace(nickname) && string.IsNullOrWhiteSpace(displayName))
        {
            throw new ApiException(400, "bad_name", "Для турнира укажите псевдоним или имя.");
        }
        // Identity precedence is invite id, then the lower-cased participant code, then the
        // cleaned client key, else a random value. The code "AB12" gives "c:ab12", so codes that
        // differ only in case reach the same participant. A random "r:" identity matches no
        // existing row, so each such join creates a new participant.
        var ident = inviteId != null ? "i:" + inviteId
            : participantCode != null ? "c:" + participantCode.ToLowerInvariant()
            : CleanClientKey(req.ClientKey) is { } k ? "k:" + k : "r:" + Ids.Long();
        // The second limit is 15 joins per minute per identity within the session, and it reuses
        // retry for the error.
        if (!Limiter.Allow("join:" + session.Id + ":" + ident, 15, TimeSpan.FromMinutes(1), out retry))
        {
            throw new ApiException(429, "rate_limited", "Слишком частые попытки входа для этого участника.", retry);
        }
        PartRow? existing;
        bool hasActiveAttempt;
        using (var c = Db.Open())
        {
            existing = c.QueryFirstOrDefault<PartRow>("SELECT * FROM participants WHERE session_id=@s AND ident=@i",
                new { s = session.Id, i = ident });
            // An active attempt later lets the captcha be skipped and stops display data from
            // being changed.
            hasActiveAttempt = existing != null && c.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM attempts WHERE participant_id=@p AND state='active'", new { p = existing.Id }) > 0;
        }

        // This check and the entry-window checks below apply only to newcomers, so an existing
        // participant can always rejoin. The opening time is ignored in tournament mode.
        if (st.Admission == "prereg" && existing == null)
        {
            throw new ApiException(403, "not_registered",
                "Вас нет в списке предварительной регистрации. Проверьте код участника или обратитесь к преподавателю.");
        }
        if (session.State == "entry_closed" && existing == null)
        {
            throw new ApiException(403, "entry_closed", "Вход закрыт: новые участники не принимаются.");
        }
        if (existing == null && st.EntryOpensAt is { } entryOpens && entryOpens > now && st.Mode != "tournament")
        {
            throw new ApiException(403, "not_open_yet", $"Вход откроется {st.EntryOpensAt!.Value.ToLocalTime():dd.MM.yyyy HH:mm}.");
        }
        if (existing == null && st.EntryClosesAt is { } entryCloses && entryCloses < now)
        {
            throw new ApiException(403, "entry_closed", "Окно входа закончилось.");
        }
        // Invite holders and participants resuming an active attempt skip the captcha. Otherwise a
        // pass is consumed for the "join" purpose and this session's code.
        if (inviteId == null && !hasActiveAttempt && Captcha.Required(session, group))
        {
            if (string.IsNullOrEmpty(req.CaptchaPass))
            {
                throw new ApiException(428, "captcha_required",
                    "Нужно пройти проверку «я не робот». Откройте страницу проверки или попросите индивидуальное приглашение.");
            }
            if (!Captcha.ConsumePass(req.CaptchaPass, "join", session.Code))
            {
                throw new ApiException(403, "captcha_invalid", "Проверка не пройдена, просрочена или уже использована. Пройдите её заново.");
            }
        }

        var lic = LicenseFor(session.OrgId);
        var token = Sec.RandomToken();
        // An existing participant keeps its id and gets one more token next to any earlier ones.
        var partId = existing?.Id ?? Ids.New();

        using (var c = Db.Open())
        {
            if (existing == null)
            {
                // Capacity comes from the organisation's license, and null means no limit. With a
                // capacity of 30 and 30 participants already present, the join fails with 402.
                var capacity = lic.Effective.MaxParticipantsPerSession;
                if (capacity != null && c.ExecuteScalar<long>("SELECT COUNT(*) FROM participants WHERE session_id=@s", new { s = session.Id }) >= capacity)
                {
                    throw new ApiException(402, "license_limit", $"Достигнут лимит участников в сессии по лицензии ({capacity}). Обратитесь к преподавателю.");
                }
                // Registrations made in tournament mode are stored with registered = 1.
                c.Execute("INSERT INTO participants(id,session_id,ident,display_name,nickname,code,invite_id,registered,created_at,ip_group) " +
                    "VALUES(@i,@s,@id,@n,@nk,@c,@inv,@r,@t,@g)",
                    new
                    {
                        i = partId, s = session.Id, id = ident, n = displayName,
                        nk = nickname, c = participantCode,
                        inv = inviteId, r = st.Mode == "tournament" ? 1 : 0, t = now, g = group
                    });
                if (inviteId != null)
                {
                    // The invite's use count grows only when a participant is created, not on
                    // reconnects.
                    c.Execute("UPDATE invites SET uses=uses+1 WHERE id=@i", new { i = inviteId });
                }
            }
            else
            {
                // Переподключение: обновляем отображаемые данные (если нет активной попытки).
                if (!hasActiveAttempt)
                {
                    // NULLIF and COALESCE keep stored values, so an empty name or a null nickname
                    // never overwrites earlier data.
                    c.Execute("UPDATE participants SET display_name=COALESCE(NULLIF(@n,''),display_name), nickname=COALESCE(@nk,nickname) WHERE id=@i",
                        new { n = displayName, nk = nickname, i = partId });
                }
            }
            // Token expiry is the deadline, or 24 h from now, plus 2 h, and at least 1 h from now.
            // A deadline 3 h ago gives 1 h ago, which is raised to now plus 1 h.
            var deadline = st.DeadlineAt ?? now.AddHours(24);
            var tokenUntil = deadline.AddHours(2);
            if (tokenUntil < now.AddHours(1))
            {
                tokenUntil = now.AddHours(1);
            }
            // Only the hash is stored; the plain token leaves once, in the response.
            c.Execute("INSERT INTO tokens(hash,kind,subject_id,session_id,expires_at,created_at) VALUES(@h,'participant',@p,@s,@e,@n)",
                new { h = Sec.Hash(token), p = partId, s = session.Id, e = tokenUntil, n = now });
            // Uses the same connection after the participant row exists. Tournament mode records
            // the kind "register" instead of "join".
            RecordIp(c, session, partId, null, st.Mode == "tournament" ? "register" : "join", ip);
        }
        // Notifies the session's "participants" channel with an empty payload.
        Hub.Publish(session.Id, "participants", new { });
        // The shown name falls back from display name to nickname, then participant code, then a
        // generic label.
        return new JoinResponse
        {
            Token = token,
            ParticipantId = partId,
            DisplayName = !string.IsNullOrEmpty(displayName) ? displayName : nickname ?? participantCode ?? "Участник",
            Registered = st.Mode == "tournament",
            Session = PublicInfo(code)
        };
    }

    /// <summary>Состояние игрового экрана.</summary>
    public PlayState GetPlayState(PartCtx ctx)
    {
        using var c = Db.Open();
        // The session is read again from the database, so states changed since ctx was built are
        // seen.
        var session = c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i", new { i = ctx.S.Id });
        var p = ctx.P;
        var st = session.Settings;
        // ExpireOverdue runs before attempts are read, so any state it changes is reflected below.
        ExpireOverdue(c, session.Id);
        var attempts = c.Query<AttRow>("SELECT * FROM attempts WHERE participant_id=@p ORDER BY number", new { p = p.Id }).ToList();
        var active = attempts.FirstOrDefault(a => a.State == "active");
        // Voided attempts are not counted, and extra attempts raise the limit. With MaxAttempts 2,
        // ExtraAttempts 1 and attempts [submitted, voided], the result is 1 of 3 used.
        var usedAttempts = attempts.Count(a => a.State != "voided");
        var allowed = st.MaxAttempts + (int)p.ExtraAttempts;
        var now = Now();
        // Without an active attempt, the one with the highest number is reported. A lease is given
        // only in strict mode. WaitingCount counts all participants, Registered only registered
        // ones.
        var ps = new PlayState
        {
            SessionState = session.State,
            TournamentState = session.TournamentState,
            AttemptId = active?.Id ?? attempts.LastOrDefault()?.Id,
            AttemptState = active?.State ?? attempts.LastOrDefault()?.State,
            AttemptsUsed = usedAttempts,
            AttemptsAllowed = allowed,
            DeadlineAt = active?.DeadlineAt,
            LeaseUntil = st.StrictMode ? now.AddSeconds(st.LeaseSeconds) : null,
            DisplayName = DisplayOf(p, 0),
            ServerTime = now,
            WaitingCount = (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM participants WHERE session_id=@s", new { s = session.Id }),
            Registered = (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM participants WHERE session_id=@s AND registered=1", new { s = session.Id })
        };
        // Results need at least one submitted attempt and a release by the session rules.
        ps.ResultsAvailable = attempts.Any(a => a.State == "submitted") && ResultsReleased(session, st);
        var (canStart, message) = CanStart(session, p, usedAttempts, allowed, active != null);
        ps.CanStart = canStart;
        ps.Message = message;
        return ps;
    }

    /// <summary>
    /// Practice mode always releases results. An unknown ResultsRelease value means results are not
    /// released.
    /// </summary>
    private bool ResultsReleased(SessionRow s, SessionSettings st) =>
        st.Mode == "practice" || st.ResultsRelease switch
        {
            "immediate" => true,
            "after_close" => s.State == "finished",
            "manual" => s.ResultsReleased != 0,
            _ => false
        };

    /// <summary>
    /// Order matters: an active attempt may be continued even after the session finished or the
    /// deadline passed. The other checks run in turn: session state, entry window, deadline,
    /// tournament state, attempt count.
    /// </summary>
    private (bool Ok, string? Message) CanStart(SessionRow s, PartRow p, int used, int allowed, bool hasActive)
    {
        var st = s.Settings;
        var now = Now();
        if (hasActive)
        {
            return (true, "Есть начатая попытка — её можно продолжить.");
        }
        if (s.State == "finished")
        {
            return (false, "Сессия завершена.");
        }
        if (s.State == "entry_closed")
        {
            return (false, "Вход закрыт: новые попытки не начинаются.");
        }
        if (st.EntryOpensAt is { } opens && opens > now && st.Mode != "tournament")
        {
            return (false, $"Вход откроется {st.EntryOpensAt!.Value.ToLocalTime():dd.MM.yyyy HH:mm}.");
        }
        if (st.EntryClosesAt is { } closes && closes < now)
        {
            return (false, "Окно входа закончилось.");
        }
        if (st.DeadlineAt is { } dl && dl < now)
        {
            return (false, "Общий дедлайн прошёл.");
        }
        if (st.Mode == "tournament" && s.TournamentState != "running")
        {
            return (false, s.TournamentState == "finished" ? "Раунд завершён." : "Ждём общего старта от ведущего.");
        }
        // With 3 used of 3 allowed, starting is refused until extra attempts are granted.
        if (used >= allowed)
        {
            return (false, $"Попытки исчерпаны ({used} из {allowed}). Пересдачу может разрешить преподаватель.");
        }
        return (true, null);
    }
}
