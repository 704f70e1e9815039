/*
 * Decides whether a join needs a captcha and verifies tokens either with Cloudflare Turnstile or
 * against a locally generated arithmetic answer. It also runs the standalone-page flow. Begin
 * stores a pending challenge row and returns its URL. CompleteAsync verifies the submitted token,
 * marks the row passed with the hash of a fresh random pass, and keeps the plain pass in memory.
 * Status hands that pass to the polling app once. ConsumePass then moves the row from passed to
 * used, but only for the matching purpose and session code while it is unexpired.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Dapper;

namespace Selrelia.Server;

/// <summary>Результат проверки выданного клиентом капча-токена.</summary>
public record CaptchaResult(bool Ok, bool ProviderFailed, string? Error);

/// <summary>Проверка капчи: Cloudflare Turnstile — основной провайдер, локальная капча —
/// запасной и адаптивный. Проверку нельзя обойти изменением приложения: токен проверяется здесь.</summary>
public class Captcha
{
    readonly App _app;
    HttpClient? _http;
    /// <summary>
    /// Maps challenge id to the plain pass. It lives only in process memory, so after a restart a
    /// passed challenge reports "consumed" and its pass cannot be collected.
    /// </summary>
    readonly ConcurrentDictionary<string, string> _lastPass = new();

    public Captcha(App app) => _app = app;

    public string Provider => _app.Opt.CaptchaProvider;
    public bool Configured => Provider is "turnstile" or "local";

    /// <summary>
    /// Created lazily on first use and reused. A handler from the options replaces the default
    /// transport. The 8-second timeout surfaces as TaskCanceledException, which verification treats
    /// as a provider failure.
    /// </summary>
    HttpClient Http => _http ??= _app.Opt.CaptchaHttpHandler != null
        ? new HttpClient(_app.Opt.CaptchaHttpHandler) { Timeout = TimeSpan.FromSeconds(8) }
        : new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>Нужна ли капча для этого захода.</summary>
    public bool Required(SessionRow s, string ipGroup)
    {
        var mode = s.Settings.Captcha;
        if (mode == "off" || !Configured) return false;
        if (s.Settings.Lan) return false; // локальная аудитория без выхода в интернет
        if (mode == "always") return true;
        using var conn = _app.Db.Open();
        var now = _app.Now();
        // Counts joins and registrations from this IP group in the last 10 minutes; with a
        // threshold of 3, a third recent join makes the next one require a captcha.
        var recent = conn.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM ip_events WHERE session_id=@s AND ip_group=@g AND kind IN ('join','register') AND at>@t",
            new { s = s.Id, g = ipGroup, t = now.AddMinutes(-10) });
        if (recent >= _app.Opt.CaptchaAdaptiveJoinsPerGroup) return true;
        // The second test is session-wide over a shorter 5-minute window, so a burst spread across
        // many IP groups still triggers the captcha.
        var sessionJoins = conn.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM ip_events WHERE session_id=@s AND kind IN ('join','register') AND at>@t",
            new { s = s.Id, t = now.AddMinutes(-5) });
        return sessionJoins >= _app.Opt.CaptchaAdaptiveJoinsPerSession;
    }

    /// <summary>Проверяет токен у провайдера. Один и тот же токен нельзя использовать дважды.</summary>
    public async Task<CaptchaResult> VerifyTokenAsync(string token, IPAddress? ip, string? challengeData = null)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length > 4096)
            return new CaptchaResult(false, false, "Пустой или некорректный токен.");
        // Локальный ответ — короткое число, привязанное к своей одноразовой проверке: общий учёт токенов не для него.
        if (Provider == "local")
        {
            // The local answer is compared trimmed and case-insensitively with the stored answer;
            // a null challengeData always fails. Local answers never enter captcha_used, because
            // each one is bound to its own single-use challenge.
            return challengeData != null && string.Equals(token.Trim(), challengeData,
                StringComparison.OrdinalIgnoreCase)
                ? new CaptchaResult(true, false, null) : new CaptchaResult(false, false, "Неверный ответ.");
        }
        var h = Sec.Hash(token);
        using (var conn = _app.Db.Open())
        {
            // Rows older than 30 minutes are pruned before the insert, which keeps the table small
            // while still covering a token's useful lifetime.
            conn.Execute("DELETE FROM captcha_used WHERE used_at<@t", new { t = _app.Now().AddMinutes(-30) });
            // The hash is recorded before the provider is asked. A duplicate insert affects 0 rows
            // and is rejected, and a token that later fails verification cannot be retried either.
            if (conn.Execute("INSERT OR IGNORE INTO captcha_used(hash,used_at) VALUES(@h,@t)",
                    new { h, t = _app.Now() }) == 0)
                return new CaptchaResult(false, false, "Этот токен уже использован.");
        }
        // Any provider value other than "local" or "turnstile" is reported as a provider failure,
        // not as a wrong answer.
        if (Provider != "turnstile") return new CaptchaResult(false, true, "Капча не настроена.");
        try
        {
            var form = new List<KeyValuePair<string, string>>
            {
                new("secret", _app.Opt.TurnstileSecret ?? ""),
                new("response", token),
            };
            if (ip != null) form.Add(new("remoteip", ip.ToString()));
            using var resp = await Http.PostAsync(_app.Opt.TurnstileVerifyUrl, new FormUrlEncodedContent(form));
            // Only 5xx responses count as provider outages; other statuses fall through and their
            // JSON body is read.
            if ((int)resp.StatusCode >= 500)
                return new CaptchaResult(false, true, "Сервис капчи временно недоступен.");
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (doc.RootElement.TryGetProperty("success", out var ok) && ok.GetBoolean())
                return new CaptchaResult(true, false, null);
            // The error codes decide the fault. Internal errors and secret problems blame the
            // service or the server setup, while timeouts, duplicates and anything else blame the
            // token.
            var errors = doc.RootElement.TryGetProperty("error-codes", out var er)
                ? er.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
            if (errors.Contains("internal-error"))
                return new CaptchaResult(false, true, "Внутренняя ошибка сервиса капчи.");
            if (errors.Contains("timeout-or-duplicate"))
                return new CaptchaResult(false, false, "Токен просрочен или уже использован.");
            if (errors.Contains("invalid-input-secret") || errors.Contains("missing-input-secret"))
                return new CaptchaResult(false, true, "Секрет капчи на сервере настроен неверно.");
            return new CaptchaResult(false, false, "Проверка не пройдена: " + string.Join(", ", errors));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new CaptchaResult(false, true, "Сервис капчи недоступен.");
        }
    }

    // --------------------------------------------- отдельная запасная страница

    /// <summary>Создаёт журнальную запись проверки: её id идёт в ссылку на отдельную страницу.</summary>
    public (string id, string url, DateTime expiresAt) Begin(string purpose, string? sessionCode,
        string? ipGroup, string baseUrl)
    {
        if (!Configured) throw new ApiException(400, "captcha_off", "Капча на этом сервере не настроена.");
        var id = Sec.RandomToken(16);
        var expires = _app.Now().AddMinutes(10);
        string? data = null;
        if (Provider == "local")
        {
            // GetInt32's upper bound is exclusive, so a is 10–39 and b is 2–8. For a=17 and b=5,
            // data is "22|17 + 5": the answer comes before the bar and the question after it.
            var a = RandomNumberGenerator.GetInt32(10, 40);
            var b = RandomNumberGenerator.GetInt32(2, 9);
            data = (a + b) + "|" + $"{a} + {b}";   // ответ хранится в журнале
            using var conn = _app.Db.Open();
            conn.Execute("INSERT INTO captcha_challenges(id,purpose,session_code,state,created_at,expires_at,data,ip_group) " +
                "VALUES(@i,@p,@s,'pending',@n,@e,@d,@g)",
                new { i = id, p = purpose, s = sessionCode, n = _app.Now(), e = expires, d = data, g = ipGroup });
        }
        else
        {
            using var conn = _app.Db.Open();
            conn.Execute("INSERT INTO captcha_challenges(id,purpose,session_code,state,created_at,expires_at,ip_group) " +
                "VALUES(@i,@p,@s,'pending',@n,@e,@g)",
                new { i = id, p = purpose, s = sessionCode, n = _app.Now(), e = expires, g = ipGroup });
        }
        // A trailing slash on baseUrl is dropped so the link does not get a double slash.
        return (id, baseUrl.TrimEnd('/') + "/captcha/" + id, expires);
    }

    public ChallengeRow? Get(string id)
    {
        using var conn = _app.Db.Open();
        return conn.QueryFirstOrDefault<ChallengeRow>(
            "SELECT id AS Id, purpose AS Purpose, session_code AS SessionCode, state AS State, " +
            "expires_at AS ExpiresAt, pass_hash AS PassHash, data AS Data FROM captcha_challenges WHERE id=@i",
            new { i = id });
    }

    /// <summary>Локальная арифметическая загадка: вопрос без ответа.</summary>
    public string? LocalQuestion(ChallengeRow ch) => ch.Data?.Split('|').ElementAtOrDefault(1);

    /// <summary>Экран отправил токен: проверяем у провайдера, разбираем отказ, отдаём пропуск приложению.</summary>
    public async Task<(bool ok, string message)> CompleteAsync(string id, string token, IPAddress? ip)
    {
        var ch = Get(id);
        if (ch == null || ch.ExpiresAt < _app.Now()) return (false, "Проверка устарела. Вернитесь в приложение и начните заново.");
        if (ch.State != "pending") return (false, "Эта проверка уже завершена.");
        // Passes the answer part of the stored data; for Turnstile challenges Data is null, so
        // challengeData is null as well.
        var r = await VerifyTokenAsync(token, ip, ch.Data?.Split('|').FirstOrDefault());
        if (r.ProviderFailed)
        {
            // Политика: запасной вариант — ограниченный режим, только если он включён в настройках.
            if (_app.Opt.CaptchaOnProviderFailure == "allow_limited")
            {
                // This update has no state='pending' guard, unlike the normal path, so a degraded
                // completion overwrites whatever pass hash the row had.
                using var conn = _app.Db.Open();
                var pass = Sec.RandomToken(16);
                conn.Execute("UPDATE captcha_challenges SET state='passed', pass_hash=@h WHERE id=@i",
                    new { h = Sec.Hash(pass), i = id });
                // Registers one hit under a per-session "degraded:" key on the shared limiter; the
                // result is discarded.
                _app.Limiter.Allow("degraded:" + ch.SessionCode, 1, TimeSpan.FromSeconds(1), out _);
                _lastPass[id] = pass;
                return (true, "Сервис проверки недоступен — вход разрешён в ограниченном режиме.");
            }
            return (false, "Сервис проверки временно недоступен. Попросите у преподавателя индивидуальное приглашение — для него капча не нужна.");
        }
        if (!r.Ok) return (false, r.Error ?? "Проверка не пройдена.");
        // The plain pass never reaches the database; only its hash is written.
        var appPass = Sec.RandomToken(16);             // пропуск уходит в приложение через poll
        // The state='pending' condition makes completion atomic: if two submissions race, only the
        // one whose update changes a row gets a pass.
        using (var conn = _app.Db.Open())
            if (conn.Execute("UPDATE captcha_challenges SET state='passed', pass_hash=@h WHERE id=@i AND state='pending'",
                new { h = Sec.Hash(appPass), i = id }) == 0) return (false, "Эта проверка уже завершена.");
        _lastPass[id] = appPass;
        return (true, "Проверка пройдена. Можно вернуться в приложение.");
    }

    /// <summary>Состояние проверки. Пропуск хранится в памяти процесса и отдаётся приложению
    /// один раз; в базе лежит только его хеш.</summary>
    public (string state, string? pass) Status(string id)
    {
        var ch = Get(id);
        if (ch == null) return ("unknown", null);
        if (ch.ExpiresAt < _app.Now()) return ("expired", null);
        // TryRemove hands the pass to the first poll only. Later polls of a passed row get
        // "consumed", and expiry is checked first, so an expired challenge never yields its pass.
        if (ch.State == "passed" && _lastPass.TryRemove(id, out var p)) return ("passed", p);
        return (ch.State == "passed" ? "consumed" : ch.State, null);
    }

    /// <summary>Пропуск приложения погашается ровно один раз: повтор — новая проверка.</summary>
    public bool ConsumePass(string pass, string purpose, string sessionCode)
    {
        // An empty pass is refused before hashing, so it can never match a stored hash.
        if (string.IsNullOrEmpty(pass)) return false;
        using var conn = _app.Db.Open();
        var h = Sec.Hash(pass);
        // Success requires exactly one updated row. A second use finds the state already 'used'
        // and fails, as does a pass presented for another purpose or session code.
        return conn.Execute("UPDATE captcha_challenges SET state='used' WHERE pass_hash=@h AND state='passed' " +
            "AND purpose=@p AND session_code=@s AND expires_at>@t", new { h, p = purpose, s = sessionCode, t = _app.Now() }) == 1;
    }

    /// <summary>
    /// Filled by Get through column aliases; Data holds the local "answer|question" pair and is
    /// null for Turnstile challenges.
    /// </summary>
    public class ChallengeRow
    {
        public string Id { get; set; } = ""; public string Purpose { get; set; } = "";
        public string SessionCode { get; set; } = ""; public string State { get; set; } = "";
        public DateTime ExpiresAt { get; set; }
        public string? PassHash { get; set; }
        public string? Data { get; set; }
    }
}
