/*
 * Activates licenses and checks sealed offline results for App. Telegram bot keys are looked up
 * read-only in the bot's SQLite database, and each key holds a capped set of device rows in
 * activation_devices; every successful call returns a signed lease that cannot outlive the
 * subscription plus its grace period. Server activation keys are created in batches and stored
 * only as a hash of their normalized form; each is redeemed once into a token signed for one
 * machine, and resetting the key to "new" frees it again. Offline result files must carry a seal
 * from SealKeyFor and match the session's publication hash; they are then written as participant,
 * attempt, answers and attachments in one transaction.
 */
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.Core.Licensing;
using Json = Selrelia.Core.Model.Json;

namespace Selrelia.Server;

public partial class App
{
    /// <summary>
    /// Активация ключа, выданного ботом. Ключ ищется в базе бота, которая открывается только на чтение.
    /// Число устройств на ключ ограничено. Устройство, на котором ключ уже активирован, при повторном
    /// входе получает свежую аренду.
    /// </summary>
    private LeaseResponse ActivateBotKey(string key, string device, System.Net.IPAddress ip, bool dryRun)
    {
        // NormKey drops every character that is not a letter or digit and upper-cases the rest, so
        // "tgr1-abcd-…" and "TGR1ABCD…" give the same string.
        string norm = NormKey(key);
        // Тот же ключ в виде строки с разделителями TGR1-XXXX-…, как его хранит бот.
        string display = "TGR1-" + string.Join("-", Enumerable.Range(0, 8).Select(i => norm.Substring(4 + i * 4, 4)));
        // Stays null when no bot database is configured or the file is absent, which ends in the
        // 404 below.
        BotLic? bl = null;
        // Базу бота открываем только на чтение. Если базы нет, это то же самое, что «нет ключа».
        if (!string.IsNullOrEmpty(Opt.BotDbPath) && File.Exists(Opt.BotDbPath))
        {
            try
            {
                // With Pooling=False, disposing the connection closes the file instead of keeping
                // it in a pool, so the bot's database is not held open between activations.
                using var bot = new SqliteConnection("Data Source=" + Opt.BotDbPath + ";Mode=ReadOnly;Pooling=False");
                bot.Open();
                // Блокировку ждём не дольше трёх секунд: иначе при занятой базе активация
                // зависла бы до таймаута соединения.
                bot.Execute("PRAGMA query_only=1; PRAGMA busy_timeout=3000;");
                bl = bot.QueryFirstOrDefault<BotLic>(
                    "SELECT \"key\" AS Key, plan AS Plan, expires AS Expires, revoked AS Revoked, product AS Product FROM licenses WHERE \"key\"=@k",
                    new { k = display });
            }
            catch (SqliteException e)
            {
                // Студенту сообщаем «повторить», а не «ключ не найден». В журнал пишем текст ошибки.
                Console.Error.WriteLine($"[{DateTime.UtcNow:O}] bot db: {e.Message}");
                throw new ApiException(503, "bot_db_unavailable", "База ключей временно недоступна. Повторите позже.");
            }
        }
        // A missing row and a row for another product give the same 404, so the answer does not
        // reveal which keys exist for other products.
        if (bl is null || bl.Product != "testograf")
            throw new ApiException(404, "bad_key", "Ключ не найден. Проверьте, что он введён без ошибок.");
        if (bl.Revoked != 0) throw new ApiException(403, "key_revoked", "Ключ отозван владельцем.");
        // The device rows are tied to the first 16 characters of the display key's hash, not to
        // the key itself; the same key always maps to the same keyId.
        string keyId = "bot-" + Sec.Hash(display)[..16];
        // The bot stores expiry as Unix seconds; the result is a UTC time.
        DateTime expires = DateTimeOffset.FromUnixTimeSeconds((long)bl.Expires).UtcDateTime;
        // The device count, the slot check and the insert run in one transaction, so two devices
        // activating at once are counted together.
        return Db.Tx((c, t) =>
        {
            DateTime now = Now();
            int maxDev = Opt.BotKeyDevices;
            // Example: expiry 1 March 12:00 with 7 grace days is refused from just after 8 March
            // 12:00.
            if (now > expires.AddDays(Opt.SubscriptionGraceDays))
                throw new ApiException(403, "key_expired",
                    $"Подписка закончилась {expires:dd.MM.yyyy}. Купите продление у бота @SampleLicenceAssistant.");
            var devices = c.Query<string>("SELECT device FROM activation_devices WHERE key_id=@k", new { k = keyId }, t).ToList();
            // A device already on the list never needs a free slot. With maxDev 2 and two devices
            // stored, either of them passes and a third gets the 409.
            bool known = devices.Contains(device, StringComparer.OrdinalIgnoreCase);
            if (!known && devices.Count >= maxDev)
                throw new ApiException(409, "device_limit", DeviceLimitText(devices.Count, maxDev));
            var limits = Plans.Author;
            // Проба ключа проверяет его, но не регистрирует устройство и не тратит слот лимита.
            if (dryRun)
                return new LeaseResponse
                {
                    Ok = true, Code = "ok", CanActivate = true,
                    Message = known ? "Ключ действителен, активация получится." : "Ключ действителен и ещё не активирован на этом устройстве.",
                    ServerTime = now, SubscriptionEnd = expires, DevicesUsed = devices.Count, DevicesMax = maxDev,
                    Plan = "author", Licensee = "Testograf (Telegram)",
                };
            // A new device takes a slot; a known one only has last_at moved, so re-entering never
            // uses another slot.
            if (!known)
            {
                c.Execute("INSERT INTO activation_devices(key_id,device,first_at,last_at) VALUES(@k,@d,@n,@n)",
                    new { k = keyId, d = device, n = now }, t);
                devices.Add(device);
                Audit(c, null, null, "activation", "lease.device_add", $"{keyId} → {ShortDevice(device)} ({devices.Count}/{maxDev})", t);
            }
            else
            {
                c.Execute("UPDATE activation_devices SET last_at=@n WHERE key_id=@k AND device=@d",
                    new { n = now, k = keyId, d = device }, t);
            }
            // Example: now 1 March, LeaseDays 30, expiry 10 March, grace 5 → cap is 15 March, so
            // the lease ends 15 March, not 31 March.
            DateTime leaseEnd = now.AddDays(Opt.LeaseDays);
            DateTime endCap = expires.AddDays(Opt.SubscriptionGraceDays);
            if (leaseEnd > endCap) leaseEnd = endCap;           // аренда не может пережить подписку
            using var signer = ECDsa.Create();
            // The PEM signing key is read from disk on every activation.
            signer.ImportFromPem(File.ReadAllText(Opt.LicenseSigningKeyFile));
            // NotBefore is five minutes before now, so a client whose clock runs a few minutes
            // behind the server still accepts the token at once.
            var payload = new LicensePayload
            {
                Kind = "author", Plan = "author", Licensee = "Testograf (Telegram)",
                OrderRef = "bot:" + keyId,
                IssuedAt = now, NotBefore = now.AddMinutes(-5), ExpiresAt = expires,
                GraceDays = Opt.SubscriptionGraceDays, Limits = limits, MachineId = device,
            };
            var lease = BuildLease(keyId, device, "author", false, expires, leaseEnd, limits,
                LicenseCodec.Sign(payload, signer), payload.Licensee, devices.Count, maxDev, now);
            // The expiry check above has already passed, so here the time is past expiry but still
            // within the grace days.
            if (now > expires) lease.Message = $"Подписка закончилась {expires:dd.MM.yyyy}; идёт льготный период.";
            Audit(c, null, null, "activation", "lease.ok", $"{keyId} {ShortDevice(device)} до {leaseEnd:yyyy-MM-dd} ip={ip}", t);
            return lease;
        });
    }

