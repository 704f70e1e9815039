/*
 * Keeps the server's state, built from ServerOptions: the data directory tree, the database, the
 * rate limiter, the event hub, the IP resolver, the captcha and a per-installation random key.
 * Teachers upload publication packages. Each package is checked against the organization's
 * license, deduplicated by hash, written to disk with its media and recorded in the publications
 * table. GetPub later reads these packages back and caches them. Licenses come from the
 * organization's stored token, or else from the installation license. User methods create owners,
 * organizations and teachers, and log users in with rate limiting. Login issues bearer tokens that
 * are stored only as hashes and later resolved by UserByToken.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Dapper;
using Microsoft.Data.Sqlite;
using Selrelia.Core.IO;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;

namespace Selrelia.Server;

public partial class App
{
    public ServerOptions Opt { get; }
    public Db Db { get; }
    public RateLimiter Limiter { get; } = new();
    public EventHub Hub { get; } = new();
    public IpResolver Ips { get; }
    public Captcha Captcha { get; }
    /// <summary>
    /// Audit times, token expiry and license evaluation all read this clock, so replacing it shifts
    /// all of them together.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// Key for the HMAC in IpGroup, read from keys/server.key, so labels stay comparable across
    /// restarts as long as that file is kept.
    /// </summary>
    private readonly byte[] _secret;
    public const int TransferLimit = 3;
    /// <summary>
    /// The letters I, L and O and the digits 0 and 1 are absent from this set.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// Filled by GetPub and keyed by publication id, so later reads of the same id return the same
    /// CachedPub without touching the disk.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedPub> _pubs = new();

    public App(ServerOptions opt)
    {
        Opt = opt;
        Directory.CreateDirectory(opt.DataDir);
        // CreateDirectory does nothing for a directory that already exists, so restarts are
        // harmless.
        foreach (var d in new[] { PubDir, MediaDir, AttDir, Path.Combine(opt.DataDir, "keys"), Path.Combine(opt.DataDir, "backups") })
            Directory.CreateDirectory(d);
        Db = new Db(opt.DataDir);
        Ips = new IpResolver(opt.TrustedProxies);
        var keyPath = Path.Combine(opt.DataDir, "keys", "server.key");
        // The key is generated only when the file is absent; an existing key is reused.
        if (!File.Exists(keyPath))
        {
            File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
            // Restricts the key file to owner read/write on non-Windows systems; any failure is
            // ignored so startup continues.
            try { if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
        }
        _secret = File.ReadAllBytes(keyPath);
        Captcha = new Captcha(this);
    }

    public string PubDir => Path.Combine(Opt.DataDir, "pub");
    public string MediaDir => Path.Combine(Opt.DataDir, "media");
    public string AttDir => Path.Combine(Opt.DataDir, "attachments");

    // Метка адреса для журнала: HMAC, не сами адреса.
    public string IpGroup(string sessionId, IPAddress? ip)
    {
        // The canonical address is joined to the session id with ":" and hashed. Only the first 12
        // hex characters (48 bits) are kept, in lower case. The same session and address always
        // give the same label, while another session gives an unrelated one.
        var key = IpResolver.Canonical(ip);
        using var hm = new HMACSHA256(_secret);
        return Convert.ToHexString(hm.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sessionId + ":" + key)))[..12].ToLowerInvariant();
    }

    /// <summary>
    /// Pass the caller's transaction as t so the audit row commits or rolls back with the change it
    /// records.
    /// </summary>
    public void Audit(SqliteConnection c, string? orgId, string? sessionId, string actor, string action, string detail = "", SqliteTransaction? t = null)
        => c.Execute("INSERT INTO audit(at,org_id,session_id,actor,action,detail) VALUES(@a,@o,@s,@ac,@ac2,@d)", new { a = Now(), o = orgId, s = sessionId, ac = actor, ac2 = action, d = detail }, t);

    // --- диск ---
    public void CheckDisk()
    {
        // Only the disk_full ApiException escapes. Any other failure, such as an unreadable drive,
        // is swallowed so that a failed check never blocks the caller.
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Opt.DataDir))!);
            if (drive.AvailableFreeSpace < Opt.MinFreeDiskBytes)
                throw new ApiException(507, "disk_full", "На сервере закончилось место на диске. Сообщите администратору; ответы пока сохраняются в приложении и будут отправлены позже.");
        }
        catch (ApiException) { throw; } catch { /* недоступно — не блокируем */ }
    }

    // --- публикации ---
    public CachedPub GetPub(string id)
    {
        // Two concurrent first reads of one id may each load the file; the indexer keeps whichever
        // entry is stored last.
        if (_pubs.TryGetValue(id, out var cached)) return cached;
        var path = Path.Combine(PubDir, id + ".tmpub");
        if (!File.Exists(path)) throw new ApiException(404, "publication_missing", "Публикация теста не найдена на сервере.");
        // Unlike UploadPublication, errors from PackageIO.Read propagate here unwrapped.
        var payload = PackageIO.Read(File.ReadAllBytes(path));
        var entry = new CachedPub
        {
            Full = payload.Publication,
            Student = Selrelia.Core.Engine.StudentView.Make(payload.Publication),
            MediaHashes = payload.Publication.Project.Media.ToDictionary(m => m.Id, m => m.Sha256),
        };
        return _pubs[id] = entry;
    }

    public byte[]? GetMedia(string pubId, string mediaId)
    {
        // Allows only 1 to 40 letters, digits or underscores, so no separator or dot can reach
        // Path.Combine; a rejected id returns null, the same as a missing file.
        if (!System.Text.RegularExpressions.Regex.IsMatch(mediaId, "^[A-Za-z0-9_]{1,40}$")) return null;
        // The directory name is the first 16 characters of Sec.Hash of the publication id;
        // UploadPublication writes media under the same rule, and the two must stay in step.
        var path = Path.Combine(MediaDir, Sec.Hash(pubId)[..16], mediaId);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public PubRow UploadPublication(UserCtx u, byte[] data)
    {
        RequireTeacher(u);
        // The message uses integer division, so a 52428800-byte limit reads as 50 MB.
        if (data.Length > Opt.MaxPublicationBytes) throw new ApiException(413, "too_large", $"Пакет больше {Opt.MaxPublicationBytes / 1024 / 1024} МБ.");
        CheckDisk();
        ExePayload pkg;
        try { pkg = PackageIO.Read(data); }
        catch (InvalidFileException ex) { throw new ApiException(400, "bad_package", "Пакет не принят: " + ex.Reason); }
        // Only full publications with the answer key are accepted.
        if (pkg.Publication.StudentView) throw new ApiException(400, "student_view", "Нужна полная публикация (с ключом ответов), а не ученическая версия.");
        var lic = LicenseFor(u.OrgId);
        if (pkg.Publication.Project.Questions.Count > lic.Effective.MaxQuestions)
            throw new ApiException(402, "license_limit", $"Лицензия допускает до {lic.Effective.MaxQuestions} вопросов в тесте.");
        using var c = Db.Open();
        // SUM yields NULL when the organization has no rows, which becomes 0.
        var used = c.ExecuteScalar<long?>("SELECT SUM(size) FROM publications WHERE org_id=@o", new { o = u.OrgId }) ?? 0L;
        // A null StorageMb means no cap. With mb = 100 the cap is 104857600 bytes, counted
        // together with the new package's size.
        if (lic.Effective.StorageMb is { } mb && used + data.Length > mb * 1024L * 1024L)
            throw new ApiException(402, "license_limit", $"Исчерпан объём хранилища по лицензии ({mb} МБ).");
        // Deduplication runs after the license checks, so re-uploading an existing package when
        // the organization is at its storage cap still gets 402.
        var dup = c.QueryFirstOrDefault<PubRow>("SELECT * FROM publications WHERE org_id=@o AND hash=@h", new { o = u.OrgId, h = pkg.Publication.Hash });
        // A duplicate hash returns the stored row, and nothing is written.
        if (dup != null) return dup;
        var id = Ids.Long();
        // The package file and its media are written before the database row is inserted.
        File.WriteAllBytes(Path.Combine(PubDir, id + ".tmpub"), data);
        var dir = Path.Combine(MediaDir, Sec.Hash(id)[..16]);
        Directory.CreateDirectory(dir);
        foreach (var (mid, bytes) in pkg.Media) File.WriteAllBytes(Path.Combine(dir, mid), bytes);
        var row = new PubRow { Id = id, OrgId = u.OrgId, ProjectId = pkg.Publication.ProjectId, VersionNo = pkg.Publication.VersionNo, Title = pkg.Publication.Title, Hash = pkg.Publication.Hash, Notes = pkg.Publication.Notes, CreatedAt = Now(), Size = data.Length };
        // uploaded_by comes from the caller's id and is not part of PubRow.
        c.Execute("INSERT INTO publications(id,org_id,project_id,version_no,title,hash,notes,created_at,uploaded_by,size) VALUES(@Id,@OrgId,@ProjectId,@VersionNo,@Title,@Hash,@Notes,@CreatedAt,@u,@Size)", new { row.Id, row.OrgId, row.ProjectId, row.VersionNo, row.Title, row.Hash, row.Notes, row.CreatedAt, u = u.Id, row.Size });
        return row;
    }

    public List<PubRow> ListPublications(UserCtx u)
    {
        RequireTeacher(u);
        using var c = Db.Open();
        // Newest first.
        return c.Query<PubRow>("SELECT * FROM publications WHERE org_id=@o ORDER BY created_at DESC", new { o = u.OrgId }).ToList();
    }

    // --- лицензии ---
    public LicenseState InstallationLicense()
    {
        // A delegate set in options overrides the license file entirely.
        if (Opt.InstallationLicense != null) return Opt.InstallationLicense();
        string? token = null;
        var file = Opt.InstallationLicenseFile ?? Path.Combine(Opt.DataDir, "license.tmlic");
        if (File.Exists(file)) token = File.ReadAllText(file);
        // No organization id or product is passed here, unlike the hosting evaluation in
        // LicenseFor; the token is null when the file is absent.
        return LicenseCodec.Evaluate(token, Opt.LicensePublicKeyPem, Now(), null, null);
    }

    public LicenseState LicenseFor(string? orgId)
    {
        using var c = Db.Open();
        // A null orgId matches no row, so the installation license is used.
        var token = c.ExecuteScalar<string?>("SELECT license_token FROM orgs WHERE id=@o", new { o = orgId });
        if (!string.IsNullOrWhiteSpace(token))
        {
            var s = LicenseCodec.Evaluate(token, Opt.LicensePublicKeyPem, Now(), "hosting", null);
            // Хостинговая лицензия выдана именно этой организации; чужая или повреждённая не подменяет лицензию установки.
            if (s.Status != LicenseStatus.Invalid && (s.Payload == null || s.Payload.OrgId == null || s.Payload.OrgId == orgId)) return s;
        }
        return InstallationLicense();
    }

    // --- пользователи ---
    public void RequireTeacher(UserCtx u) { if (u.Role != "teacher" || u.OrgId == null) throw new ApiException(403, "forbidden", "Нужна учётная запись преподавателя."); }
    /// <summary>
    /// Owners need no organization; RequireTeacher, by contrast, also rejects a teacher with no
    /// OrgId.
    /// </summary>
    public void RequireOwner(UserCtx u) { if (u.Role != "owner") throw new ApiException(403, "forbidden", "Только для владельца установки."); }

    public (string Id, string Password)? CreateOwner(string login, string? password, bool generate)
    {
        using var c = Db.Open();
        // Logins are unique across all users, whatever their role or organization.
        if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM users WHERE login=@l", new { l = login }) > 0)
            throw new ApiException(409, "exists", "Пользователь с таким логином уже есть.");
        // When no password is given, a random one is generated and returned to the caller; both
        // paths pass the 10-character minimum.
        var pw = password ?? Sec.RandomToken(12);
        CheckPassword(pw);
        var id = Ids.New();
        c.Execute("INSERT INTO users(id,org_id,login,display_name,role,pass_hash,created_at) VALUES(@id,NULL,@l,@d,'owner',@h,@n)", new { id, l = login, d = login, h = Sec.HashPassword(pw), n = Now() });
        Audit(c, null, null, "cli", "owner.create", login);
        return (id, pw);
    }

    public static void CheckPassword(string pw) { if (pw.Length < 10) throw new ApiException(400, "weak_password", "Пароль должен быть не короче 10 символов."); }

    public string CreateOrg(string name, string? licenseToken = null)
    {
        using var c = Db.Open();
        var lic = InstallationLicense();
        var id = Ids.New();
        var max = lic.Effective.MaxOrganizations;
        // The limit comes from the installation license and counts every organization.
        if (max is not null && c.ExecuteScalar<long>("SELECT COUNT(*) FROM orgs") >= max) throw new ApiException(402, "license_limit", $"Лицензия установки допускает организаций: {max}.");
        c.Execute("INSERT INTO orgs(id,name,created_at,license_token) VALUES(@id,@n,@t,@l)", new { id, n = name, t = Now(), l = licenseToken });
        Audit(c, id, null, "admin", "org.create", name);
        return id;
    }

    public (string Id, string Password) CreateTeacher(string orgId, string login, string display, string? password)
    {
        using var c = Db.Open();
        if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM orgs WHERE id=@o", new { o = orgId }) == 0) throw new ApiException(404, "org_missing", "Организация не найдена.");
        if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM users WHERE login=@l", new { l = login }) > 0) throw new ApiException(409, "exists", "Логин уже занят.");
        var max = InstallationLicense().Effective.MaxTeachers;
        // The teacher cap is installation-wide: teachers in all organizations count toward it.
        if (max is not null && c.ExecuteScalar<long>("SELECT COUNT(*) FROM users WHERE role='teacher'") >= max) throw new ApiException(402, "license_limit", $"Лицензия допускает преподавателей: {max}.");
        var pw = password ?? Sec.RandomToken(12);
        CheckPassword(pw);
        var id = Ids.New();
        c.Execute("INSERT INTO users(id,org_id,login,display_name,role,pass_hash,created_at) VALUES(@id,@o,@l,@d,'teacher',@h,@n)", new { id, o = orgId, l = login, d = display, h = Sec.HashPassword(pw), n = Now() });
        Audit(c, orgId, null, "admin", "teacher.create", login);
        return (id, pw);
    }

    public LoginResponse Login(string login, string password, IPAddress? ip)
    {
        // Two buckets apply: 8 attempts per lowercased login and 60 per IP, each within 5 minutes.
        // Because of short-circuiting, the IP bucket is not consulted when the login bucket
        // refuses. wait comes from whichever bucket refused. A null address shares the single key
        // "loginip:".
        if (!Limiter.Allow("login:" + login.ToLowerInvariant(), 8, TimeSpan.FromMinutes(5), out var wait)
            || !Limiter.Allow("loginip:" + ip?.ToString(), 60, TimeSpan.FromMinutes(5), out wait))
            throw new ApiException(429, "rate_limited", "Слишком много попыток входа. Подождите и повторите.", wait);
        using var c = Db.Open();
        var u = c.QueryFirstOrDefault<UserRow>("SELECT * FROM users WHERE login=@l", new { l = login });
        // Unknown login, disabled account and wrong password all give the same 401.
        if (u == null || u.Disabled != 0 || !Sec.VerifyPassword(password, u.PassHash))
            throw new ApiException(401, "bad_credentials", "Неверный логин или пароль.");
        var token = Sec.RandomToken(32);
        // Only the hash is stored, so the plain token exists only in this response; it expires 12
        // hours after login.
        c.Execute("INSERT INTO tokens(hash,kind,subject_id,expires_at,created_at) VALUES(@h,'user',@s,@e,@c)", new { h = Sec.Hash(token), s = u.Id, e = Now().AddHours(12), c = Now() });
        var orgName = u.OrgId == null ? null : c.ExecuteScalar<string?>("SELECT name FROM orgs WHERE id=@o", new { o = u.OrgId });
        return new LoginResponse { Token = token, Login = u.Login, Role = u.Role, OrgId = u.OrgId, OrgName = orgName, DisplayName = u.DisplayName ?? u.Login };
    }

    public UserCtx? UserByToken(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        using var c = Db.Open();
        var t = c.QueryFirstOrDefault<(string Subject, DateTime Exp)?>("SELECT subject_id AS Subject, expires_at AS Exp FROM tokens WHERE hash=@h AND kind='user'", new { h = Sec.Hash(token) });
        // Unknown and expired tokens both yield null, and so do deleted or disabled users.
        if (t == null || t.Value.Exp < Now()) return null;
        var u = c.QueryFirstOrDefault<UserRow>("SELECT * FROM users WHERE id=@i", new { i = t.Value.Subject });
        return u == null || u.Disabled != 0 ? null : new UserCtx(u.Id, u.Login, u.Role, u.OrgId, u.DisplayName ?? u.Login);
    }

    // Локальный режим: преподаватель и организация заводятся тихо, выдаётся токен.
    public (string Token, string OrgId, string TeacherId) ProvisionLocalTeacher(string display)
    {
        using var c = Db.Open();
        // Reuses the first organization found; otherwise one is created with no license limit
        // check, on its own connection.
        var orgId = c.ExecuteScalar<string?>("SELECT id FROM orgs LIMIT 1") ?? CreateOrgNoLimit("Локальный класс");
        // The local teacher is found by its fixed login. An existing teacher's display name is
        // left unchanged.
        var teacherId = c.ExecuteScalar<string?>("SELECT id FROM users WHERE login='local-teacher'");
        if (teacherId == null)
        {
            teacherId = Ids.New();
            // The password is random and never returned, so this account can be used only through
            // issued tokens.
            c.Execute("INSERT INTO users(id,org_id,login,display_name,role,pass_hash,created_at) VALUES(@id,@o,'local-teacher',@d,'teacher',@h,@n)", new { id = teacherId, o = orgId, d = display, h = Sec.HashPassword(Sec.RandomToken(24)), n = Now() });
        }
        var token = Sec.RandomToken(32);
        // Local tokens last 30 days, against 12 hours for a normal login.
        c.Execute("INSERT INTO tokens(hash,kind,subject_id,expires_at,created_at) VALUES(@h,'user',@s,@e,@c)", new { h = Sec.Hash(token), s = teacherId, e = Now().AddDays(30), c = Now() });
        return (token, orgId, teacherId);
    }

    private string CreateOrgNoLimit(string name)
    {
        using var c = Db.Open();
        var id = Ids.New();
        c.Execute("INSERT INTO orgs(id,name,created_at) VALUES(@id,@n,@t)", new { id, n = name, t = Now() });
        return id;
    }

    // --- модули ---
    public List<ModuleMeta> LoadModules()
    {
        var dir = Opt.ModulesDir;
        var all = new List<ModuleMeta>();
        // A missing or unset directory yields an empty list.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return all;
        foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
        {
            try
            {
                var m = Selrelia.Core.Model.Json.De<ModuleMeta>(File.ReadAllBytes(f));
                // A module counts only if its Id is 32 hex characters and a matching .mod file
                // exists beside the JSON.
                if (m is not null && m.Id.Length == 32 && 
                    m.Id.All(char.IsAsciiHexDigit) && File.Exists(Path.Combine(dir, m.Id + ".mod")))
                {
                    m.Size = new FileInfo(Path.Combine(dir, m.Id + ".mod")).Length;
                    all.Add(m);
                }
            }
            // повреждённый JSON модуля не блокирует весь список
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { }
        }
        // One module per Class survives, the one with the latest CreatedAt.
        return all.GroupBy(m => m.Class).Select(g => g.OrderByDescending(m => m.CreatedAt).First()).ToList();
    }

    public string? ModuleFile(string id)
    {
        // Uses the same id rule as LoadModules, so only a 32-hex-character name reaches
        // Path.Combine.
        if (Opt.ModulesDir is null || id.Length != 32 || !id.All(char.IsAsciiHexDigit)) return null;
        var path = Path.Combine(Opt.ModulesDir, id + ".mod");
        return File.Exists(path) ? path : null;
    }

    // --- активации/переносы ---
    private static bool ClassAllowed(string cls, Selrelia.Core.Licensing.LicenseLimits l)
        => cls switch { "player" => l.ExeExport, "pdf" => l.Pdf, _ => true };

    /// <summary>
    /// Keeps the first 8 characters and adds an ellipsis, so "abc" becomes "abc…".
    /// </summary>
    private static string ShortDevice(string d) => d[..Math.Min(8, d.Length)] + "…";

    // --- журнал отказов активации ---
    private void LeaseFail(string code, string detail, IPAddress? ip)
    {
        // Called only for its effect on the per-IP "leasefail:" bucket; the result is ignored.
        Limiter.Allow("leasefail:" + ip?.ToString(), 1000, LeaseWindow, out _);
        // SQLite errors while auditing are swallowed, so a logging failure does not replace the
        // denial being reported.
        try { using var c = Db.Open(); Audit(c, null, null, "activation", "lease.deny." + code, detail + " ip=" + ip?.ToString()); }
        catch (SqliteException) { }
    }
}
