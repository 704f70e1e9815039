/*
 * Wraps one HttpClient around a server's JSON API for three kinds of caller: a test taker (session
 * lookup, join, captcha, play state, answers, submission, live events), an author or administrator
 * (login, publications, sessions, grading, export), and license lease and module download calls.
 * Most calls go Get/Run/RunNoContent → Send → ReadAs/FromError, so transport failures and error
 * responses surface as ClientException with an ErrorKind and a one-sentence message. Token is
 * shared state: LoginAsync sets it, and every later request built by Send or ListenAsync carries
 * it. Info and Skew are set only by InfoAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Selrelia.Core;
using Selrelia.Core.IO;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;
using Loc = Selrelia.Core.Loc;

namespace Selrelia.Client;

/// <summary>
/// Клиент API сетевого режима. Соединения выборочно закрытого узла обёрнуты в понятные
/// ошибки: пользователь никогда не видит «HttpRequestException»/stack trace, а видит
/// одну фразу «нет связи — ответы сохранены, мы их отправим позже».
/// </summary>
public sealed class TmClient : IDisposable
{
    /// <summary>
    /// The only HttpClient for every call; since its BaseAddress is Base, all API paths below are
    /// relative and resolve against the parsed server address.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Server address as normalized by ServerAddress.Parse in the constructor.
    /// </summary>
    public Uri Base { get; }
    public string? Token { get; set; }
    /// <summary>
    /// Stays null until InfoAsync succeeds; it is assigned only after both API version checks pass.
    /// </summary>
    public ServerInfo? Info { get; private set; }
    /// <summary>Смещение часов сервера относительно этого узла.</summary>
    public TimeSpan Skew { get; private set; }

    /// <summary>
    /// The out value of ServerAddress.Parse is discarded. A supplied handler is used unchanged;
    /// otherwise a SocketsHttpHandler with an 8-second connect limit and a 5-minute pooled
    /// connection lifetime is created.
    /// </summary>
    public TmClient(string address, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        Base = ServerAddress.Parse(address, out _);
        _http = handler != null
            ? new HttpClient(handler)
            : new HttpClient(new SocketsHttpHandler
                {
                    ConnectTimeout = TimeSpan.FromSeconds(8),
                    PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                });
        // The default is 20 seconds per request. When HttpClient hits this limit it throws
        // TaskCanceledException without the caller's token being cancelled, and Send turns that
        // into ErrorKind.Timeout.
        _http.Timeout = timeout ?? TimeSpan.FromSeconds(20);
        _http.BaseAddress = Base;
        // Every request carries this fixed User-Agent product token.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Testograf/1.0");
    }

    // ------------------ запросы ------------------

    private async Task<HttpResponseMessage> Send(HttpMethod m, string path, HttpContent? content = null, CancellationToken ct = default)
    {
        // Disposing the request also disposes its content. The response is returned undisposed, so
        // each caller owns it and wraps it in using.
        using var req = new HttpRequestMessage(m, path) { Content = content };
        // The filter on TaskCanceledException separates an HttpClient timeout (caller's token not
        // cancelled, so ErrorKind.Timeout) from a real caller cancellation, which propagates
        // unchanged.
        try
        {
            // Token is read on every call, so a token set by LoginAsync applies from the next
            // request onward.
            if (Token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            // ResponseHeadersRead returns once headers arrive. The body is read later by ReadAs or
            // the caller, so the response must stay alive until then.
            return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException ex) { throw Classify(ex); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new ClientException(ErrorKind.Timeout, Loc.S("Сервер не отвечает (истекло время ожидания). Проверьте соединение — ответы сохранены на этом компьютере.")); }
    }

    /// <summary>Не «HttpRequestException: ...» с трейсом, а ErrorKind с понятной причиной.</summary>
    private static ClientException Classify(HttpRequestException ex)
    {
        // Сокет-причина лежит в цепочке: узнать «проверьте адрес» можно и по сертификату (выдан
        // на другое имя — частый случай: адрес по IP, а сертификат на имя хоста) . Узнать, что
        // по адресу нет сервера Тестографа, тоже можно — это важно и честно: «выдуманный» адрес
        // и настоящий сервер недоступны по-разному.
        if (ex.InnerException is System.Security.Authentication.AuthenticationException
            || ex.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
            return new ClientException(ErrorKind.Tls,
                Loc.S("Сертификат сервера не прошёл проверку (недоверенный, просрочен или выдан на другое имя). Проверьте адрес; для локальной сети установите сертификат как доверенный — см. памятку."));
        // TLS is checked first, so a certificate failure is never reported as a wrong address or
        // closed port.
        if (ex.InnerException is System.Net.Sockets.SocketException se)
        {
            // Host not found — имя не разрешилось, это точно однажды набранный не тот адрес.
            // Connection refused — хост есть, сервера на порту нет: не «сеть пропала», а «по
            // этому адресу Тестограф не запущен» — локалка, шкаф, где-то ещё.
            if (se.SocketErrorCode is System.Net.Sockets.SocketError.HostNotFound
                or System.Net.Sockets.SocketError.NoData)
                return new ClientException(ErrorKind.BadAddress, Loc.S("Сервер с таким адресом не найден. Проверьте, нет ли опечатки в адресе."));
            // The host resolved but nothing listens on the port, so this stays NoNetwork with a
            // port-specific message rather than becoming BadAddress.
            if (se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
                return new ClientException(ErrorKind.NoNetwork, Loc.S("Сервер не принимает соединение (не запущен или закрыт порт). Проверьте адрес и порт."));
        }
        // Fallback for everything else: socket errors with other codes, and failures with no
        // socket cause.
        return new ClientException(ErrorKind.NoNetwork,
            Loc.S("Нет связи с сервером. Проверьте подключение к сети. Ответы сохраняются на этом компьютере и будут отправлены позже."));
    }

    /// <summary>
    /// Reads the whole body, throws FromError on a non-success status, otherwise deserializes with
    /// Json.De. Any parse failure becomes BadAddress, with the parser's detail appended only when
    /// the TM_DEBUG environment variable is exactly "1".
    /// </summary>
    private async Task<T> ReadAs<T>(HttpResponseMessage r)
    {
        // Тело читается один раз: из него и выводится ответ сервера, и сообщение об ошибке.
        var body = await r.Content.ReadAsByteArrayAsync();
        // The bytes already read are passed on, because the content stream cannot be read a second
        // time for the error body.
        if (!r.IsSuccessStatusCode) throw FromError(r, body);
        try
        {
            var d = Json.De<T>(body);
            // A body that is the JSON literal null deserializes to null; throwing JsonException
            // sends it into the same BadAddress branch as malformed JSON.
            if (d == null) throw new JsonException();
            return d;
        }
        catch (JsonException ex)
        {
            // По адресу отвечает чужая программа: не «не удалось разобрать», а понятная причина.
            throw new ClientException(ErrorKind.BadAddress,
                Loc.S("По этому адресу отвечает не сервер Тестографа. Проверьте адрес.") +
                (Environment.GetEnvironmentVariable("TM_DEBUG") == "1" ? " [" + ex.Message + "]" : ""));
        }
    }

    /// <summary>
    /// Builds the exception for a non-success response, from the server's ApiError body if it has
    /// one and otherwise from the status code alone.
    /// </summary>
    private static ClientException FromError(HttpResponseMessage r, byte[]? body)
    {
        ApiError? e = null;
        // The body may be HTML or empty from some other program, so any parse exception is
        // swallowed and e stays null.
        try { e = Json.De<ApiError>(body); } catch { }
        int status = (int)r.StatusCode;
        // Example: a 404 with an HTML page gives BadAddress; a 502 with an empty body gives
        // Server, with 502 put into the message.
        if (e == null || string.IsNullOrEmpty(e.Code))
            // Код ответа без тела — чаще всего адрес указывает не на сервер Тестографа.
            // 404 — это не «сервер ответил странно», а «по этому адресу нет того, что ждём»:
            // так и говорим.
            return new ClientException(
                status == 404 ? ErrorKind.BadAddress : ErrorKind.Server,
                status == 404
                    ? Loc.S("По этому адресу нет сервера Тестографа (ошибка 404).")
                    : Loc.F("Сервер вернул ошибку {0}. Повторите позже или сообщите администратору.", status),
                status: status);
        // Known codes map to specific kinds. An unknown code falls back on status: code "foo" with
        // 409 gives Rejected, and with 503 gives Server.
        var kind = e.Code switch
        {
            "bad_code" => ErrorKind.BadCode,
            "session_closed" or "attempt_closed" or "time_over" or "entry_closed" => ErrorKind.SessionClosed,
            "unauthorized" or "bad_credentials" => ErrorKind.Unauthorized,
            "captcha_invalid" or "captcha_required" or "captcha_unavailable" => ErrorKind.Captcha,
            "rate_limited" => ErrorKind.RateLimited,
            "license_expired" or "license_limit" => ErrorKind.LicenseLimit,
            "disk_full" => ErrorKind.DiskFull,
            _ => status >= 500 ? ErrorKind.Server : ErrorKind.Rejected,
        };
        // The server's own message is shown to the user, and code, status and RetryAfter are kept
        // on the exception for callers.
        return new ClientException(kind, e.Message, e.Code, status, e.RetryAfter);
    }

    /// <summary>
    /// A GET is a Run with no body.
    /// </summary>
    private Task<T> Get<T>(string path, CancellationToken ct = default) =>
        Run<T>(HttpMethod.Get, path, null, ct);

    /// <summary>
    /// A non-null body is serialized with Json.Ser as UTF-8 application/json; a null body sends no
    /// content at all, as StartAsync and TournamentAsync do.
    /// </summary>
    private async Task<T> Run<T>(HttpMethod m, string path, object? body, CancellationToken ct)
    {
        HttpContent? c = body == null ? null : new StringContent(Json.Ser(body), Encoding.UTF8, "application/json");
        // The response is disposed only after ReadAs has finished reading its body.
        using var r = await Send(m, path, c, ct);
        return await ReadAs<T>(r);
    }

    /// <summary>
    /// For endpoints whose success body is ignored; only an error body is read and parsed. No
    /// cancellation token is passed to Send here.
    /// </summary>
    private async Task RunNoContent(HttpMethod m, string path, object? body = null)
    {
        HttpContent? c = body == null ? null : new StringContent(Json.Ser(body), Encoding.UTF8, "application/json");
        using var r = await Send(m, path, c);
        if (!r.IsSuccessStatusCode) throw FromError(r, await r.Content.ReadAsByteArrayAsync());
    }

    // ------------------ ученик ------------------

    public async Task<ServerInfo> InfoAsync(CancellationToken ct = default)
    {
        // Calls that take ct pass it through, so the caller can cancel the version check.
        var i = await Get<ServerInfo>("api/v1/info", ct);
        // Example: server time 12:00:05 against local 12:00:00 gives Skew of +5 seconds. The value
        // is updated even if a version check below then throws.
        Skew = i.Time - DateTime.UtcNow;
        // Two-sided check. With Api.Version 3, a server requiring MinClientApi 4 rejects this
        // client as too old; a server reporting ApiVersion 2 is rejected as too old itself.
        if (i.MinClientApi > Api.Version)
            throw new ClientException(ErrorKind.Incompatible, Loc.F("Сервер требует более новую версию программы (API {0}, у вас {1}). Обновите Тестограф.", i.MinClientApi, Api.Version), "incompatible");
        if (i.ApiVersion < Api.Version)
            throw new ClientException(ErrorKind.Incompatible, Loc.F("Сервер слишком старый (API {0}). Попросите администратора обновить сервер.", i.ApiVersion), "incompatible");
        Info = i;
        return i;
    }

    /// <summary>
    /// The code is escaped so that spaces or slashes in it stay inside one path segment.
    /// </summary>
    public Task<SessionPublic> SessionAsync(string code) => Get<SessionPublic>($"api/v1/sessions/by-code/{Uri.EscapeDataString(code)}");

    public Task<JoinResponse> JoinAsync(string code, JoinRequest req) =>
        Run<JoinResponse>(HttpMethod.Post, $"api/v1/sessions/{Uri.EscapeDataString(code)}/join", req, default);

    /// <summary>
    /// Returns challengeId and url from the response; if either property is missing, GetProperty
    /// throws KeyNotFoundException.
    /// </summary>
    public async Task<(string id, string url)> CaptchaBeginAsync(string code)
    {
        var j = await Run<JsonElement>(HttpMethod.Post, "api/v1/captcha/begin", new { code }, default);
        return (j.GetProperty("challengeId").GetString()!, j.GetProperty("url").GetString()!);
    }

    /// <summary>
    /// pass is returned only when the "pass" property is a JSON string; absent, null or non-string
    /// values give null.
    /// </summary>
    public async Task<(string state, string? pass)> CaptchaStatusAsync(string id)
    {
        var j = await Get<JsonElement>($"api/v1/captcha/{id}/status");
        return (j.GetProperty("state").GetString()!,
            j.TryGetProperty("pass", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null);
    }

    public Task<Board> PublicBoardAsync(string code) => Get<Board>($"api/v1/public/{code}/board");

    public Task<PlayState> PlayStateAsync(CancellationToken ct = default) => Get<PlayState>("api/v1/play/state", ct);

    /// <summary>
    /// POST with no body; the result is the attempt payload.
    /// </summary>
    public Task<AttemptPayload> StartAsync() => Run<AttemptPayload>(HttpMethod.Post, "api/v1/play/start", null, default);
    public Task<AttemptPayload> AttemptAsync() => Get<AttemptPayload>("api/v1/play/attempt");

    /// <summary>
    /// answers is enumerated once by ToList, and baseRev is sent with the batch as BaseRev.
    /// </summary>
    public Task<SaveAnswersResponse> SaveAnswersAsync(IEnumerable<AnswerData> answers, long baseRev) =>
        Run<SaveAnswersResponse>(HttpMethod.Put, "api/v1/play/attempt/answers",
            new SaveAnswersRequest { Answers = answers.ToList(), BaseRev = baseRev }, default);

    /// <summary>
    /// The caller's submitId travels as ClientSubmitId in the body.
    /// </summary>
    public Task<AttemptResultView> SubmitAsync(string submitId) =>
        Run<AttemptResultView>(HttpMethod.Post, "api/v1/play/attempt/submit", new SubmitRequest { ClientSubmitId = submitId }, default);

    /// <summary>
    /// With a null attemptId no query string is added at all.
    /// </summary>
    public Task<AttemptResultView> ResultAsync(string? attemptId = null) =>
        Get<AttemptResultView>("api/v1/play/result" + (attemptId == null ? "" : "?attempt=" + attemptId));

    public Task SendSignalsAsync(InputSignalBatch b) => RunNoContent(HttpMethod.Post, "api/v1/play/attempt/signals", b);

    /// <summary>
    /// The file bytes are the raw request body. The question id and file name travel in the query
    /// string, each escaped.
    /// </summary>
    public async Task<AttachmentRef> UploadAttachmentAsync(string questionId, string name, byte[] data)
    {
        using var r = await Send(HttpMethod.Post, $"api/v1/play/attempt/attachments?questionId={Uri.EscapeDataString(questionId)}&name={Uri.EscapeDataString(name)}",
            new ByteArrayContent(data));
        return await ReadAs<AttachmentRef>(r);
    }

    /// <summary>
    /// The body is read before the status check so that the same bytes feed either FromError or the
    /// returned media. No JSON parsing is done on success.
    /// </summary>
    public async Task<byte[]> MediaAsync(string id)
    {
        using var r = await Send(HttpMethod.Get, "api/v1/play/media/" + id);
        var body = await r.Content.ReadAsByteArrayAsync();
        if (!r.IsSuccessStatusCode) throw FromError(r, body);
        return body;
    }

    /// <summary>SSE: событие + данные, до разрыва/отмены.</summary>
    public async Task ListenAsync(string path, Action<string, string> onEvent, CancellationToken ct)
    {
        // Builds its own request instead of using Send, so it sets the bearer Token here itself.
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        if (Token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        using var r = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // Error responses are classified the same way as in ReadAs, before any streaming starts.
        if (!r.IsSuccessStatusCode) throw FromError(r, await r.Content.ReadAsByteArrayAsync(ct));
        using var s = await r.Content.ReadAsStreamAsync(ct);
        using var sr = new StreamReader(s);
        // ev holds the last event name until the next data line consumes it. Example: "event:
        // tick" then "data: {}" calls onEvent("tick", "{}"). A data line with no pending event,
        // and any further data lines, are ignored.
        string? ev = null;
        while (!ct.IsCancellationRequested)
        {
            var line = await sr.ReadLineAsync(ct);
            // A null line means the server closed the stream, and the method returns normally.
            if (line == null) break;
            // line[6..] drops the "event:" prefix before trimming, just as line[5..] drops
            // "data:".
            if (line.StartsWith("event:")) ev = line[6..].Trim();
            else if (line.StartsWith("data:") && ev != null) { onEvent(ev, line[5..].Trim()); ev = null; }
        }
    }

    /// <summary>
    /// The play event stream goes through ListenAsync with a fixed path.
    /// </summary>
    public Task ListenPlayAsync(Action<string, string> onEvent, CancellationToken ct) => ListenAsync("api/v1/play/events", onEvent, ct);

    // ------------------ лицензия ------------------

    public async Task<string> ActivateAsync(string key, string machineId)
    {
        // Returns the "token" string from the activation response; it is not stored in Token.
        var j = await Run<JsonElement>(HttpMethod.Post, "api/v1/license/activate", new { key, machineId }, default);
        return j.GetProperty("token").GetString()!;
    }

    /// <summary>Активировать ключ у лицензионного сервера: выдаётся аренда.</summary>
    public Task<LeaseResponse> LeaseActivateAsync(string key, string device, CancellationToken ct = default) =>
        Run<LeaseResponse>(HttpMethod.Post, "api/license/activate", new { key, device }, ct);

    /// <summary>Проверить ключ ещё раз (кнопка «проверить сейчас»).</summary>
    public Task<LeaseResponse> LeaseCheckAsync(string key, string device, CancellationToken ct = default) =>
        Run<LeaseResponse>(HttpMethod.Post, "api/license/check", new { key, device }, ct);

    /// <summary>Перенос слота на другое устройство.</summary>
    public Task<LeaseResponse> LeaseTransferAsync(string key, string device, string lease, CancellationToken ct = default) =>
        Run<LeaseResponse>(HttpMethod.Post, "api/license/transfer", new { key, device, lease }, ct);

    /// <summary>Пробный режим: сразу аренда.</summary>
    public Task<LeaseResponse> LeaseTrialAsync(string device, CancellationToken ct = default) =>
        Run<LeaseResponse>(HttpMethod.Post, "api/license/trial", new { device }, ct);

    /// <summary>
    /// Скачать защищённый модуль в файл. Потоком с прогрессом: модуль может быть крупным,
    /// и экран покажет ход загрузки, а не «зависло».
    /// Промежуточное имя с «.part» — обрезанный файл модулем быть не должен.
    /// </summary>
    public async Task DownloadModuleAsync(string id, string lease, string destFile,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Also bypasses Send: the lease goes in an X-Lease header and no bearer Token is attached.
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/license/module/" + Uri.EscapeDataString(id));
        req.Headers.Add("X-Lease", lease);
        HttpResponseMessage resp;
        // Only HttpRequestException is classified here; a timeout or cancellation propagates as
        // thrown.
        try { resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct); }
        catch (HttpRequestException ex) { throw Classify(ex); }
        // The response is disposed on every path out of this block, error or success.
        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsByteArrayAsync(ct);
                throw FromError(resp, body);
            }
            // Without a Content-Length header total is 0, and no progress is ever reported.
            // Example: with 1,000,000 bytes, the first 64 KiB chunk reports 0.065536.
            var total = resp.Content.Headers.ContentLength ?? 0;
            var tmp = destFile + ".part";
            // Creates the target folder if it is missing, so the .part file can be opened.
            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            // The inner block closes dst before the rename, so the moved file is complete and not
            // held open.
            await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                var buf = new byte[64 * 1024];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    if (total > 0) progress?.Report((double)done / total);
                }
            }
            // The rename happens only after the full copy. A failure or cancellation mid-way
            // leaves the .part file and does not touch destFile, and an existing module file is
            // replaced.
            File.Move(tmp, destFile, overwrite: true);
        }
    }

    /// <summary>Имитозащитный ключ экзамена.</summary>
    public async Task<string> SealKeyAsync(string sessionCode, string exportId)
    {
        // Both the session code and the export id are escaped into the URL.
        var j = await Get<JsonElement>($"api/v1/sessions/by-code/{Uri.EscapeDataString(sessionCode)}/seal-key?exportId={Uri.EscapeDataString(exportId)}");
        return j.GetProperty("key").GetString()!;
    }

    /// <summary>Выгрузка результата автономной сессии (идемпотентно: повтор → duplicate).</summary>
    public async Task<(string attemptId, bool duplicate)> UploadOfflineResultAsync(string sessionCode, byte[] tmres)
    {
        // The result package bytes are the raw body, and ReadAs applies the usual error mapping.
        // duplicate comes from the server's response flag.
        using var r = await Send(HttpMethod.Post, $"api/v1/sessions/{Uri.EscapeDataString(sessionCode)}/offline-result", new ByteArrayContent(tmres));
        var j = await ReadAs<JsonElement>(r);
        return (j.GetProperty("attemptId").GetString()!, j.GetProperty("duplicate").GetBoolean());
    }

    // ------------------ автор ------------------

    public async Task<LoginResponse> LoginAsync(string login, string password)
    {
        // Token is assigned only after a successful response; on failure the exception leaves the
        // previous Token unchanged.
        var l = await Run<LoginResponse>(HttpMethod.Post, "api/v1/auth/login", new LoginRequest { Login = login, Password = password }, default);
        Token = l.Token;
        return l;
    }

    /// <summary>
    /// Uses the current Token to fetch the logged-in account as a LoginResponse.
    /// </summary>
    public Task<LoginResponse> MeAsync() => Get<LoginResponse>("api/v1/me");

    /// <summary>
    /// The package bytes are posted raw. id, versionNo and hash are read from the response, and a
    /// missing property throws.
    /// </summary>
    public async Task<(string id, int versionNo, string hash)> UploadPublicationAsync(byte[] package)
    {
        using var r = await Send(HttpMethod.Post, "api/v1/publications", new ByteArrayContent(package));
        var j = await ReadAs<JsonElement>(r);
        return (j.GetProperty("id").GetString()!, j.GetProperty("versionNo").GetInt32(), j.GetProperty("hash").GetString()!);
    }

    // сессии
    public Task<SessionView> CreateSessionAsync(SessionCreate c) => Run<SessionView>(HttpMethod.Post, "api/v1/sessions", c, default);
    /// <summary>
    /// This and the following session calls put the id into the path unescaped, and they all depend
    /// on Token.
    /// </summary>
    public Task<List<SessionView>> SessionsAsync() => Get<List<SessionView>>("api/v1/sessions");
    public Task<SessionView> SessionViewAsync(string id) => Get<SessionView>("api/v1/sessions/" + id);
    /// <summary>
    /// The action name becomes a path segment, and a ReasonRequest body is always sent, with an
    /// empty reason by default.
    /// </summary>
    public Task<SessionView> SessionActionAsync(string id, string action, string reason = "") =>
        Run<SessionView>(HttpMethod.Post, $"api/v1/sessions/{id}/actions/{action}", new ReasonRequest { Reason = reason }, default);
    public Task<SessionView> UpdateSettingsAsync(string id, SessionSettings s) => Run<SessionView>(HttpMethod.Put, $"api/v1/sessions/{id}/settings", s, default);
    public Task<List<ParticipantView>> ParticipantsAsync(string id) => Get<List<ParticipantView>>($"api/v1/sessions/{id}/participants");
    public Task<List<AttemptListItem>> AttemptsAsync(string id) => Get<List<AttemptListItem>>($"api/v1/sessions/{id}/attempts");
    /// <summary>
    /// Returns the created invite as the server describes it.
    /// </summary>
    public Task<InviteView> CreateInviteAsync(string id, string label) => Run<InviteView>(HttpMethod.Post, $"api/v1/sessions/{id}/invites", new { label }, default);
    public Task<List<InviteView>> InvitesAsync(string id) => Get<List<InviteView>>($"api/v1/sessions/{id}/invites");
    /// <summary>
    /// endActive is sent along with the reason in one ReasonRequest.
    /// </summary>
    public Task RevokeInviteAsync(string id, string inv, string reason, bool endActive) =>
        RunNoContent(HttpMethod.Post, $"api/v1/sessions/{id}/invites/{inv}/revoke", new ReasonRequest { Reason = reason, EndActive = endActive });
    public Task AttemptActionAsync(string id, string aid, string action, string reason) =>
        RunNoContent(HttpMethod.Post, $"api/v1/sessions/{id}/attempts/{aid}/{action}", new ReasonRequest { Reason = reason });
    public Task ExtraAttemptAsync(string id, string pid, string reason) =>
        RunNoContent(HttpMethod.Post, $"api/v1/sessions/{id}/participants/{pid}/extra-attempt", new ReasonRequest { Reason = reason });
    /// <summary>
    /// Each (Name, Code) pair becomes a {name, code} dictionary, and the list is posted as a JSON
    /// array.
    /// </summary>
    public Task PreregisterAsync(string id, IEnumerable<(string Name, string Code)> people) =>
        RunNoContent(HttpMethod.Post, $"api/v1/sessions/{id}/preregister",
            people.Select(p => new Dictionary<string, string> { ["name"] = p.Name, ["code"] = p.Code }).ToList());

    /// <summary>
    /// Returns the session's audit entries as a list.
    /// </summary>
    public Task<List<AuditView>> AuditAsync(string id) => Get<List<AuditView>>($"api/v1/sessions/{id}/audit");
    public Task<ReviewView> ReviewAsync(string id) => Get<ReviewView>($"api/v1/sessions/{id}/review");

    /// <summary>Отметить сигнал разобранным с пометкой.</summary>
    public Task ResolveSignalAsync(string id, string sid, string note) =>
        RunNoContent(HttpMethod.Post, $"api/v1/sessions/{id}/review/signals/{sid}/resolve", new ReasonRequest { Reason = note });
    /// <summary>Очередь ответов на проверку по всей сессии.</summary>
    public Task<List<ReviewQueueItem>> ReviewQueueAsync(string id) => Get<List<ReviewQueueItem>>($"api/v1/sessions/{id}/review-queue");
    /// <summary>
    /// Grades are posted as given, and no result body is read.
    /// </summary>
    public Task GradeAsync(string id, string aid, GradeRequest g) => RunNoContent(HttpMethod.Post, $"api/v1/sessions/{id}/attempts/{aid}/grade", g);

    /// <summary>
    /// Posts with no body; the tournament step is named by action in the path.
    /// </summary>
    public Task<SessionView> TournamentAsync(string id, string action) => Run<SessionView>(HttpMethod.Post, $"api/v1/sessions/{id}/tournament/{action}", null, default);
    /// <summary>Табло сессии для ведущего.</summary>
    public Task<Board> HostBoardAsync(string id) => Get<Board>($"api/v1/sessions/{id}/board");

    /// <summary>
    /// Parses the export once as JsonElement, then deserializes "session" and "records" separately
    /// from their raw text through Json.De.
    /// </summary>
    public async Task<(SessionView Session, List<AttemptRecord> Records)> ExportAsync(string id)
    {
        var j = await Get<JsonElement>($"api/v1/sessions/{id}/export");
        return (Json.De<SessionView>(j.GetProperty("session").GetRawText())!,
                Json.De<List<AttemptRecord>>(j.GetProperty("records").GetRawText())!);
    }
    /// <summary>Публикация, из которой сессия берёт вопросы.</summary>
    public Task<Publication> SessionPublicationAsync(string id) => Get<Publication>($"api/v1/sessions/{id}/publication");

    /// <summary>Файл вложения попытки для автора. Null — файл не получен.</summary>
    public async Task<byte[]?> TeacherAttachmentAsync(string id, string aid, string att)
    {
        // Any non-success status gives null instead of an exception, but transport failures in
        // Send still throw.
        using var r = await Send(HttpMethod.Get, $"api/v1/sessions/{id}/attempts/{aid}/attachments/{att}");
        if (!r.IsSuccessStatusCode) return null;
        return await r.Content.ReadAsByteArrayAsync();
    }

    /// <summary>Медиа задания для карточки проверки. Null — медиа не получено.</summary>
    public async Task<byte[]?> TeacherMediaAsync(string id, string mid)
    {
        // Same contract as TeacherAttachmentAsync: null on an error status, raw bytes on success.
        using var r = await Send(HttpMethod.Get, $"api/v1/sessions/{id}/media/{mid}");
        if (!r.IsSuccessStatusCode) return null;
        return await r.Content.ReadAsByteArrayAsync();
    }

    // администрирование
    public async Task<string> CreateOrgAsync(string name)
    {
        // Returns the new organization's "id"; a missing id throws KeyNotFoundException.
        var j = await Run<JsonElement>(HttpMethod.Post, "api/v1/admin/orgs", new { name }, default);
        return j.GetProperty("id").GetString()!;
    }
    /// <summary>Создаёт учителя в выбранной организации; пароль, если сервер его вернул,
    /// приходит в ответе.</summary>
    public async Task<string?> CreateTeacherAsync(string orgId, string login, string name, string? password)
    {
        // The org id is sent under the property name org, and a null password is still serialized
        // with the request.
        var j = await Run<JsonElement>(HttpMethod.Post, "api/v1/admin/teachers", new { org = orgId, login, name, password }, default);
        return j.TryGetProperty("password", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }

    /// <summary>Разрешить полный IP на экзамене на заданное число часов.</summary>
    public Task AllowFullIpAsync(string sessionId, int hours) =>
        RunNoContent(HttpMethod.Post, "api/v1/admin/sessions/" + sessionId + "/ip-full", new { hours });

    /// <summary>
    /// HttpClient built over a handler disposes that handler too, including a handler passed to the
    /// constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
