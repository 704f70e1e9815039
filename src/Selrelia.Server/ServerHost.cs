/*
 * Builds the web host and runs offline maintenance: zip backup, restore into a data directory, and
 * a command dispatcher. Build registers the App as a singleton with a hosted Maintenance service,
 * runs the caller's configure hook, then adds a response-header middleware and maps endpoints.
 * Backup writes the database as testograf.db plus the pub, media, attachments and keys trees, the
 * license file and an optional config under config/. Restore extracts everything except config/
 * and the manifest. Cli builds its own App through DisposableApp and dispatches on args[1],
 * reading options with Opt and HasFlag.
 */
using System.Data;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;

namespace Selrelia.Server;

/// <summary>Сборка веб-хоста; отдельно — резервное копирование в zip, восстановление и команды обслуживания.</summary>
public static class ServerHost
{
    /// <summary>Создать WebApplication и приложение; tls — терминатор перед сервером ведёт по HTTP.</summary>
    public static (WebApplication web, App app) Build(ServerOptions opt, Action<WebApplicationBuilder>? configure = null)
    {
        var app = new App(opt);
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
        // Only warnings and errors reach the single-line console logger.
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        b.WebHost.UseUrls(opt.Urls);
        // The slim builder leaves out Kestrel's HTTPS setup, and this call puts it back so https
        // entries in opt.Urls and the certificate below can be used.
        b.WebHost.UseKestrelHttpsConfiguration();
        b.WebHost.ConfigureKestrel(k =>
        {
            // The body limit must admit the larger of the two upload kinds plus 1 MiB (1 << 20 =
            // 1,048,576 bytes) of headroom. For example, 10 MB publications and 25 MB attachments
            // give a limit of 26,214,400 + 1,048,576 bytes.
            k.Limits.MaxRequestBodySize = Math.Max(opt.MaxPublicationBytes, opt.MaxAttachmentBytes) + (1 << 20);
            k.AddServerHeader = false;
            // Терминатор перед сервером, а если нет — сам Kestrel.
            var cert = Environment.GetEnvironmentVariable("TM_CERT_FILE");
            // With no TM_CERT_FILE, Kestrel's default HTTPS settings stay in place. The PKCS#12
            // password comes from TM_CERT_PASSWORD and may be null.
            if (!string.IsNullOrEmpty(cert))
            {
                k.ConfigureHttpsDefaults(h => h.ServerCertificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(cert, Environment.GetEnvironmentVariable("TM_CERT_PASSWORD")));
            }
        });
        b.Services.AddSingleton(app);
        b.Services.AddHostedService<Maintenance>();
        // The hook runs after the built-in registrations and before Build, so a caller can add
        // services or override these settings.
        configure?.Invoke(b);
        var web = b.Build();
        // The headers are set before next() is called, so they are already on the response before
        // any later component starts writing it.
        web.Use(async (ctx, next) =>
        {
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            // Only paths under /captcha may be shown inside a frame. Every other response forbids
            // framing.
            if (!ctx.Request.Path.StartsWithSegments("/captcha"))
            {
                ctx.Response.Headers["X-Frame-Options"] = "DENY";
            }

            await next();
        });
        Endpoints.Map(web, app);
        return (web, app);
    }