    /// <summary>Сервер выдаёт лицензии, если настроен и существует файл ключа подписи.</summary>
    public bool LicenseAuthorityEnabled => !string.IsNullOrEmpty(Opt.LicenseSigningKeyFile) && File.Exists(Opt.LicenseSigningKeyFile);

    /// <summary>Ключ активации, удобный для чтения человеком: 20 знаков в 4 группах, без похожих букв.</summary>
    private static string NewActivationKey()
    {
        // 4 группы по 5 знаков.
        var bytes = RandomNumberGenerator.GetBytes(20);
        // Each random byte picks one alphabet character by remainder, giving exactly 20
        // characters.
        string raw = new(bytes.Select(b => CodeAlphabet[b % CodeAlphabet.Length]).ToArray());
        // Cuts the 20 characters at offsets 0, 5, 10 and 15 and joins the groups with dashes.
        return string.Join("-", Enumerable.Range(0, 4).Select(i => raw.Substring(i * 5, 5)));
    }

    /// <summary>
    /// A null key becomes empty. The same normalization runs at creation and at redemption, so
    /// dashes, spaces and letter case typed by the user do not matter.
    /// </summary>
    private static string NormKey(string k) => new string((k ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>Создаёт ключи активации лицензий этого сервера.</summary>
    public List<string> CreateActivationKeys(string kind, string plan, string licensee, int days, int count, string? note = null, int maxDevices = 1)
    {
        // Only these two kinds can be issued by key; any other kind is rejected before anything is
        // written.
        if (kind is not ("author" or "org-server"))
            throw new ApiException(400, "bad_kind", "Через ключ активации выдаются лицензии author и org-server (лицензия хостинга ставится администратором на сервер).");
        if (days is < 1 or > 3650) throw new ApiException(400, "bad_days", "Срок — от 1 до 3650 дней.");
        var created = new List<string>();
        using var c = Db.Open();
        // The count is clamped: zero or a negative value creates one key, and 1000 creates 500.
        for (int i = 0; i < Math.Clamp(count, 1, 500); i++)
        {
            string key = NewActivationKey();
            created.Add(key);
            // Only the hash of the normalized key reaches the database; the readable key exists
            // only in the returned list. max_devices is clamped to 1–50 in the same way as count.
            c.Execute("INSERT INTO activation_keys(id,key_hash,kind,plan,licensee,days,state,created_at,note,max_devices) " +
                      "VALUES(@i,@h,@k,@p,@l,@d,'new',@n,@no,@md)",
                new { i = Ids.New(), h = Sec.Hash(NormKey(key)), k = kind, p = plan, l = licensee, d = days, n = Now(), no = note, md = Math.Clamp(maxDevices, 1, 50) });
        }
        Audit(c, null, null, "cli", "activation_key.create", $"{kind}/{plan} для «{licensee}» ×{created.Count}");
        return created;
    }

    public List<ActivationKeyRow> ListActivationKeys()
    {
        using var c = Db.Open();
        // Newest keys come first.
        return c.Query<ActivationKeyRow>("SELECT * FROM activation_keys ORDER BY created_at DESC").ToList();
    }

    public void SetActivationKeyState(string id, string state)
    {
        using var c = Db.Open();
        // Resetting to "new" clears the machine, token and dates, so Activate treats the key as
        // unused again; any other state changes only the state column.
        int n = state == "new"
            ? c.Execute("UPDATE activation_keys SET state='new', machine_id=NULL, used_at=NULL, token=NULL, expires_at=NULL WHERE id=@i", new { i = id })
            : c.Execute("UPDATE activation_keys SET state=@s WHERE id=@i", new { s = state, i = id });
        // Zero updated rows means no key has this id, so nothing is audited.
        if (n == 0) throw new ApiException(404, "not_found", "Ключ не найден.");
        if (state == "new") c.Execute("DELETE FROM activation_devices WHERE key_id=@i", new { i = id });  // при сбросе забываются и устройства
        // The audit action name is built from the requested state, e.g. "activation_key.revoked".
        Audit(c, null, null, "cli", "activation_key." + state, id);
    }

    /// <summary>
    /// Активация по ключу: ключ обменивается на подписанный токен лицензии, привязанный к компьютеру.
    /// Ключ одноразовый. Повторная активация ТОГО ЖЕ ключа на ТОМ ЖЕ компьютере отдаёт тот же токен:
    /// студент мог потерять файл. Тот же ключ на ДРУГОМ компьютере получает отказ.
    /// </summary>
    public string Activate(string key, string machineId, System.Net.IPAddress? ip)
    {
        // Without a signing key file nothing can be signed, so this is checked before the rate
        // limit is counted.
        if (!LicenseAuthorityEnabled) throw new ApiException(501, "no_authority", "Этот сервер не выдаёт лицензии (не настроен ключ подписи).");
        // At most 20 attempts per IP in 10 minutes; every caller without an IP shares the single
        // key "act:".
        if (!Limiter.Allow("act:" + ip?.ToString(), 20, TimeSpan.FromMinutes(10), out var w))
            throw new ApiException(429, "rate_limited", "Слишком много попыток активации. Подождите.", w);
        if (string.IsNullOrWhiteSpace(machineId) || machineId.Length > 128)
            throw new ApiException(400, "bad_machine", "Не указан идентификатор компьютера.");
        return Db.Tx((c, t) =>
        {
            // The input is normalized and hashed exactly as in CreateActivationKeys, so only the
            // hash is compared.
            var ak = c.QueryFirstOrDefault<ActivationKeyRow>("SELECT * FROM activation_keys WHERE key_hash=@h", new { h = Sec.Hash(NormKey(key)) }, t);
            if (ak is null) throw new ApiException(404, "bad_key", "Ключ активации не найден. Проверьте, что он введён без ошибок.");
            if (ak.State == "revoked") throw new ApiException(403, "key_revoked", "Ключ отозван владельцем.");
            if (ak.State == "used")
            {
                // The same machine gets back the stored token and no new one is signed, so its
                // expiry still counts from the first redemption.
                if (string.Equals(ak.MachineId, machineId, StringComparison.OrdinalIgnoreCase) && ak.Token is not null)
                    return ak.Token;                       // повторная активация на том же компьютере
                throw new ApiException(409, "key_used", "Ключ уже использован на другом компьютере. Один ключ — одна активация; для переноса обратитесь к владельцу.");
            }
            using var signer = ECDsa.Create();
            signer.ImportFromPem(File.ReadAllText(Opt.LicenseSigningKeyFile));
            DateTime now = Now();
            var payload = new LicensePayload
            {
                Kind = ak.Kind, Plan = ak.Plan, Licensee = ak.Licensee, OrderRef = "activation:" + ak.Id,
                IssuedAt = now, NotBefore = now.AddMinutes(-5), ExpiresAt = now.AddDays(ak.Days),
                Limits = Plans.ForPlan(ak.Plan), MachineId = machineId,
            };
            string token = LicenseCodec.Sign(payload, signer);
            // Marking the key used inside the same transaction keeps two simultaneous redemptions
            // from both passing the state check.
            c.Execute("UPDATE activation_keys SET state='used', machine_id=@m, used_at=@n, token=@tk, expires_at=@e WHERE id=@i",
                new { m = machineId, n = now, tk = token, e = payload.ExpiresAt, i = ak.Id }, t);
            // Only the first eight characters of the machine id go into the audit text.
            Audit(c, null, null, "activation", "activation_key.redeem", ak.Id + " → " + machineId[..Math.Min(8, machineId.Length)] + "…", t);
            return token;
        });
    }

    /// <summary>Ключ печати результата: производное секрета сервера от сессии и экспорта.</summary>
    public string SealKeyFor(string sessionId, string exportId)
    {
        using var h = new HMACSHA256(_secret);
        // HMAC-SHA256 over "seal:{session}:{export}", written as lowercase hex and cut to 32
        // characters (128 bits). The same session and export always give the same key, so nothing
        // needs to be stored.
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes("seal:" + sessionId + ":" + exportId))).ToLowerInvariant()[..32];
    }

