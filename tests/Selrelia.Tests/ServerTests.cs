/*
 * Tests the server as ServerHost.Build assembles it, through TestServer: maintenance commands via
 * Cli, the teacher and participant HTTP APIs via TmClient, the local captcha, tournament ranking
 * and trial limits. Package cuts the demo test down to one non-case question per type; Teacher
 * uploads it and returns the full publication with keys, so tests can build correct answers.
 * Without an installed license the server runs in trial mode, and its limits shape many
 * assertions: one organization, one unfinished session, five participants. Http sends requests
 * that TmClient has no method for, and Refused captures expected ClientException failures for
 * their Code and Status.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Selrelia.Client;
using Selrelia.Core.Demo;
using Selrelia.Core.IO;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;
using Selrelia.Core.Play;
using Selrelia.Core.Protocol;
using Selrelia.Server;
using Xunit;

namespace Selrelia.Tests;

/// <summary>Сервер как его собирает программа (ServerHost.Build): команды обслуживания, преподаватель, участник, турнир, лимиты.</summary>
public class ServerTests
{
    /// <summary>Публикация из демо-теста: по одному вопросу каждого типа (в пределах пробных 15), с картинками.</summary>
    static (byte[] Pkg, Publication Pub, IReadOnlyDictionary<string, byte[]> Media) Package()
    {
        // Each media item is a 40×30 generated image; the third argument varies the pattern by
        // name length.
        var pf = DemoContent.Test(n => Png.Pattern(40, 30, n.Length));
        // Questions in a case are dropped, and the first question of each type is kept; the
        // participant test later sees 9 questions, one per kept type.
        var keep = pf.Project.Questions.Where(q => q.CaseId == null).GroupBy(q => q.Type).Select(g => g.First()).ToList();
        // The demo's selection rules are replaced with defaults, and the participant's variant
        // then contains all 9 kept questions.
        pf.Project.Questions.Clear(); pf.Project.Questions.AddRange(keep); pf.Project.Rules = new SelectionRules();
        var pub = pf.Publish("v1"); var media = pf.MediaFor(pub);
        return (PackageIO.Write(pub, media), pub, media);
    }

    /// <summary>
    /// Only builds a unique path and creates nothing; the suffix is an extension such as ".zip", or
    /// empty for a directory.
    /// </summary>
    static string Tmp(string name) => Path.Combine(Path.GetTempPath(), "tm-srvt-" + Guid.NewGuid().ToString("N") + name);

    /// <summary>Свой ключ теста (не ключ продукта): подписывает свои токены, сервер получает его открытую половину.</summary>
    static ECDsa Key() => ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Kind and Plan both take the given kind, and the limits come from Plans.ForPlan for that
    /// plan; the token is signed with the given key.
    /// </summary>
    static string Lic(ECDsa k, string kind) => LicenseCodec.Sign(new LicensePayload { Kind = kind, Plan = kind, Licensee = "Тест", Limits = Plans.ForPlan(kind) }, k);
    static string WriteTmp(string text) { var f = Tmp(".txt"); File.WriteAllText(f, text); return f; }

    static async Task<(TmClient T, string Pub, Publication Full, IReadOnlyDictionary<string, byte[]> Media)> Teacher(TestServer s)
    {
        // Each server has one teacher, and the upload must be version 1 with the publication's own
        // hash.
        var t = await s.TeacherAsync();
        var (pkg, pub, media) = Package();
        var (id, ver, hash) = await t.UploadPublicationAsync(pkg);
        Assert.Equal((1, pub.Hash), (ver, hash));
        return (t, id, pub, media);
    }

    static Task<SessionView> Create(TmClient t, string pub, Action<SessionSettings>? set = null)
    {
        // Settings start from defaults and the optional callback changes them before the session
        // is created.
        var st = new SessionSettings(); set?.Invoke(st);
        return t.CreateSessionAsync(new SessionCreate { PublicationId = pub, Title = "Контрольная", Settings = st });
    }

    static async Task<TmClient> Join(TestServer s, string code, JoinRequest r)
    {
        var c = new TmClient(s.Url);
        c.Token = (await c.JoinAsync(code, r)).Token;
        return c;
    }

    /// <summary>Запрос без метода в TmClient (hosts, страницы).</summary>
    static async Task<(HttpStatusCode Status, string Body)> Http(TestServer s, HttpMethod m, string path, string? token = null, string? json = null)
    {
        // A new HttpClient is used per call; Content is null when no json is given, and the bearer
        // header is sent only with a token. The status and body are returned as they are, so error
        // codes can be asserted without exceptions.
        using var http = new HttpClient();
        using var rq = new HttpRequestMessage(m, s.Url + path) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
        if (token != null) rq.Headers.Authorization = new("Bearer", token);
        using var r = await http.SendAsync(rq);
        return (r.StatusCode, await r.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Returns the exception so callers can check its Code or Status.
    /// </summary>
    static async Task<ClientException> Refused(Func<Task> f) => await Assert.ThrowsAsync<ClientException>(f);

    static string Correct(Publication full, QuestionType type, out string qid)
    {
        // Works on the full publication, because the student view has no Correct flags; it returns
        // the first correct choice of the first question of that type.
        var q = full.Project.Questions.First(x => x.Type == type);
        qid = q.Id;
        return q.Choices.First(c => c.Correct).Id;
    }

    /// <summary>
    /// A plain server: health check text, no captcha, no HTTPS, a trial note, and no license
    /// authority because it has no signing key.
    /// </summary>
    [Fact]
    public async Task Start_HealthAndInfoWithTrialNote()
    {
        await using var s = await TestServer.StartAsync();
        Assert.Equal((HttpStatusCode.OK, "ok"), await Http(s, HttpMethod.Get, "healthz"));
        using var c = new TmClient(s.Url);
        var i = await c.InfoAsync();
        Assert.Equal(("Тестограф", "none", false), (i.Name, i.Captcha.Provider, i.Https));
        Assert.Contains("Ознакомительный режим", i.LicenseNote);
        Assert.Contains("\"available\":false", (await Http(s, HttpMethod.Get, "api/v1/license/authority")).Body);
    }

    [Fact]
    public async Task Commands_OrgsUsersStatusBackupRestorePurgeLicencesActivate()
    {
        using var k = Key();
        var keyFile = WriteTmp(k.ExportPkcs8PrivateKeyPem());
        var pub = k.ExportSubjectPublicKeyInfoPem();
        // auth can sign licenses and issue keys; s only holds the public half, so it verifies
        // tokens but cannot issue them.
        await using var auth = await TestServer.StartAsync(o => o.LicenseSigningKeyFile = keyFile);
        await using var s = await TestServer.StartAsync(o => o.LicensePublicKeyPem = pub);

        var (rc, o) = s.Cli("create-org", "--name", "Школа №1");
        Assert.Equal(0, rc);
        // create-org prints the new id after "id=".
        var org = o.Split("id=")[1].Trim();
        Assert.Contains(org + "  Школа №1", s.Cli("list-orgs").Out);
        // The generated password is the last part after ": " in the command output.
        var pw = s.Cli("create-teacher", "--org", org, "--login", "ivanova", "--name", "Иванова").Out.Split(": ")[^1].Trim();
        using (var t = new TmClient(s.Url)) Assert.Equal("teacher", (await t.LoginAsync("ivanova", pw)).Role);
        s.Cli("create-owner", "--login", "admin", "--generate-password");
        // API errors raise ApiException from Cli instead of returning an exit code; in trial mode
        // the second organization is refused with 402.
        Assert.Equal(402, Assert.Throws<ApiException>(() => s.Cli("create-org", "--name", "Вторая")).Status);   // пробный режим: одна организация
        Assert.Throws<ArgumentException>(() => s.Cli("create-org"));
        Assert.Equal(404, Assert.Throws<ApiException>(() => s.Cli("create-teacher", "--org", "нет", "--login", "x")).Status);
        // An unknown command returns exit code 2, while a missing required option throws
        // ArgumentException.
        Assert.Equal(2, s.Cli("нет-такой").Code);
        // Two users: the teacher and the owner created above.
        Assert.Contains("Организаций: 1, пользователей: 2, сессий: 0", s.Cli("status").Out);

        // Чужой токен (подписан не тем ключом) не принимается ни установкой, ни организацией.
        using var foreign = Key();
        Assert.Equal(1, s.Cli("install-license", "--file", WriteTmp(Lic(foreign, "org-server"))).Code);
        Assert.Equal(1, s.Cli("org-license", "--org", org, "--file", WriteTmp(Lic(foreign, "hosting"))).Code);
        // The key is valid, but an organization license must be of kind hosting, so an org-server
        // token is refused.
        Assert.Equal(1, s.Cli("org-license", "--org", org, "--file", WriteTmp(Lic(k, "org-server"))).Code);   // не тот вид
        Assert.Equal(0, s.Cli("org-license", "--org", org, "--file", WriteTmp(Lic(k, "hosting"))).Code);
        Assert.Equal(LicenseStatus.Valid, s.App.LicenseFor(org).Status);

        // activate: ключ, выданный сервером-владельцем, превращается в лицензию этой установки.
        var keys = auth.Cli("license-key", "create", "--kind", "org-server", "--licensee", "Лицей", "--days", "30", "--count", "2").Out
            .Split('\n').Select(x => x.Trim()).Where(x => x.Length == 23).ToList();
        // Key lines are 23 characters long, four groups of five plus three hyphens, which is how
        // the filter picks them out of the command output; --count 2 gives two.
        Assert.Equal(2, keys.Count);
        // A key with the right shape that was never issued is refused as bad_key.
        var bad = s.Cli("activate", "--url", auth.Url, "--key", "AAAAA-BBBBB-CCCCC-DDDDD");
        Assert.Equal(1, bad.Code); Assert.Contains("bad_key", bad.Out);
        Assert.Equal(0, s.Cli("activate", "--url", auth.Url, "--key", keys[0]).Code);
        // Activation turns keys[0] into this installation's license, and auth marks the key used.
        Assert.Contains("Лицензия установки: Лицензия действует", s.Cli("status").Out);
        Assert.Contains("used", auth.Cli("license-key", "list").Out);
        using (var c = new TmClient(auth.Url))
        {
            // A token bound to machine-1 evaluates as Valid against the public key, for kind
            // org-server and that machine.
            var token = await c.ActivateAsync(keys[1], "machine-1");
            Assert.Equal(LicenseStatus.Valid, LicenseCodec.Evaluate(token, pub, null, "org-server", "machine-1").Status);
            // The same key on the same machine returns the same token again; another machine gets
            // key_used.
            Assert.Equal(token, await c.ActivateAsync(keys[1], "machine-1"));   // тот же компьютер — тот же токен
            Assert.Equal("key_used", (await Refused(() => c.ActivateAsync(keys[1], "machine-2"))).Code);
        }
        // s has no signing key, so activation there answers 501.
        using (var c = new TmClient(s.Url)) Assert.Equal(501, (await Refused(() => c.ActivateAsync(keys[1], "m"))).Status);

        // Владелец через API: организация и преподаватель (в пределах пробного режима).
        var apw = auth.Cli("create-owner", "--login", "admin", "--generate-password").Out.Split(": ")[^1].Trim();
        // auth has no organizations yet, so the owner can create one within the trial limit; the
        // teacher then logs in under that organization but may not create organizations (403).
        using (var owner = new TmClient(auth.Url))
        {
            await owner.LoginAsync("admin", apw);
            var org2 = await owner.CreateOrgAsync("Вторая");
            var pw2 = await owner.CreateTeacherAsync(org2, "petrov", "Петров", null);
            using var t2 = new TmClient(auth.Url);
            Assert.Equal(org2, (await t2.LoginAsync("petrov", pw2!)).OrgId);
            Assert.Equal(403, (await Refused(() => t2.CreateOrgAsync("x"))).Status);
        }

        var purge = s.Cli("purge");
        // After purge the output reports zero remaining tokens.
        Assert.Equal(0, purge.Code); Assert.Contains("tokens: 0", purge.Out);

        // backup → restore: в пустой каталог, в непустой — только с force.
        var zip = Tmp(".zip");
        Assert.Equal(0, s.Cli("backup", "--out", zip).Code);
        var dir = Tmp("");
        // Restoring into a directory that does not exist yet needs no force.
        ServerHost.Restore(zip, dir, false);
        var w = new StringWriter();
        // Cli against the restored directory reports the same counts and a valid license, so the
        // license is part of the backup.
        ServerHost.Cli(["srv", "status"], new ServerOptions { DataDir = dir, LicensePublicKeyPem = pub }, w);
        Assert.Contains("Организаций: 1, пользователей: 2", w.ToString());
        Assert.Contains("Лицензия действует", w.ToString());
        // The directory now has data, so a restore without force throws and one with force
        // succeeds.
        Assert.Throws<InvalidOperationException>(() => ServerHost.Restore(zip, dir, false));
        ServerHost.Restore(zip, dir, true);
        var outside = Tmp(".zip");   // корневой путь в соседний каталог, имя которого начинается с имени каталога данных
        // The entry path starts with the data directory's own path but points into the sibling dir
        // + "-x"; Restore must reject it.
        using (var z = System.IO.Compression.ZipFile.Open(outside, System.IO.Compression.ZipArchiveMode.Create)) z.CreateEntry(dir + "-x/f.txt");
        Assert.Throws<InvalidOperationException>(() => ServerHost.Restore(outside, dir, true));
        // Pooled SQLite connections can keep database files open, which would make the delete
        // fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Command_OnMissingFile_PrintsItsReasonAndExitsWith1()
    {
        var missing = Tmp(".tmlic");
        // Runs the real program in its own process, so the exit code and stderr come from Program
        // rather than from ServerHost.Cli.
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, "install-license", "--file", missing]) { RedirectStandardError = true };
        psi.Environment["TM_DATA_DIR"] = Tmp("");
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Stderr is read to the end before WaitForExit, so a full pipe cannot block the child
        // while the test waits for it.
        var err = p.StandardError.ReadToEnd(); p.WaitForExit();
        Assert.Equal(1, p.ExitCode);
        Assert.Contains(missing, err);
    }

    /// <summary>
    /// The teacher's view of a session: hosts, preregistration, review, grading, attachments,
    /// export, attempt and invite actions, session actions, audit and retention purge.
    /// </summary>
    [Fact]
    public async Task Teacher_SessionsInvitesAttemptsReviewExport()
    {
        await using var s = await TestServer.StartAsync();
        var (t, pub, full, media) = await Teacher(s);
        Assert.Contains(pub, (await Http(s, HttpMethod.Get, "api/v1/publications", t.Token)).Body);
        var me = await t.MeAsync();
        Assert.Equal(("teacher", "teacher"), (me.Login, me.Role));
        // Input.Enabled lets participants send input signals; a session without it refuses them
        // with signals_disabled. Results are kept 30 days, which the purge at the end relies on.
        var sess = await Create(t, pub, st => { st.Input.Enabled = true; st.ResultsRetentionDays = 30; });
        Assert.Equal(("open", sess.Id), ((await t.SessionsAsync()).Single().State, (await t.SessionViewAsync(sess.Id)).Id));
        var st2 = sess.Settings; st2.MaxAttempts = 2; st2.DurationMinutes = 30;
        Assert.Equal(30, (await t.UpdateSettingsAsync(sess.Id, st2)).Settings.DurationMinutes);
        // Adding an existing login as host returns 204; an unknown login returns 404.
        Assert.Equal(HttpStatusCode.NoContent, (await Http(s, HttpMethod.Post, $"api/v1/sessions/{sess.Id}/hosts", t.Token, "{\"login\":\"teacher\"}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Http(s, HttpMethod.Post, $"api/v1/sessions/{sess.Id}/hosts", t.Token, "{\"login\":\"нет\"}")).Status);
        await t.PreregisterAsync(sess.Id, [("Петров Пётр", "P-01"), ("Сидорова Анна", "S-02")]);
        Assert.Equal(["P-01", "S-02"], (await t.ParticipantsAsync(sess.Id)).Select(p => p.Code));

        // Участник: открытый ответ и скриншот с вложением, сигналы ввода, сдача.
        using var p = await Join(s, sess.Code, new JoinRequest { Name = "Петров Пётр", ParticipantCode = "P-01" });
        var a = await p.StartAsync();
        var open = full.Project.Questions.First(q => q.Type == QuestionType.Open).Id;
        var shotQ = full.Project.Questions.First(q => q.Type == QuestionType.Screenshot).Id;
        var shot = Png.Pattern(8, 8, 3);
        var att = await p.UploadAttachmentAsync(shotQ, "shot.png", shot);
        // Both answers use Seq 1 and the revision from StartAsync; the screenshot answer points to
        // the attachment uploaded just before.
        await p.SaveAnswersAsync([new AnswerData { QuestionId = open, Seq = 1, Text = "Alt+Tab" }, new AnswerData { QuestionId = shotQ, Seq = 1, Text = "16 ГБ", Attachments = [att.Id] }], a.Rev);
        // A batch with RapidBursts produces one rapid_clicks signal for the teacher to review.
        await p.SendSignalsAsync(new InputSignalBatch { MaxBurst = 10, RapidBursts = 2 });
        await p.SubmitAsync("s1");

        var signal = (await t.ReviewAsync(sess.Id)).Signals.Single();
        Assert.Equal("rapid_clicks", signal.Kind);
        await t.ResolveSignalAsync(sess.Id, signal.Id, "знаю ученика");
        Assert.True((await t.ReviewAsync(sess.Id)).Signals.Single().Resolved);
        var queue = await t.ReviewQueueAsync(sess.Id);
        // Open and screenshot answers need manual grading, so exactly those two questions are
        // queued.
        Assert.Equal(new[] { open, shotQ }.Order(), queue.Select(q => q.QuestionId).Order());
        var before = (await t.AttemptsAsync(sess.Id)).Single();
        await t.GradeAsync(sess.Id, a.AttemptId, new GradeRequest { QuestionId = open, Points = 3, Comment = "хорошо" });
        // 99 points is more than the question allows, so the grade is refused with 400; the
        // earlier 3 points raise Earned by exactly 3.
        Assert.Equal(400, (await Refused(() => t.GradeAsync(sess.Id, a.AttemptId, new GradeRequest { QuestionId = open, Points = 99 }))).Status);
        Assert.Equal(before.Earned + 3, (await t.AttemptsAsync(sess.Id)).Single().Earned);
        Assert.Equal(shot, await t.TeacherAttachmentAsync(sess.Id, a.AttemptId, att.Id));
        Assert.Null(await t.TeacherAttachmentAsync(sess.Id, a.AttemptId, "нет"));
        var img = full.Project.Questions.First(q => q.ImageId != null).ImageId!;
        Assert.Equal(media[img], await t.TeacherMediaAsync(sess.Id, img));
        var (view, records) = await t.ExportAsync(sess.Id);
        Assert.Equal((sess.Code, "Петров Пётр", 1), (view.Code, records.Single().ParticipantName, records.Single().Attachments.Count));
        Assert.Equal(3, records.Single().Manual[open].Points);
        Assert.Equal(full.Hash, (await t.SessionPublicationAsync(sess.Id)).Hash);
        // The seal key for a session code and export id is a 32-character string.
        Assert.Equal(32, (await t.SealKeyAsync(sess.Code, "exp1")).Length);

        // Попытки: аннулировать (нужна причина), восстановить; приглашение, досрочное завершение, отзыв.
        Assert.Equal("reason_required", (await Refused(() => t.AttemptActionAsync(sess.Id, a.AttemptId, "void", ""))).Code);
        await t.AttemptActionAsync(sess.Id, a.AttemptId, "void", "списал");
        await t.AttemptActionAsync(sess.Id, a.AttemptId, "restore", "ошибка");
        var inv = await t.CreateInviteAsync(sess.Id, "Козлов Иван");
        using var p2 = await Join(s, sess.Code, new JoinRequest { InviteToken = inv.Token });
        var a2 = await p2.StartAsync();
        await t.AttemptActionAsync(sess.Id, a2.AttemptId, "finish", "время");
        // a2 is already finished, so a second finish is refused with bad_state.
        Assert.Equal("bad_state", (await Refused(() => t.AttemptActionAsync(sess.Id, a2.AttemptId, "finish", ""))).Code);
        var pid2 = (await t.ParticipantsAsync(sess.Id)).Single(x => x.InviteLabel == "Козлов Иван").Id;
        await t.ExtraAttemptAsync(sess.Id, pid2, "болел");
        Assert.Equal(1, (await t.ParticipantsAsync(sess.Id)).Single(x => x.Id == pid2).ExtraAttempts);
        await t.RevokeInviteAsync(sess.Id, inv.Id, "ушёл", true);
        // The invite was used once, by the join above, and is now revoked, so later joins with its
        // token fail.
        Assert.Equal(("revoked", 1), (await t.InvitesAsync(sess.Id)).Select(i => (i.State, i.Uses)).Single());
        Assert.Equal("invite_revoked", (await Refused(() => new TmClient(s.Url).JoinAsync(sess.Code, new JoinRequest { InviteToken = inv.Token }))).Code);
        // The restored attempt and the one the teacher finished both count as submitted.
        Assert.Equal(["submitted", "submitted"], (await t.AttemptsAsync(sess.Id)).Select(x => x.State));

        // Действия над сессией.
        Assert.Equal("entry_closed", (await t.SessionActionAsync(sess.Id, "close-entry")).State);
        // After close-entry, new participants are turned away with entry_closed.
        Assert.Equal("entry_closed", (await Refused(() => new TmClient(s.Url).JoinAsync(sess.Code, new JoinRequest { Name = "Новый" }))).Code);
        Assert.True((await t.SessionActionAsync(sess.Id, "release-results")).ResultsReleased);
        Assert.Equal("finished", (await t.SessionActionAsync(sess.Id, "finish", "конец")).State);
        Assert.Equal("open", (await t.SessionActionAsync(sess.Id, "reopen")).State);
        // An unknown action name answers 400, and a request without a token answers 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http(s, HttpMethod.Post, $"api/v1/sessions/{sess.Id}/actions/нет", t.Token, "{}")).Status);
        var audit = (await t.AuditAsync(sess.Id)).Select(x => x.Action).ToList();
        Assert.Subset(audit.ToHashSet(), new HashSet<string> { "session.create", "session.add_host", "grade.set", "signal.resolve", "attempt.void", "invite.revoke", "session.reopen" });
        Assert.Equal(HttpStatusCode.Unauthorized, (await Http(s, HttpMethod.Get, "api/v1/sessions")).Status);

        // Очистка: результаты хранятся 30 дн., вложения 180 — через 31 день уходят и вложения с файлами.
        await t.SessionActionAsync(sess.Id, "finish", "конец");
        // Only the server's clock moves, 31 days ahead, past the 30-day retention; the session is
        // finished first, and purge then removes the one attachment and its files.
        s.App.Now = () => DateTime.UtcNow.AddDays(31);
        Assert.Equal(1, s.App.Purge()["attachments"]);
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(s.Opt.DataDir, "attachments"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Participant_JoinPlayEventsResultAndOfflineUpload()
    {
        await using var s = await TestServer.StartAsync();
        var (t, pub, full, media) = await Teacher(s);
        var sess = await Create(t, pub);
        using var p = new TmClient(s.Url);
        var info = await p.SessionAsync(sess.Code);
        // Defaults: exam mode, 9 questions from Package, and no captcha.
        Assert.Equal((sess.Code, "exam", 9, false), (info.Code, info.Mode, info.Questions, info.CaptchaRequired));
        Assert.Equal("bad_name", (await Refused(() => p.JoinAsync(sess.Code, new JoinRequest()))).Code);   // ФИО обязательно
        Assert.Equal("bad_code", (await Refused(() => p.JoinAsync("ZZZZ-ZZZZ", new JoinRequest { Name = "Анна" }))).Code);
        p.Token = (await p.JoinAsync(sess.Code, new JoinRequest { Name = "Анна Ковальчук" })).Token;
        var st = await p.PlayStateAsync();
        // Default settings allow one attempt.
        Assert.Equal((true, 0, 1), (st.CanStart, st.AttemptsUsed, st.AttemptsAllowed));
        // Before StartAsync the participant has no attempt to read.
        Assert.Equal("no_attempt", (await Refused(() => p.AttemptAsync())).Code);

        var a = await p.StartAsync();
        Assert.Equal((a.AttemptId, 9), ((await p.AttemptAsync()).AttemptId, a.Variant.Items.Count));
        Assert.DoesNotContain(a.Publication.Project.Questions.SelectMany(q => q.Choices), c => c.Correct);   // ученическая версия
        var img = a.Publication.Project.Questions.First(q => q.ImageId != null).ImageId!;
        Assert.Equal(media[img], await p.MediaAsync(img));
        // Media needs the participant token; without it the answer is 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Http(s, HttpMethod.Get, "api/v1/play/media/" + img)).Status);
        var right = Correct(full, QuestionType.Single, out var single);
        // A single-choice answer with two choices and Seq 2 is accepted, and the unknown question
        // id comes back as stale; the revision becomes 1.
        var saved = await p.SaveAnswersAsync([new AnswerData { QuestionId = single, Seq = 2, Choices = [right, a.Variant.Item(single)!.Options.First(o => o != right)] }, new AnswerData { QuestionId = "нет", Seq = 1 }], a.Rev);
        Assert.Equal((single, "нет", 1L), (saved.Accepted.Single(), saved.Stale.Single(), saved.Rev));
        // Seq 1 is older than the stored Seq 2, so the save is stale and leaves the answer
        // unchanged.
        Assert.Equal([single], (await p.SaveAnswersAsync([new AnswerData { QuestionId = single, Seq = 1 }], saved.Rev)).Stale);   // старый seq не затирает
        Assert.Equal([right], (await p.AttemptAsync()).Answers[single].Choices);   // один из списка — один выбор
        // Attachments go only to questions that accept them, and a text file is refused by type.
        Assert.Equal("bad_question", (await Refused(() => p.UploadAttachmentAsync(single, "a.png", Png.Pattern(4, 4, 1)))).Code);
        Assert.Equal("bad_type", (await Refused(() => p.UploadAttachmentAsync(single, "a.txt", "text"u8.ToArray()))).Code);
        // Input signals were not enabled in this session's settings.
        Assert.Equal("signals_disabled", (await Refused(() => p.SendSignalsAsync(new InputSignalBatch()))).Code);

        // События: слушатель подписан (пришёл «ping» через шину), затем сдача приходит событием attempt.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var ping = new TaskCompletionSource(); var submitted = new TaskCompletionSource<string>();
        var listen = p.ListenPlayAsync((e, d) => { if (e == "ping") ping.TrySetResult(); if (e == "attempt") submitted.TrySetResult(d); }, cts.Token);
        // Pings are published every 50 ms until one arrives, so the listener is known to be
        // subscribed before the submit; otherwise the attempt event could be missed.
        while (!ping.Task.IsCompleted) { s.App.Hub.Publish(sess.Id, "ping"); await Task.WhenAny(ping.Task, Task.Delay(50)); }
        var r = await p.SubmitAsync("sub-1");
        // Only the single-choice question was answered correctly, so Earned equals its points.
        Assert.Equal(("submitted", true, full.Project.Q(single)!.Points), (r.State, r.Released, r.Grade.Earned));
        Assert.Equal("{\"a\":\"submit\"}", await submitted.Task.WaitAsync(cts.Token));
        var ordering = full.Project.Questions.First(q => q.Type == QuestionType.Ordering);
        Assert.Equal([right], r.CorrectKeys![single]);
        Assert.Equal(ordering.Choices.Select(c => c.Id), r.CorrectKeys[ordering.Id]);   // ключ порядка — пункты в авторском порядке
        cts.Cancel();
        // Cancelling ends the listener; the OperationCanceledException it throws is expected.
        try { await listen; } catch (OperationCanceledException) { }   // слушатель уходит по отмене
        // Submitting again with the same id "sub-1" returns the same attempt instead of an error.
        Assert.Equal(r.AttemptId, (await p.SubmitAsync("sub-1")).AttemptId);   // повтор сдачи — та же попытка
        Assert.Equal(r.AttemptId, (await p.ResultAsync()).AttemptId);
        // Saving after submission is refused, and with one attempt allowed none can start.
        Assert.Equal("attempt_closed", (await Refused(() => p.SaveAnswersAsync([new AnswerData { QuestionId = single, Seq = 3 }], 0))).Code);
        Assert.False((await p.PlayStateAsync()).CanStart);
        Assert.Equal("attempts_exhausted", (await Refused(() => p.StartAsync())).Code);

        // Вход по приглашению: имя берётся из приглашения.
        var inv = await t.CreateInviteAsync(sess.Id, "Борис Мельник");
        using var pi = new TmClient(s.Url);
        // The name in the response comes from the invite label, not from the request.
        Assert.Equal("Борис Мельник", (await pi.JoinAsync(sess.Code, new JoinRequest { InviteToken = inv.Token })).DisplayName);
        Assert.Equal("bad_invite", (await Refused(() => pi.JoinAsync(sess.Code, new JoinRequest { InviteToken = "нет" }))).Code);

        // Офлайн-результат .tmres с печатью ключом сессии; повтор — дубликат; подделка — отказ.
        var key = await t.SealKeyAsync(sess.Code, "exp-1");
        // The offline attempt runs on the full publication for export "exp-1" and is sealed with
        // the key the server returns for that session and export.
        var play = PlaySession.StartNew(full, media, "practice", new ParticipantInfo { Name = "Вера Шевченко", Code = "A-03" }, null, "exp-1");
        play.SetChoice(single, right, true, true);
        play.MarkSubmitted("submitted");
        var (res, files) = play.BuildResult(key);
        var tmres = ResultIO.Write(res, files);
        // The returned id is the ResultId; identical bytes uploaded again are a duplicate, and a
        // changed name breaks the seal.
        Assert.Equal((res.ResultId, false), await p.UploadOfflineResultAsync(sess.Code, tmres));
        Assert.Equal((res.ResultId, true), await p.UploadOfflineResultAsync(sess.Code, tmres));
        res.Participant.Name = "Другой";
        Assert.Equal("seal_mismatch", (await Refused(() => p.UploadOfflineResultAsync(sess.Code, ResultIO.Write(res, files)))).Code);
        var withShot = PlaySession.StartNew(full, media, "practice", new ParticipantInfo { Name = "Олег" }, null, "exp-1");
        withShot.AddAttachment(full.Project.Questions.First(q => q.Type == QuestionType.Screenshot).Id, Png.Pattern(8, 8, 3), "shot.png");
        withShot.MarkSubmitted("submitted");
        // With this ResultId the attachments would be stored outside the session's folder, and the
        // server refuses the result with bad_result.
        withShot.S.ResultId = "../r1";   // вложения легли бы вне папки сессии
        var (res2, files2) = withShot.BuildResult(key);
        Assert.Equal("bad_result", (await Refused(() => p.UploadOfflineResultAsync(sess.Code, ResultIO.Write(res2, files2)))).Code);
        var off = (await t.AttemptsAsync(sess.Id)).Single(x => x.Id == res.ResultId);
        // The uploaded result appears as an attempt with Id equal to the ResultId, marked
        // offline_upload.
        Assert.Equal(("Вера Шевченко", "offline_upload", 1.0), (off.Participant, off.Reason, off.Earned));
    }

    [Fact]
    public async Task Participant_LocalCaptchaGatesJoin()
    {
        // The local provider serves the captcha from the test server itself, and the session
        // requires it on every join.
        await using var s = await TestServer.StartAsync(o => o.CaptchaProvider = "local");
        var (t, pub, _, _) = await Teacher(s);
        var sess = await Create(t, pub, st => st.Captcha = "always");
        using var p = new TmClient(s.Url);
        Assert.True((await p.SessionAsync(sess.Code)).CaptchaRequired);
        // A join without a pass answers 428.
        Assert.Equal(428, (await Refused(() => p.JoinAsync(sess.Code, new JoinRequest { Name = "Анна" }))).Status);
        var (id, url) = await p.CaptchaBeginAsync(sess.Code);
        Assert.Equal(s.Url + "captcha/" + id, url);
        Assert.Equal(HttpStatusCode.OK, (await Http(s, HttpMethod.Get, "captcha/" + id)).Status);
        Assert.Equal(("pending", null), await p.CaptchaStatusAsync(id));
        // The expected answer is read from the server's captcha store as the part before the first
        // '|'.
        var answer = s.App.Captcha.Get(id)!.Data!.Split('|')[0];
        // A wrong token is refused with 400, and the right one completes the captcha.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http(s, HttpMethod.Post, $"captcha/{id}/complete", null, "{\"token\":\"0\"}")).Status);
        Assert.Equal(HttpStatusCode.OK, (await Http(s, HttpMethod.Post, $"captcha/{id}/complete", null, $"{{\"token\":\"{answer}\"}}")).Status);
        var (state, pass) = await p.CaptchaStatusAsync(id);
        Assert.Equal("passed", state);
        // The first status call after passing returns the pass; later calls only report consumed.
        Assert.Equal("consumed", (await p.CaptchaStatusAsync(id)).state);   // пропуск отдаётся один раз
        Assert.NotEmpty((await p.JoinAsync(sess.Code, new JoinRequest { Name = "Анна", CaptchaPass = pass })).Token);
        // A pass works for one join; reusing it gives captcha_invalid.
        Assert.Equal("captcha_invalid", (await Refused(() => p.JoinAsync(sess.Code, new JoinRequest { Name = "Борис", CaptchaPass = pass }))).Code);
    }

    [Fact]
    public void Tournament_RankSharesPlacesOrBreaksTiesByTime()
    {
        List<BoardRow> Rows() => [new() { Name = "А", Score = 5, DurationSec = 90 }, new() { Name = "Б", Score = 7, DurationSec = 60 },
            new() { Name = "В", Score = 5, DurationSec = 30 }, new() { Name = "Г", Score = 2, DurationSec = 10 }];
        // Scores are 7, 5, 5 and 2. In shared mode А and В tie on 5 and both take place 2, and Г
        // takes 4 because place 3 is skipped. In by_time mode В (30 s) beats А (90 s) for place 2,
        // and А takes 3.
        Assert.Equal([("Б", 1), ("А", 2), ("В", 2), ("Г", 4)], App.Rank(Rows(), "shared").Select(r => (r.Name, r.Place)));
        Assert.Equal([("Б", 1), ("В", 2), ("А", 3), ("Г", 4)], App.Rank(Rows(), "by_time").Select(r => (r.Name, r.Place)));
    }

    [Fact]
    public async Task TrialLimits_SessionsTournamentsParticipants()
    {
        await using var s = await TestServer.StartAsync();
        var (t, pub, _, _) = await Teacher(s);
        var first = await Create(t, pub, st => st.Admission = "open");
        // While the first session is unfinished, a second one is refused with 402 license_limit.
        Assert.Equal((402, "license_limit"), await Refused(() => Create(t, pub)) is var e ? (e.Status, e.Code) : default);
        for (int i = 1; i <= 5; i++) await Join(s, first.Code, new JoinRequest { Name = "Участник " + i });
        // Five participants join; the sixth is refused with 402.
        Assert.Equal(402, (await Refused(() => Join(s, first.Code, new JoinRequest { Name = "Шестой" }))).Status);
        await t.SessionActionAsync(first.Id, "finish");
        // Even with the first session finished, a tournament is still refused with 402, while an
        // ordinary session can be created because finished sessions are not counted.
        Assert.Equal(402, (await Refused(() => Create(t, pub, st => { st.Mode = "tournament"; st.AllowNickname = true; }))).Status);
        Assert.Equal("open", (await Create(t, pub)).State);   // завершённая сессия не занимает место
    }
}
