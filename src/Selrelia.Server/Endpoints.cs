/*
 * Defines the HTTP surface of the server by mapping every route onto calls into the shared App
 * instance. Map runs once at startup: it first installs a middleware that turns thrown exceptions
 * into JSON error bodies, then registers monitoring, public, captcha, license, participant,
 * teacher, owner and HTML page routes. Handlers follow one pattern: authenticate from the bearer
 * token, read a JSON or raw body through the size-limited helpers, call App, and serialize the
 * result with J. Teacher handlers use a user token and participant handlers use a participant
 * token; most failures surface as ApiException and reach the client through the middleware.
 */
using System.Net;
using Selrelia.Core;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
namespace Selrelia.Server;

public static partial class Endpoints
{
    /// <summary>
    /// Serializes any object with Json.Ser and sends it as UTF-8 JSON; the status defaults to 200,
    /// and callers pass another code such as 400 when the body describes a failure.
    /// </summary>
    private static IResult J(object o, int status = 200) =>
        Results.Text(Json.Ser(o), "application/json; charset=utf-8", System.Text.Encoding.UTF8, status);
    /// <summary>
    /// A missing Authorization header stringifies to an empty string and yields null, the same as
    /// any non-Bearer scheme. The prefix match ignores case, so "bearer  abc " gives "abc": the 7
    /// prefix characters are dropped and the rest is trimmed.
    /// </summary>
    private static string? Bearer(HttpContext c) =>
        c.Request.Headers.Authorization.ToString() is { } a && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? a[7..].Trim() : null;
    /// <summary>
    /// Always returns an instance and never null: an empty body or a JSON literal null both become
    /// new T(), so handlers can read fields without null checks.
    /// </summary>
    private static async Task<T> Body<T>(HttpContext c) where T : new()
    {
        try
        {
            // The 4 MiB (4,194,304 bytes) check only applies when the client sends Content-Length;
            // it rejects large bodies before any bytes are buffered.
            if (c.Request.ContentLength is > 4L * 1024 * 1024)
                throw new ApiException(413, "too_large", "Запрос слишком большой.");
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            if (ms.Length == 0) return new T();
            return Json.De<T>(ms.ToArray()) ?? new T();
        }
        catch (System.Text.Json.JsonException) { throw new ApiException(400, "bad_json", "Некорректное тело запроса."); }
    }
    /// <summary>Сырое тело файла под лимит.</summary>
    private static async Task<byte[]> RawBody(HttpContext c, long max)
    {
        // Fast rejection based on the declared Content-Length; a missing or zero header skips this
        // and relies on the counting loop below.
        if (c.Request.ContentLength is > 0 and var n && n > max)
            throw new ApiException(413, "too_large", $"Файл больше {max/1024/1024} МБ.");
        using var ms = new MemoryStream();
        var buf = new byte[81920]; int r;
        // Reads in 81,920-byte chunks and checks the running total after each write, so an
        // undeclared or understated body is stopped once it passes max. At most max plus one chunk
        // is held in memory. The message uses integer MiB division: max = 5 MiB prints 5, and any
        // max under 1 MiB prints 0.
        while ((r = await c.Request.Body.ReadAsync(buf)) > 0)
        {
            ms.Write(buf, 0, r);
            if (ms.Length > max) throw new ApiException(413, "too_large", $"Файл больше {max/1024/1024} МБ.");
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Registration order matters: the web.Use middleware is added before the endpoints so that it
    /// wraps every handler mapped after it. The three local functions capture app and are shared by
    /// all handlers below.
    /// </summary>
    public static void Map(WebApplication web, App app)
    {
        // Turns a missing or unknown token into a 401 ApiException, which the middleware renders
        // as JSON.
        UserCtx Authed(HttpContext c) =>
            app.UserByToken(Bearer(c)) ?? throw new ApiException(401, "unauthorized", "Войдите в систему: сессия входа недействительна или истекла.");
        PartCtx PartAuthed(HttpContext c) =>
            app.PartByToken(Bearer(c)) ?? throw new ApiException(401, "unauthorized", "Сессия участника недействительна. Войдите по коду заново.");
        // The client address is resolved from the socket address together with the X-Forwarded-For
        // header; the rules for choosing between them live in app.Ips.
        IPAddress Ip(HttpContext c) =>
            app.Ips.Resolve(c.Connection.RemoteIpAddress, c.Request.Headers["X-Forwarded-For"].ToString());

        // ---------- безопасный конверт ошибок ----------
        web.Use(async (ctx, next) =>
        {
            // Every error branch checks HasStarted first, because once the headers are sent the
            // status and content type can no longer change. For a streamed response such as SSE, a
            // late failure simply ends the response.
            try { await next(); }
            catch (ApiException ae)
            {
                if (ctx.Response.HasStarted) return;
                ctx.Response.StatusCode = ae.Status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                // The Retry-After header and the JSON RetryAfter field carry the same value, so
                // both HTTP-aware clients and JSON readers see it.
                if (ae.RetryAfter is not null) ctx.Response.Headers["Retry-After"] = ae.RetryAfter.ToString();
                await ctx.Response.WriteAsync(Json.Ser(new ApiError { Code = ae.Code, Message = ae.Message, RetryAfter = ae.RetryAfter }));
            }
            // Диск/БД: короткий понятный ответ вместо внутренней ошибки.
            catch (SqliteException sx) when (sx.SqliteErrorCode is SQLitePCL.raw.SQLITE_IOERR or SQLitePCL.raw.SQLITE_FULL or SQLitePCL.raw.SQLITE_CANTOPEN)
            {
                if (ctx.Response.HasStarted) return;
                // Only SQLite I/O, disk-full and cannot-open errors map to 507 disk_full; other
                // SQLite errors fall through to the generic 500 branch.
                ctx.Response.StatusCode = 507;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(Json.Ser(new ApiError { Code = "disk_full", Message = "На сервере закончилось место или база недоступна. Сообщите администратору; ответы сохранены в приложении." }));
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // The full exception is logged to stderr with a UTC ISO timestamp, method and path
                // before the HasStarted check, so failures are recorded even when no error body
                // can be sent.
                Console.Error.WriteLine($"[{DateTime.UtcNow:O}] {ctx.Request.Method} {ctx.Request.Path}: {e}");
                if (ctx.Response.HasStarted) return;
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                // The exception message is appended to the client text only when the TM_DEBUG
                // environment variable is exactly "1".
                await ctx.Response.WriteAsync(Json.Ser(new ApiError { Code = "internal", Message = "Внутренняя ошибка сервера. Повторите позже или сообщите администратору." + (Environment.GetEnvironmentVariable("TM_DEBUG") == "1" ? " " + e.Message : "") }));
            }
        });

        // ---------- мониторинг ----------
        web.MapGet("/healthz", () => Results.Text("ok"));

        // ---------- публичное ----------
        web.MapGet("/api/v1/info", (HttpContext c) => J(new ServerInfo
        {
            Name = app.Opt.Name, ServerVersion = app.Opt.ServerVersion, Time = app.Now(),
            Captcha = new CaptchaInfo { Provider = app.Captcha.Provider, SiteKey = app.Captcha.Provider == "turnstile" ? app.Opt.TurnstileSiteKey : null },
            Https = c.Request.IsHttps || c.Request.Headers["X-Forwarded-Proto"] == "https", Lan = app.Opt.Lan, LicenseNote = app.InstallationLicense().Message,
        }));
        // Public lookups by session code need no token.
        web.MapGet("/api/v1/sessions/by-code/{code}", (string code) => J(app.PublicInfo(code)));
        web.MapGet("/api/v1/public/{code}/board", (string code) => J(app.PublicBoard(code)));
        // ---------- вызов сервера (обёртка захода) ----------
        web.MapPost("/api/v1/captcha/begin", async (HttpContext c) =>
        {
            // The join code is normalized before lookup, so differently formatted input resolves
            // to the same session. The challenge is bound to the purpose "join", the canonical
            // sess.Code, and an IP group derived from the session and client address.
            var b = await Body<Dictionary<string,string>>(c);
            var code = App.NormalizeCode(b.GetValueOrDefault("code"));
            var sess = app.SessionByCode(code);
            // A configured PublicUrl takes precedence; otherwise the link is built from the
            // request scheme and Host header.
            var baseUrl = app.Opt.PublicUrl ?? $"{c.Request.Scheme}://{c.Request.Host}";
            var (id, page, dl) = app.Captcha.Begin("join", sess.Code, app.IpGroup(sess.Id, Ip(c)), baseUrl);
            return J(new { challengeId = id, url = page, deadline = dl });
        });
        // Polling endpoint; it returns the challenge state and whether the challenge passed.
        web.MapGet("/api/v1/captcha/{id}/status", (string id) =>
        {
            var (st, pass) = app.Captcha.Status(id);
            return J(new { state = st, pass });
        });
        // A missing token is sent as an empty string rather than null. The JSON body carries ok
        // and error in both cases, with status 400 when verification fails.
        web.MapPost("/captcha/{id}/complete", async (string id, HttpContext c) =>
        {
            var b = await Body<Dictionary<string,string>>(c);
            var (ok, err) = await app.Captcha.CompleteAsync(id, b.GetValueOrDefault("token") ?? "", Ip(c));
            return J(new { ok, error = err }, ok ? 200 : 400);
        });
        web.MapGet("/captcha/{id}", (string id) => Results.Content(Pages.Captcha(app, id), "text/html; charset=utf-8"));

        // ---------- лицензия ----------
        web.MapPost("/api/v1/license/activate", async (HttpContext c) =>
        {
            // Missing key or machineId fields become empty strings, so App.Activate receives
            // non-null arguments.
            var b = await Body<Dictionary<string,string>>(c);
            return J(new
            {
                token = app.Activate(b.GetValueOrDefault("key") ?? "", b.GetValueOrDefault("machineId") ?? "",
                    Ip(c))
            });
        });
        // ---------- ключ печати экспорта по коду сессии ----------
        web.MapGet("/api/v1/sessions/by-code/{code}/seal-key", (string code, string exportId, HttpContext c) =>
            J(new { key = app.SealKeyByCode(Authed(c), code, exportId) }));
        // The loop registers the lease routes once per prefix; with a single entry, each route
        // exists once under /api/license.
        foreach (var lp in new[] { "/api/license" })
        {
          web.MapPost(lp + "/activate", async (HttpContext c) =>
          { var b = await Body<Dictionary<string,string>>(c);
            // The trailing false is passed through to ActivateLease as is.
            return J(app.ActivateLease(b.GetValueOrDefault("key") ?? "", b.GetValueOrDefault("device") ?? "",
                Ip(c), false));
          });
          web.MapPost(lp + "/check", async (HttpContext c) =>
          { var b = await Body<Dictionary<string,string>>(c);
            return J(app.CheckLease(b.GetValueOrDefault("key") ?? "", b.GetValueOrDefault("device") ?? "",
                Ip(c)));
          });
          web.MapPost(lp + "/transfer", async (HttpContext c) =>
          { var b = await Body<Dictionary<string,string>>(c);
            return J(app.TransferLease(b.GetValueOrDefault("key") ?? "", b.GetValueOrDefault("device") ?? "",
                b.GetValueOrDefault("lease") ?? "", Ip(c)));
          });
          web.MapPost(lp + "/trial", async (HttpContext c) =>
          { var b = await Body<Dictionary<string,string>>(c);
            return J(app.TrialLease(b.GetValueOrDefault("device") ?? "", Ip(c)));
          });
          // Модуль выдаётся по аренде из заголовка X-Lease.
          web.MapGet(lp + "/module/{id}", (string id, HttpContext c) =>
              Results.File(app.ModulePathFor(id, c.Request.Headers["X-Lease"].ToString(),
                  Ip(c)), "application/octet-stream"));
        }
        web.MapGet("/api/v1/license/authority", () => J(new { available = app.LicenseAuthorityEnabled }));

        // ---------- участник (код) ----------
        web.MapPost("/api/v1/sessions/{code}/offline-result", async (string code, HttpContext c) =>
            { var b = await RawBody(c, app.Opt.MaxPublicationBytes); var (attemptId, duplicate) = app.UploadOfflineResult(code, b, Ip(c)); return J(new { accepted = true, attemptId, duplicate }); });

        web.MapPost("/api/v1/sessions/{code}/join", async (string code, HttpContext c) =>
            J(await app.JoinAsync(code, await Body<JoinRequest>(c), Ip(c))));
        // Every /play route authenticates with the participant token via PartAuthed; the teacher
        // token does not apply here.
        web.MapGet("/api/v1/play/state", (HttpContext c) => J(app.GetPlayState(PartAuthed(c))));
        web.MapPost("/api/v1/play/start", (HttpContext c) => J(app.StartAttempt(PartAuthed(c), Ip(c))));
        web.MapGet("/api/v1/play/attempt", (HttpContext c) => J(app.GetCurrentAttempt(PartAuthed(c))));
        web.MapPut("/api/v1/play/attempt/answers", async Task<IResult> (HttpContext c) => J(app.SaveAnswers(PartAuthed(c), await Body<SaveAnswersRequest>(c))));
        web.MapPost("/api/v1/play/attempt/submit", async Task<IResult> (HttpContext c) => J(app.Submit(PartAuthed(c), await Body<SubmitRequest>(c), Ip(c))));
        // A missing attempt query parameter converts to null; the ! only silences the compiler's
        // nullability warning.
        web.MapGet("/api/v1/play/result", (HttpContext c) => J(app.GetResult(PartAuthed(c), c.Request.Query["attempt"]!)));
        web.MapPost("/api/v1/play/attempt/signals", async (HttpContext c) =>
        {
            // Signals are ingested with no response body, so the client gets 204.
            app.IngestInputSignals(PartAuthed(c), await Body<InputSignalBatch>(c));
            return Results.NoContent();
        });
        web.MapPost("/api/v1/play/attempt/attachments", async (HttpContext c) =>
        {
            // Authentication runs before the body is read, so an invalid token fails before any
            // upload is buffered.
            var p = PartAuthed(c);
            var b = await RawBody(c, app.Opt.MaxAttachmentBytes);
            // Missing questionId or name query values reach SaveAttachment as empty strings.
            return J(app.SaveAttachment(p, c.Request.Query["questionId"].ToString(), c.Request.Query["name"].ToString(), b));
        });
        // Медиа публикации только для своей сдачи; нет данных — 404.
        web.MapGet("/api/v1/play/media/{id}", (string id, HttpContext c) =>
        {
            var p = PartAuthed(c); var data = app.GetMediaForParticipant(p, id);
            if (data is null) return Results.NotFound();   // не в этой сдаче / не прочитать
            // The MIME type is sniffed from the image bytes, with application/octet-stream as the
            // fallback when detection fails.
            return Results.File(data, Selrelia.Core.IO.ImageSniffer.Detect(data)?.Mime ?? "application/octet-stream");
        });
        web.MapGet("/api/v1/play/events", async (HttpContext c) =>
        {
            var p = PartAuthed(c);
            // The event stream is keyed by the participant's session id, the same stream the
            // teacher events route uses.
            await Sse(c, app, p.S.Id);
        });

        // ---------- учитель ----------
        web.MapPost("/api/v1/auth/login", async (HttpContext c) =>
        { var b = await Body<LoginRequest>(c); return J(app.Login(b.Login, b.Password, Ip(c))); });
        // The /me response is built straight from the UserCtx that Authed resolved, with no
        // further lookup.
        web.MapGet("/api/v1/me", (HttpContext c) => { var u = Authed(c); return J(new LoginResponse { Login = u.Login, Role = u.Role, OrgId = u.OrgId, DisplayName = u.Display }); });

        // A publication is uploaded as raw bytes under MaxPublicationBytes; the response echoes
        // only id, version, hash and title.
        web.MapPost("/api/v1/publications", async (HttpContext c) =>
        { var u = Authed(c); var b = await RawBody(c, app.Opt.MaxPublicationBytes); var p = app.UploadPublication(u, b); return J(new { id = p.Id, versionNo = p.VersionNo, hash = p.Hash, title = p.Title }); });
        // The list is projected to metadata only: content is not included, but size is.
        web.MapGet("/api/v1/publications", (HttpContext c) =>
            J(app.ListPublications(Authed(c)).Select(p => new { id = p.Id, versionNo = p.VersionNo, hash = p.Hash, title = p.Title, createdAt = p.CreatedAt, size = p.Size })));

        web.MapPost("/api/v1/sessions", async Task<IResult> (HttpContext c) => J(app.CreateSession(Authed(c), await Body<SessionCreate>(c))));
        web.MapGet("/api/v1/sessions", (HttpContext c) => J(app.ListSessions(Authed(c))));
        web.MapGet("/api/v1/sessions/{id}", (string id, HttpContext c) => J(app.GetSessionView(Authed(c), id)));
        web.MapPut("/api/v1/sessions/{id}/settings", async (string id, HttpContext c) => J(app.UpdateSettings(Authed(c), id, await Body<SessionSettings>(c))));
        // The action segment is passed verbatim to SessionAction, which decides which actions are
        // valid.
        web.MapPost("/api/v1/sessions/{id}/actions/{action}", async (string id, string action, HttpContext c) => J(app.SessionAction(Authed(c), id, action, await Body<ReasonRequest>(c))));
        web.MapPost("/api/v1/sessions/{id}/hosts", async (string id, HttpContext c) =>
        { var b = await Body<Dictionary<string,string>>(c); app.AddHost(Authed(c), id, b.GetValueOrDefault("login") ?? ""); return Results.NoContent(); });

        web.MapGet("/api/v1/sessions/{id}/participants", (string id, HttpContext c) => J(app.ListParticipants(Authed(c), id)));
        // [{"name":"…","code":"…"},…]
        web.MapPost("/api/v1/sessions/{id}/preregister", async (string id, HttpContext c) =>
        {
            // The body is a JSON array of objects; missing name or code fields become empty
            // strings, and an empty body gives an empty list.
            var rows = await Body<List<Dictionary<string,string>>>(c);
            var added = app.Preregister(Authed(c), id, rows.Select(x => (x.GetValueOrDefault("name") ?? "", x.GetValueOrDefault("code") ?? "")));
            return J(new { added });
        });
        web.MapPost("/api/v1/sessions/{id}/participants/{pid}/extra-attempt", async (string id, string pid, HttpContext c) =>
        { var b = await Body<ReasonRequest>(c); app.GrantExtraAttempt(Authed(c), id, pid, 1, b.Reason); return Results.NoContent(); });

        web.MapGet("/api/v1/sessions/{id}/invites", (string id, HttpContext c) => J(app.ListInvites(Authed(c), id)));
        web.MapPost("/api/v1/sessions/{id}/invites", async (string id, HttpContext c) =>
        { var b = await Body<Dictionary<string,string>>(c); return J(app.CreateInvite(Authed(c), id, b.GetValueOrDefault("label") ?? "")); });
        web.MapPost("/api/v1/sessions/{id}/invites/{iid}/revoke", async (string id, string iid, HttpContext c) =>
        { app.RevokeInvite(Authed(c), id, iid, await Body<ReasonRequest>(c)); return Results.NoContent(); });

        web.MapGet("/api/v1/sessions/{id}/attempts", (string id, HttpContext c) => J(app.ListAttempts(Authed(c), id)));
        web.MapPost("/api/v1/sessions/{id}/attempts/{aid}/{action}", async (string id, string aid, string action, HttpContext c) =>
        { app.AttemptAction(Authed(c), id, aid, action, await Body<ReasonRequest>(c)); return Results.NoContent(); });

        // ExportAttempts returns a tuple, which is reshaped into a JSON object with session and
        // records properties.
        web.MapGet("/api/v1/sessions/{id}/export", (string id, HttpContext c) => { var u = Authed(c); var (s, records) = app.ExportAttempts(u, id); return J(new { session = s, records }); });
        // Полное содержимое публикации этой сессии.
        web.MapGet("/api/v1/sessions/{id}/publication", (string id, HttpContext c) => { var u = Authed(c); return J(app.FullPublicationFor(u, id)); });
        // The attachment is returned as a file with the MIME type it was stored with; a null
        // lookup becomes 404.
        web.MapGet("/api/v1/sessions/{id}/attempts/{aid}/attachments/{att}", (string id, string aid, string att, HttpContext c) =>
            app.GetAttachmentForTeacher(Authed(c), id, aid, att) is { } f
                ? Results.File(f.Bytes, f.Mime) : Results.NotFound());
        web.MapGet("/api/v1/sessions/{id}/audit", (string id, HttpContext c) => J(app.GetAudit(Authed(c), id)));
        web.MapGet("/api/v1/sessions/{id}/review", (string id, HttpContext c) => J(app.GetReview(Authed(c), id)));
        web.MapPost("/api/v1/sessions/{id}/review/signals/{sid}/resolve", async (string id, string sid, HttpContext c) =>
        { var b = await Body<ReasonRequest>(c); app.ResolveSignal(Authed(c), id, sid, b.Reason); return Results.NoContent(); });
        web.MapGet("/api/v1/sessions/{id}/review-queue", (string id, HttpContext c) => J(app.ReviewQueue(Authed(c), id)));
        web.MapPost("/api/v1/sessions/{id}/attempts/{aid}/grade", async (string id, string aid, HttpContext c) =>
        { app.GradeAnswer(Authed(c), id, aid, await Body<GradeRequest>(c)); return Results.NoContent(); });
        // The tournament action takes no body; only the route's action segment selects the
        // operation.
        web.MapPost("/api/v1/sessions/{id}/tournament/{action}", (string id, string action, HttpContext c) =>
            J(app.TournamentAction(Authed(c), id, action)));

        // ---------- табло (учитель — полное, участник — только через код) ----------
        web.MapGet("/api/v1/sessions/{id}/board", (string id, HttpContext c) =>
        {
            // The SessionFor result is discarded. It is called so that a failure there ends the
            // request before BuildBoard runs; true selects the full board.
            var u = Authed(c); app.SessionFor(u, id);
            return J(app.BuildBoard(id, true));
        });
        web.MapGet("/api/v1/sessions/{id}/events", async (string id, HttpContext c) =>
        { var u = Authed(c); app.SessionFor(u, id); await Sse(c, app, id); });
        web.MapGet("/api/v1/sessions/{id}/media/{mid}", (string id, string mid, HttpContext c) =>
        { var u = Authed(c); var s = app.SessionFor(u, id);
          // Media is looked up through the session's own PublicationId, so mid resolves only
          // within that publication.
          var data = app.GetMedia(s.PublicationId, mid);
          return data is not null ? Results.File(data, Selrelia.Core.IO.ImageSniffer.Detect(data)?.Mime ?? "application/octet-stream") : Results.NotFound(); });

        // ---------- обслуживание платформы (ключ владельца) ----------
        web.MapPost("/api/v1/admin/orgs", async (HttpContext c) =>
        { var u = Authed(c); app.RequireOwner(u); var b = await Body<Dictionary<string,string>>(c);
          // The name falls back to a default when absent, while a missing license stays null.
          return J(new { id = app.CreateOrg(b.GetValueOrDefault("name") ?? "Организация", b.GetValueOrDefault("license")) }); });
        web.MapPost("/api/v1/admin/teachers", async (HttpContext c) =>
        { var u = Authed(c); app.RequireOwner(u); var b = await Body<Dictionary<string,string>>(c);
          var (_, pass) = app.CreateTeacher(b.GetValueOrDefault("org") ?? "", b.GetValueOrDefault("login") ?? "", b.GetValueOrDefault("name") ?? "", b.GetValueOrDefault("password"));
          // The generated password is returned only when the request did not include a password
          // field; otherwise the response carries null.
          return J(new { login = b.GetValueOrDefault("login"), password = b.ContainsKey("password") ? null : pass }); });
        web.MapPut("/api/v1/admin/orgs/{id}/license", async (string id, HttpContext c) =>
        { var u = Authed(c); using var sr = new StreamReader(c.Request.Body); app.SetOrgLicense(u, id, await sr.ReadToEndAsync()); return Results.NoContent(); });
        web.MapPost("/api/v1/admin/sessions/{id}/ip-full", async (string id, HttpContext c) =>
        { var u = Authed(c); var b = await Body<Dictionary<string,int>>(c); app.AllowFullIp(u, id, b.GetValueOrDefault("hours")); return Results.NoContent(); });

        // ---------- страницы ----------
        web.MapGet("/", (HttpContext c) => Results.Content(Pages.Home(app), "text/html; charset=utf-8"));
        // The join page gets a base URL built from the request scheme and Host; unlike captcha
        // begin, PublicUrl is not consulted here.
        web.MapGet("/join/{code}", (string code, HttpContext c) => Results.Content(Pages.Join(app, code, $"{c.Request.Scheme}://{c.Request.Host}"), "text/html; charset=utf-8"));
        web.MapGet("/board/{code}", (string code) => Results.Content(Pages.Board(code), "text/html; charset=utf-8"));
    }
}