    /// <summary>Ключ печати по коду сессии. Доступен только преподавателю, у которого есть доступ к этой сессии.</summary>
    public string SealKeyByCode(UserCtx u, string code, string exportId)
    {
        // Teacher role first, then the session by code; the value returned by SessionFor is
        // discarded, and the call is kept for the access rule in the summary.
        RequireTeacher(u);
        var s = SessionByCode(code);
        SessionFor(u, s.Id);
        // The export id must be non-blank and at most 64 characters.
        if (string.IsNullOrWhiteSpace(exportId) || exportId.Length > 64) throw new ApiException(400, "bad_export", "Не указан идентификатор экспорта.");
        return SealKeyFor(s.Id, exportId);
    }

    /// <summary>
    /// Офлайн-сдача: приём файла результата, сохранённого участником без подключения к серверу.
    /// Печать файла и версия теста обязательно проверяются. Повторная отправка того же результата
    /// не создаёт вторую попытку.
    /// </summary>
    public (string, bool) UploadOfflineResult(string code, byte[] data, System.Net.IPAddress? ip)
    {
        var s = SessionByCode(code);
        string group = IpGroup(s.Id, ip);
        // Two limits apply: 120 uploads a minute per IP group and 600 a minute per session. The
        // session limit is only counted when the group limit passes, and w holds the wait from
        // whichever one refused.
        if (!Limiter.Allow("offup:" + group, 120, TimeSpan.FromMinutes(1), out var w) || !Limiter.Allow("offs:" + s.Id, 600, TimeSpan.FromMinutes(1), out w))
            throw new ApiException(429, "rate_limited", "Слишком много отправок. Повторите через минуту.", w);
        // A finished session accepts no uploads, even a correctly sealed one.
        if (s.State == "finished") throw new ApiException(410, "session_closed", "Приём результатов завершён преподавателем. Сохраните файл и передайте его вручную.");
        CheckDisk();
        ResultPackage r;
        Dictionary<string, byte[]> atts;
        // A file that cannot be parsed becomes a 400 that carries the parser's reason.
        try { (r, atts) = ResultIO.Read(data); }
        catch (Selrelia.Core.IO.InvalidFileException e) { throw new ApiException(400, "bad_result", "Файл результата не принят: " + e.Reason); }
        // The seal is recomputed with a key made from this session and the file's own export id.
        // FixedTimeEquals returns false when lengths differ, and the stored seal is lower-cased,
        // so upper-case hex in the file still matches.
        if (string.IsNullOrEmpty(r.ExportId) || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(r.ComputeSeal(SealKeyFor(s.Id, r.ExportId))),
                Encoding.ASCII.GetBytes((r.Seal ?? "").ToLowerInvariant())))
            throw new ApiException(400, "seal_mismatch", "Печать результата не совпала: файл изменён после сдачи или создан не из EXE этой сессии. Результат не принят.");
        // A separate connection, outside the transaction; the hash comparison ignores case.
        using (var pc = Db.Open())
            if (!string.Equals(pc.QueryFirst<PubRow>("SELECT * FROM publications WHERE id=@p", new { p = s.PublicationId }).Hash,
                               r.PublicationHash, StringComparison.OrdinalIgnoreCase))
                throw new ApiException(409, "wrong_publication", "Результат относится к другой версии теста, чем в этой сессии.");
        var lic = LicenseFor(s.OrgId);
        // The attempt id is the file's result id, which makes repeated uploads of the same file
        // detectable.
        string attemptId = r.ResultId;
        return Db.Tx((c, t) =>
        {
            // Returning true tells the caller that this result was already accepted, and nothing
            // is written again.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM attempts WHERE id=@i", new { i = attemptId }, t) > 0)
                return (attemptId, true);     // уже принят: сеть повторила отправку после обрыва
            var p = r.Participant;
            // Identity is the code, else the name, else the result id, trimmed and lower-cased: "
            // AB12 " → "x:ab12". Uploads with the same code in one session share one participant.
            string ident = "x:" + (!string.IsNullOrWhiteSpace(p.Code) ? p.Code.Trim().ToLowerInvariant()
                                 : !string.IsNullOrWhiteSpace(p.Name) ? p.Name.Trim().ToLowerInvariant() : r.ResultId);
            var pr = c.QueryFirstOrDefault<PartRow>("SELECT * FROM participants WHERE session_id=@s AND ident=@i", new { s = s.Id, i = ident }, t);
            if (pr is null)
            {
                // The participant limit is checked only when a new participant would be created; a
                // null limit means no cap.
                if (lic.Effective.MaxParticipantsPerSession is { } max && c.ExecuteScalar<long>("SELECT COUNT(*) FROM participants WHERE session_id=@s", new { s = s.Id }, t) >= max)
                    throw new ApiException(402, "license_limit", $"Достигнут лимит участников в сессии по лицензии ({max}).");
                string pid = Ids.New();
                c.Execute("INSERT INTO participants(id,session_id,ident,display_name,nickname,code,registered,created_at,ip_group) " +
                          "VALUES(@i,@s,@id,@n,@nk,@c,0,@t,@g)",
                    new { i = pid, s = s.Id, id = ident, n = p.Name ?? "", nk = p.Nickname, c = p.Code, t = Now(), g = group }, t);
                pr = c.QueryFirst<PartRow>("SELECT * FROM participants WHERE id=@i", new { i = pid }, t);
            }
            // The next attempt number for this participant: none so far → 1, highest 2 → 3.
            int number = (int)(c.ExecuteScalar<long?>("SELECT MAX(number) FROM attempts WHERE participant_id=@p", new { p = pr.Id }, t) ?? 0) + 1;
            // A missing start time in the file is replaced by the server's current time.
            c.Execute("INSERT INTO attempts(id,session_id,participant_id,number,state,variant_json,started_at,rev) " +
                      "VALUES(@i,@s,@p,@n,'active',@v,@st,0)",
                new { i = attemptId, s = s.Id, p = pr.Id, n = number, v = Json.Ser(r.Variant), st = r.StartedAt == default ? Now() : r.StartedAt }, t);
            var pub = GetPub(s.PublicationId);
            string dir = Path.Combine(AttDir, s.Id, attemptId);
            // An answer is kept only if its question exists in the publication and in the result's
            // variant; the rest are dropped without error. Seq is raised to at least 1.
            foreach (var kv in r.Answers)
                if (pub.Full.Project.Q(kv.Key) != null && r.Variant.Item(kv.Key) != null)
                {
                    var d = kv.Value; d.QuestionId = kv.Key; d.Seq = Math.Max(1, d.Seq);
                    c.Execute("INSERT INTO answers(attempt_id,question_id,seq,data_json,updated_at) VALUES(@a,@q,@s,@d,@t)",
                        new { a = attemptId, q = kv.Key, s = d.Seq, d = Json.Ser(d), t = Now() }, t);
                }
            // Attachments listed in the result but missing from the file's contents are skipped.
            foreach (var a in r.Attachments)
                if (atts.TryGetValue(a.Id, out var bytes))
                {
                    // The attempt id comes from the file, so the attachment folder must resolve to
                    // a path inside this session's folder. The check runs only when an attachment
                    // is actually written.
                    if (!Path.GetFullPath(dir).StartsWith(Path.GetFullPath(Path.Combine(AttDir, s.Id)) + Path.DirectorySeparatorChar))
                        throw new ApiException(400, "bad_result", "Файл результата не принят: недопустимый идентификатор результата.");
                    Directory.CreateDirectory(dir);
                    // имя файла — id вложения из файла результата
                    string path = Path.Combine(dir, a.Id);
                    File.WriteAllBytes(path, bytes);
                    c.Execute("INSERT INTO attachments(id,attempt_id,question_id,name,mime,size,sha256,path,created_at) " +
                              "VALUES(@i,@a,@q,@n,@m,@z,@h,@p,@t)",
                        new { i = a.Id, a = attemptId, q = a.QuestionId, n = a.Name, m = a.Mime, z = bytes.Length, h = Ids.Sha256Hex(bytes), p = path, t = Now() }, t);
                }
            // submitted_at is set after FinalizeAttempt, so the file's own submission time (or
            // now) is the value that stays stored.
            FinalizeAttempt(c, t, attemptId, "submitted", "offline_upload");
            c.Execute("UPDATE attempts SET submitted_at=@s WHERE id=@i", new { s = r.SubmittedAt == default ? Now() : r.SubmittedAt, i = attemptId }, t);
            Audit(c, s.OrgId, s.Id, "exe", "offline_result.upload", $"{attemptId} «{p.Name ?? p.Code}» #{number}", t);
            return (attemptId, false);
        });
    }

    public PartCtx? PartByToken(string? token)
    {
        // No token, an unknown token, an expired one or a deleted participant all give null
        // instead of an error.
        if (string.IsNullOrEmpty(token)) return null;
        using var c = Db.Open();
        // Tokens are stored only as hashes, so the presented token is hashed before the lookup.
        var tok = c.QueryFirstOrDefault<(string Subject, DateTime Exp)?>(
            "SELECT subject_id AS Subject, expires_at AS Exp FROM tokens WHERE hash=@h AND kind='participant'",
            new { h = Sec.Hash(token) });
        if (tok is null || tok.Value.Exp < Now()) return null;
        var p = c.QueryFirstOrDefault<PartRow>("SELECT * FROM participants WHERE id=@i", new { i = tok.Value.Subject });
        if (p is null) return null;
        var s = c.QueryFirst<SessionRow>("SELECT * FROM sessions WHERE id=@i", new { i = p.SessionId });
        return new PartCtx(p, s);
    }

    /// <summary>
    /// Display name, then nickname, then code, and finally the fixed word "Участник" when all three
    /// are blank.
    /// </summary>
    private string DisplayOf(PartRow p, int order = 0) =>
        !string.IsNullOrWhiteSpace(p.DisplayName) ? p.DisplayName
        : !string.IsNullOrWhiteSpace(p.Nickname) ? p.Nickname
        : !string.IsNullOrWhiteSpace(p.Code) ? p.Code : "Участник";
}