    /// <summary>Резервная копия: БД, публикации, вложения, ключи, лицензия — в один zip.</summary>
    public static string Backup(App app, string outFile, string? configFile = null)
    {
        // The database is first written to a uniquely named temporary file through app.Db.Backup,
        // and that copy is what goes into the archive.
        var tmp = Path.Combine(Path.GetTempPath(), "tm-backup-" + Guid.NewGuid().ToString("N") + ".db");
        app.Db.Backup(tmp);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outFile))!);
            // ZipFile.Open in Create mode fails on an existing file, so an earlier archive at the
            // same path is deleted first.
            if (File.Exists(outFile))
            {
                File.Delete(outFile);
            }

            using (var zip = ZipFile.Open(outFile, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(tmp, "testograf.db");
                foreach (var rel in new[] { "pub", "media", "attachments", "keys" })
                {
                    var d = Path.Combine(app.Opt.DataDir, rel);
                    if (!Directory.Exists(d))
                    {
                        continue;
                    }

                    foreach (var f in Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                    {
                        // Entry names always use '/' so that Windows separators do not leak into
                        // the archive. The pub/, media/ and other prefixes are what Restore later
                        // maps back under dataDir.
                        zip.CreateEntryFromFile(f, rel + "/" + Path.GetRelativePath(d, f).Replace('\\', '/'));
                    }
                }

                var lic = Path.Combine(app.Opt.DataDir, "license.tmlic");
                if (File.Exists(lic))
                {
                    zip.CreateEntryFromFile(lic, "license.tmlic");
                }

                // Cli passes an empty string when --config is absent. File.Exists returns false
                // for it, so no config entry is written.
                if (configFile != null && File.Exists(configFile))
                {
                    zip.CreateEntryFromFile(configFile, "config/" + Path.GetFileName(configFile));
                }

                // The writer is scoped to the zip's using block, so it is flushed and closed
                // before the archive is finalised.
                using var writer = new StreamWriter(zip.CreateEntry("MANIFEST.txt").Open(), new System.Text.UTF8Encoding(false));
                writer.WriteLine($"Тестограф: резервная копия {DateTime.UtcNow:O}\nsource-data-dir={app.Opt.DataDir}\nschema=1");
            }
        }
        finally
        {
            // This runs even when zipping throws, so the temporary database copy never outlives
            // the call. A failure to delete it is ignored.
            try { File.Delete(tmp); } catch { /* уже удалена */ }
        }

        return outFile;
    }

    /// <summary>Восстановление из резервной копии. Сервер должен быть остановлен. Существующий каталог данных можно только заменить явно (force).</summary>
    public static void Restore(string zipFile, string dataDir, bool force)
    {
        // A data directory that is missing or empty is always accepted. A non-empty one is
        // accepted only with force, and the existing files are then overwritten in place.
        if (Directory.Exists(dataDir) && Directory.EnumerateFileSystemEntries(dataDir).Any() && !force)
        {
            throw new InvalidOperationException("Каталог данных не пуст. Восстановление в рабочий каталог перезапишет данные — укажите --force после остановки сервера.");
        }

        Directory.CreateDirectory(dataDir);
        using (var zip = ZipFile.OpenRead(zipFile))
        {
            foreach (var entry in zip.Entries)
            {
                // Directory entries, the config copy and the manifest are not restored. Only
                // database, data trees and license land in dataDir.
                if (entry.FullName.EndsWith("/") || entry.FullName.StartsWith("config/") || entry.FullName == "MANIFEST.txt")
                {
                    continue;
                }

                // Any entry name containing "..", even inside a file name, rejects the whole
                // restore. Entries extracted before it stay on disk.
                if (entry.FullName.Contains(".."))
                {
                    throw new InvalidOperationException("Недопустимый путь в архиве: " + entry.FullName);
                }

                var target = Path.GetFullPath(Path.Combine(dataDir, entry.FullName));
                // The directory prefix ends with a separator, so "/srv/data2/x" is not taken to be
                // inside "/srv/data". For example, "pub/a.html" resolves to "/srv/data/pub/a.html"
                // and passes the check.
                if (!target.StartsWith(Path.GetFullPath(dataDir + Path.DirectorySeparatorChar)))
                {
                    throw new InvalidOperationException("Недопустимый путь в архиве.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, true);
            }

            // SQLite write-ahead log and shared-memory files left from the previous database do
            // not belong to the restored testograf.db, so they are removed.
            foreach (var leftover in new[] { "testograf.db-wal", "testograf.db-shm" })
            {
                var p = Path.Combine(dataDir, leftover);
                if (File.Exists(p))
                {
                    File.Delete(p);
                }
            }
        }
    }

    /// <summary>Чтение пароля без эха из консоли управляющего.</summary>
    private static string ReadSecret(string prompt)
    {
        Console.Error.Write(prompt);
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            // intercept: true keeps the typed key off the screen. The prompt goes to stderr so
            // that stdout stays usable for command output.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                break;
            }

            // Backspace removes the last collected character and does nothing on an empty buffer.
            // Other control keys are dropped.
            if (key.Key == ConsoleKey.Backspace)
            {
                if (sb.Length > 0)
                {
                    sb.Length--;
                }

                continue;
            }

            if (!char.IsControl(key.KeyChar))
            {
                sb.Append(key.KeyChar);
            }
        }

        Console.Error.WriteLine();
        return sb.ToString();
    }

    /// <summary>
    /// Обслуживание: create-owner --login X [--password-stdin | --generate-password]; create-org --name …;
    /// create-teacher; list-orgs; backup --out файл.zip [--config …];
    /// purge; status; install-license --file …; org-license --org … --file …; license-key create|list|revoke|reset|extend --days N.
    /// </summary>
    public static int Cli(string[] args, ServerOptions opt, TextWriter @out)
    {
        using var disposable = new DisposableApp(opt);
        var app = disposable.App;
        // Each command returns 0 on success, 1 when a license is rejected or refused, and 2 for an
        // unknown command or subcommand.
        switch (args[1])
        {
            case "create-owner":
            {
                var login = Opt(args, "login");
                string? password = null;
                // The password is null with --generate-password, and also when input is redirected
                // without --password-stdin. In those cases the generated password from CreateOwner
                // is printed once.
                if (!HasFlag(args, "generate-password"))
                {
                    if (HasFlag(args, "password-stdin"))
                    {
                        password = Console.In.ReadLine();
                    }
                    else if (!Console.IsInputRedirected)
                    {
                        // On an interactive console the password is typed twice, and a mismatch
                        // aborts before anything is created.
                        password = ReadSecret("Пароль владельца (≥10 символов): ");
                        if (password != ReadSecret("Повторите: "))
                        {
                            throw new ArgumentException("Пароли не совпали.");
                        }
                    }
                }

                var (_, generated) = app.CreateOwner(login, password, true)!.Value;
                @out.WriteLine($"Владелец «{login}» создан." + (password == null ? $"\nПароль (показывается один раз, сохраните): {generated}" : ""));
                return 0;
            }
            case "create-org":
                @out.WriteLine("Организация создана. id=" + app.CreateOrg(Opt(args, "name")));
                return 0;
            case "create-teacher":
            {
                var teacherPassword = HasFlag(args, "password-stdin") ? Console.In.ReadLine() : null;
                // The display name defaults to the login. The generated password is printed only
                // when none came from stdin.
                var (_, teacherPw) = app.CreateTeacher(Opt(args, "org"), Opt(args, "login"), Opt(args, "name", Opt(args, "login")), teacherPassword);
                @out.WriteLine("Преподаватель создан." + (teacherPassword == null ? $"\nПароль (показывается один раз): {teacherPw}" : ""));
                return 0;
            }
            case "list-orgs":
            {
                using var conn = app.Db.Open();
                foreach (var (id, name) in conn.Query<(string Id, string Name)>("SELECT id, name FROM orgs"))
                {
                    @out.WriteLine(id + "  " + name);
                }

                return 0;
            }
            case "install-license":
            {
                var token = File.ReadAllText(Opt(args, "file"));
                // Any status other than Invalid is accepted, and its message is shown to the
                // operator. The token is written to the data directory as-is.
                var state = LicenseCodec.Evaluate(token, opt.LicensePublicKeyPem, DateTime.UtcNow, null, null);
                if (state.Status == LicenseStatus.Invalid)
                {
                    @out.WriteLine("Лицензия отклонена: " + state.Message);
                    return 1;
                }

                File.WriteAllText(Path.Combine(opt.DataDir, "license.tmlic"), token);
                @out.WriteLine(state.Message);
                return 0;
            }
            case "org-license":
            {
                using var conn = app.Db.Open();
                var token = File.ReadAllText(Opt(args, "file"));
                // This check passes "hosting" where install-license passes null. The token is
                // trimmed before it is stored on the org row named by --org.
                var state = LicenseCodec.Evaluate(token, opt.LicensePublicKeyPem, DateTime.UtcNow, "hosting", null);
                if (state.Status == LicenseStatus.Invalid)
                {
                    @out.WriteLine("Лицензия отклонена: " + state.Message);
                    return 1;
                }

                conn.Execute("UPDATE orgs SET license_token=@t WHERE id=@o", new { t = token.Trim(), o = Opt(args, "org") });
                @out.WriteLine(state.Message);
                return 0;
            }
            case "license-key":
            {
                // A missing subcommand becomes "" and falls through to the usage line, which
                // returns 2.
                var sub = args.Length > 2 ? args[2] : "";
                if (sub == "create")
                {
                    if (!app.LicenseAuthorityEnabled)
                    {
                        @out.WriteLine("Не задан TM_LICENSE_SIGNING_KEY_FILE (закрытый ключ подписи) — этот сервер не может выдавать ключи.");
                        return 1;
                    }

                    // The plan defaults to the kind, which in turn defaults to "author". Days,
                    // count and devices default to 365, 1 and 1, and int.Parse throws on
                    // non-numeric values.
                    var keys = app.CreateActivationKeys(Opt(args, "kind", "author"), Opt(args, "plan", Opt(args, "kind", "author")), Opt(args, "licensee", null),
                        int.Parse(Opt(args, "days", "365")), int.Parse(Opt(args, "count", "1")), Opt(args, "note", ""), int.Parse(Opt(args, "devices", "1")));
                    @out.WriteLine("Ключи активации (показываются один раз, в базе остаётся только хэш):");
                    foreach (var k in keys)
                    {
                        @out.WriteLine("  " + k);
                    }

                    return 0;
                }

                if (sub == "list")
                {
                    foreach (var k in app.ListActivationKeys())
                    {
                        // Срок либо фиксирован, либо задаётся с первой активации.
                        var validity = k.ExpiresAt is { } until ? $"до {until:yyyy-MM-dd}" : $"срок {k.Days} дн. с активации";
                        // Kind and state are padded to fixed widths (10 and 8) so the list lines
                        // up in columns.
                        @out.WriteLine($"{k.Id}  {k.Kind,-10} {k.State,-8} {k.Licensee}  {validity}  устройств ≤{k.MaxDevices}  {k.Note}");
                    }

                    return 0;
                }

                if (sub == "devices")
                {
                    foreach (var (deviceId, activated) in app.KeyDevices(Opt(args, "id")))
                    {
                        @out.WriteLine($"{deviceId}  {activated}");
                    }

                    return 0;
                }

                if (sub == "free")
                {
                    // Отвязать ключ от всех компьютеров разом.
                    var removed = app.FreeKey(Opt(args, "key"));
                    @out.WriteLine($"Ключ отвязан от всех компьютеров (было {removed}).");
                    return 0;
                }

                if (sub == "release-device")
                {
                    // Отвязать один компьютер, не задевая остальные.
                    app.ReleaseDevice(Opt(args, "id"), Opt(args, "device"));
                    @out.WriteLine("Устройство освобождено.");
                    return 0;
                }

                if (sub == "extend")
                {
                    app.ExtendActivationKey(Opt(args, "id"), int.Parse(Opt(args, "days")));
                    @out.WriteLine("Подписка продлена.");
                    return 0;
                }

                if (sub == "set-devices")
                {
                    app.SetKeyMaxDevices(Opt(args, "id"), int.Parse(Opt(args, "count")));
                    @out.WriteLine("Лимит устройств изменён.");
                    return 0;
                }

                if (sub == "revoke")
                {
                    // Revoke and reset differ only in the state string they pass to
                    // SetActivationKeyState.
                    app.SetActivationKeyState(Opt(args, "id"), "revoked");
                    @out.WriteLine("Ключ отозван.");
                    return 0;
                }

                if (sub == "reset")
                {
                    app.SetActivationKeyState(Opt(args, "id"), "new");
                    @out.WriteLine("Ключ снова можно активировать (перенос на другой компьютер).");
                    return 0;
                }

                @out.WriteLine("license-key create [--devices N]|list|revoke|reset|extend --days N|set-devices --count N|devices|release-device --device <префикс> (все с --id) | free --key КЛЮЧ (отвязать все компьютеры)");
                return 2;
            }
            case "activate":
            {
                // Активация установки в аккаунте владельца лицензирования.
                // Владелец проверяет ключ и возвращает подписанный токен; токен привязывается к этой установке.
                var ownerBase = Opt(args, "url").TrimEnd('/');
                // The installation id is the hash of the base64 text of keys/server.key. The same
                // value is sent as machineId and later passed to Evaluate, so the returned token
                // is checked against this installation.
                var instHash = Sec.Hash(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(opt.DataDir, "keys", "server.key"))));
                using var http = new HttpClient();
                // The HTTP calls are blocked on synchronously because Cli itself is synchronous.
                var resp = http.PostAsync(ownerBase + "/api/v1/license/activate",
                    new StringContent(Json.Ser(new { key = Opt(args, "key"), machineId = instHash }, false), System.Text.Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // On a non-success status, the body from the owner server is printed as the
                // reason. On success the body must contain a string "token" property, or parsing
                // throws.
                if (!resp.IsSuccessStatusCode)
                {
                    @out.WriteLine("Сервер владельца отказал: " + body);
                    return 1;
                }

                var token = System.Text.Json.JsonDocument.Parse(body).RootElement.GetProperty("token").GetString()!;
                var state = LicenseCodec.Evaluate(token, opt.LicensePublicKeyPem, DateTime.UtcNow, null, instHash);
                if (state.Status == LicenseStatus.Invalid)
                {
                    @out.WriteLine("Лицензия отклонена: " + state.Message);
                    return 1;
                }

                File.WriteAllText(Path.Combine(opt.DataDir, "license.tmlic"), token);
                @out.WriteLine("Активировано. " + state.Message);
                return 0;
            }
            case "backup":
            {
                // Without --config an empty string is passed, which Backup treats as no config
                // file.
                var path = Backup(app, Opt(args, "out"), Opt(args, "config", ""));
                @out.WriteLine("Резервная копия: " + path + "\nВНИМАНИЕ: архив содержит ключи и данные участников — храните и передавайте его только в зашифрованном виде.");
                return 0;
            }
            case "purge":
                foreach (var kv in app.Purge())
                {
                    @out.WriteLine(kv.Key + ": " + kv.Value);
                }

                return 0;
            case "status":
            {
                using var conn = app.Db.Open();
                @out.WriteLine("Данные: " + Path.GetFullPath(opt.DataDir));
                // The three counts come from separate queries on the same connection.
                @out.WriteLine($"Организаций: {conn.ExecuteScalar<long>("SELECT COUNT(*) FROM orgs")}, пользователей: {conn.ExecuteScalar<long>("SELECT COUNT(*) FROM users")}, сессий: {conn.ExecuteScalar<long>("SELECT COUNT(*) FROM sessions")}");
                @out.WriteLine("Лицензия установки: " + app.InstallationLicense().Message);
                return 0;
            }
        }

        @out.WriteLine("Команды: create-owner, create-org, create-teacher, list-orgs, install-license, org-license, backup, purge, status");
        return 2;
    }

    /// <summary>Приложение для команды обслуживания; при освобождении сбрасывает пулы соединений SQLite.</summary>
    private sealed class DisposableApp : IDisposable
    {
        public App App { get; }

        /// <summary>
        /// The App built here is the same kind the web host builds, so commands work on the same
        /// data directory that opt points to.
        /// </summary>
        public DisposableApp(ServerOptions o)
        {
            App = new App(o);
        }

        public void Dispose()
        {
            // Clearing all pools closes pooled SQLite connections, so the database files are not
            // held open after the command finishes.
            SqliteConnection.ClearAllPools();
        }
    }

    /// <summary>Значение опции --name. def == null — опция обязательна, иначе при отсутствии берётся def.</summary>
    private static string Opt(string[] a, string name, string? def = null)
    {
        var i = Array.IndexOf(a, "--" + name);
        // Precedence is cond ? a[i + 1] : (def ?? throw). For example, with args [.., "--name",
        // "School 5"], Opt(args, "name") returns "School 5". When "--name" is the last argument or
        // missing, def is returned, and a null def throws ArgumentException.
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : def ?? throw new ArgumentException("не указан --" + name);
    }

    /// <summary>true, если в списке аргументов есть ключ --имя.</summary>
    private static bool HasFlag(string[] a, string n)
    {
        // Matching is exact and case-sensitive against the whole argument, so "--Password-stdin"
        // is not recognised.
        return a.Contains("--" + n);
    }
}
