/*
 * Tests the participant program's logic without its window: building a self-contained executable
 * with an embedded package, running an offline attempt that survives a restart and produces a
 * sealed result file, and running a networked attempt that syncs answers and submits. Pub builds
 * the same three-question publication for every test, and Pick answers by choice text. Offline
 * tests restart an attempt by passing its state through Json bytes on disk. Network tests start a
 * TestServer, upload the publication as a teacher, create a session and then act as a participant
 * through TmClient.
 */
using Selrelia.Client;
using Selrelia.Core;
using Selrelia.Core.Engine;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.Core.Play;
using Selrelia.Core.Protocol;
using Xunit;

namespace Selrelia.Tests;

/// <summary>Программа участника (src/Selrelia.Player) без WPF: свой пакет, попытка на диске, файл результата, сеть.</summary>
public class PlayerTests
{
    /// <summary>
    /// Three single-choice questions worth 1 point each, with one correct choice of two, so a full
    /// score is 3; the offline test later reads Max 3 and Earned 1 from the result.
    /// </summary>
    static (ProjectFile pf, Publication pub) Pub()
    {
        var pf = ProjectFile.NewTest("Плеер");
        for (int i = 0; i < 3; i++)
        {
            var q = new Question { Type = QuestionType.Single, Text = "Вопрос " + i, Points = 1 };
            q.Choices.Add(new Choice { Text = "верно", Correct = true }); q.Choices.Add(new Choice { Text = "неверно" });
            pf.Project.Questions.Add(q);
        }
        return (pf, pf.Publish("v1"));
    }

    /// <summary>Сервер не принимает ответы (503), остальное доходит.</summary>
    sealed class AnswersDown() : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// Each PUT gets an immediate 503 without reaching the network; every other method goes
        /// through a real SocketsHttpHandler, so a client built on this handler fails only on PUT
        /// requests.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) =>
            r.Method == HttpMethod.Put ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable)) : base.SendAsync(r, ct);
    }

    /// <summary>
    /// Creates a fresh directory per call, named with a GUID in "N" format (32 hex digits, no
    /// hyphens), so tests never share files; the path is returned already created.
    /// </summary>
    static string Tmp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tm-player-" + Guid.NewGuid().ToString("N"))).FullName;

    // выбрать в i-м вопросе верный или неверный вариант (по тексту — в ученическом виде ключа нет)
    static void Pick(PlaySession s, int i, bool right)
    {
        // Items[i] is the attempt's own order, which may differ from the project order, so the
        // question is taken from the session rather than from Pub's list.
        var q = s.Items[i].Q;
        // First throws if no choice has that text, so this helper depends on the two choice texts
        // that Pub creates.
        s.SetChoice(q.Id, q.Choices.First(c => c.Text == (right ? "верно" : "неверно")).Id, true, true);
    }

    /// <summary>
    /// The stub is the first 4000 bytes of every bundle, and the package follows it; the test
    /// checks reading, replacing and rejecting that package.
    /// </summary>
    [Fact]
    public void ExportedExe_ReadsItsOwnPackage()
    {
        var (pf, pub) = Pub();
        var dir = Tmp();
        var stub = Path.Combine(dir, "TestografPlayer.exe");
        File.WriteAllBytes(stub, System.Security.Cryptography.RandomNumberGenerator.GetBytes(4000));
        // With random bytes and nothing appended, ReadPayload finds no package and returns null.
        Assert.Null(ExeBundle.ReadPayload(stub));                   // программа без теста: сообщение и выход

        var cfg = new ExeConfig { Kind = "control", RequireCode = true, MaxAttempts = 2, UploadUrl = "http://127.0.0.1:5361", UploadCode = "AB12" };
        var exe = Path.Combine(dir, "control.exe");
        ExeBundle.Build(stub, exe, PackageIO.Write(StudentView.Make(pub), pf.MediaFor(pub), cfg));
        var pkg = PackageIO.Read(ExeBundle.ReadPayload(exe)!);
        // ExportId and SealKey are not set in the initializer, so this checks that whatever values
        // ExeConfig holds survive the write-and-read round trip unchanged.
        Assert.Equal(("control", cfg.ExportId, cfg.SealKey, true, 2, "AB12"),
            (pkg.Config.Kind, pkg.Config.ExportId, pkg.Config.SealKey, pkg.Config.RequireCode, pkg.Config.MaxAttempts, pkg.Config.UploadCode));
        // The bundle carries the student view made at build time, with no answer key inside.
        Assert.True(pkg.Publication.StudentView);
        // The stub bytes are copied as they are, and the package is only appended after them.
        Assert.Equal(File.ReadAllBytes(stub), File.ReadAllBytes(exe)[..4000]);

        // пакет, вставленный в уже собранный .exe, заменяет прежний
        var again = Path.Combine(dir, "practice.exe");
        // Building from a bundle rather than from the stub still leaves exactly the original
        // 4000-byte stub in front, so the old package is dropped and not nested.
        ExeBundle.Build(exe, again, PackageIO.Write(pub, pf.MediaFor(pub), new ExeConfig { Kind = "practice" }));
        Assert.Equal("practice", PackageIO.Read(ExeBundle.ReadPayload(again)!).Config.Kind);
        Assert.Equal(File.ReadAllBytes(stub), File.ReadAllBytes(again)[..4000]);

        // публикация, изменённая после выпуска, не открывается
        pub.Project.Questions[0].Choices[1].Correct = true;
        // The publication was edited after Publish, so its content no longer matches what was
        // published, and Read rejects the package.
        ExeBundle.Build(stub, again, PackageIO.Write(pub, pf.MediaFor(pub), cfg));
        Assert.Throws<InvalidFileException>(() => PackageIO.Read(ExeBundle.ReadPayload(again)!));
    }

    /// <summary>
    /// Covers the offline lifecycle: saving to disk, resuming, submitting, sealing, importing,
    /// detecting tampering and building a retry of mistakes.
    /// </summary>
    [Fact]
    public void OfflineAttempt_ContinuesFromDiskAndSealsItsResult()
    {
        var (pf, pub) = Pub();
        var media = pf.MediaFor(pub);
        var cfg = new ExeConfig { Kind = "practice", DurationMinutes = 20, Feedback = "after" };
        var dir = Tmp(); var file = Path.Combine(dir, "1.json");
        // A 20-minute duration gives the state a DeadlineAt, which must come back from disk
        // unchanged; the last argument is the attempt number later read back as 1.
        var s = PlaySession.StartNew(pub, media, cfg.Kind, new ParticipantInfo { Name = "Иванов Иван", Code = "7А" }, cfg.DurationMinutes, cfg.ExportId, 1);
        // Persist is called by the session itself: after Pick the file already exists, although
        // the test never saves explicitly.
        s.Persist = st => File.WriteAllBytes(file, Json.SerBytes(st));
        Pick(s, 0, true);

        // программу закрыли и открыли снова: попытка продолжается с диска
        var st = Json.De<AttemptState>(File.ReadAllBytes(file))!;
        Assert.Equal(("active", pub.Hash, s.S.DeadlineAt), (st.State, st.PublicationHash, st.DeadlineAt));
        // Building a session from the saved state is what a restart does; AnsweredCount 1 shows
        // the answer from before the restart was kept.
        var s2 = new PlaySession(pub, media, st) { Persist = x => File.WriteAllBytes(file, Json.SerBytes(x)) };
        Assert.Equal(1, s2.AnsweredCount);
        Pick(s2, 1, false);
        s2.MarkSubmitted("submitted");
        Assert.Equal("submitted", Json.De<AttemptState>(File.ReadAllBytes(file))!.State);   // следующий запуск её не продолжит

        // Question 0 is right, question 1 is wrong and question 2 is skipped, so the sealed result
        // carries Earned 1 of Max 3.
        var (rp, atts) = s2.BuildResult(cfg.SealKey);
        var path = Path.Combine(dir, "r.tmres");
        File.WriteAllBytes(path, ResultIO.Write(rp, atts));
        var (back, _) = ResultIO.Read(File.ReadAllBytes(path));
        Assert.Equal((cfg.ExportId, "Иванов Иван", "7А", 1, (double?)1, (double?)3),
            (back.ExportId, back.Participant.Name, back.Participant.Code, back.AttemptNumber, back.Earned, back.Max));
        var store = new ResultStore(Path.Combine(dir, "store"));
        // Only this export's id maps to a key; any other id yields null.
        string? Key(string id) => id == cfg.ExportId ? cfg.SealKey : null;
        Assert.Equal(ImportOutcome.Imported, store.Import(path, sealKeyFor: Key).Outcome);

        // ответ, изменённый в файле после сдачи, печать не проходит
        var q1 = s2.Items[1].Q;
        // The answer becomes the correct one, so the seal no longer fits the content. A new
        // ResultId keeps the file from matching the result imported just before, and the import
        // reports Suspicious.
        back.Answers[q1.Id].Choices = [q1.Choices.First(c => c.Correct).Id]; back.ResultId = Ids.Long();
        File.WriteAllBytes(path, ResultIO.Write(back, null));
        Assert.Equal(ImportOutcome.Suspicious, store.Import(path, sealKeyFor: Key).Outcome);

        // работа над ошибками: только неверные и пропущенные вопросы
        var g = s2.GradeLocal()!;
        // Grading marks question 1 Wrong and question 2 Skipped, so the retry holds exactly those
        // two; both lists are sorted before comparing, so item order plays no part.
        var retry = PlaySession.StartRetry(pub, media, g.Items.Where(i => i.Status is QStatus.Wrong or QStatus.Partial or QStatus.Skipped).Select(i => i.QuestionId), st.Participant);
        Assert.Equal(new[] { s2.Items[1].Q.Id, s2.Items[2].Q.Id }.Order(), retry.Items.Select(i => i.Q.Id).Order());
        Assert.True(retry.S.Retry);
    }

    /// <summary>
    /// Network attempt by invite in strict mode: lease checks, pushing answers, clearing an answer,
    /// an edit made during a push, and submission that depends on answers reaching the server.
    /// </summary>
    [Fact]
    public async Task InviteAttempt_SyncsClearedAnswersAndSubmits()
    {
        await using var srv = await TestServer.StartAsync();
        using var t = await srv.TeacherAsync();
        var (pf, pub) = Pub();
        var up = await t.UploadPublicationAsync(PackageIO.Write(pub, pf.MediaFor(pub)));
        var sess = await t.CreateSessionAsync(new SessionCreate { PublicationId = up.id, Settings = new SessionSettings { Admission = "invite", StrictMode = true, LeaseSeconds = 30 } });
        var inv = await t.CreateInviteAsync(sess.Id, "Петров Пётр");

        using var c = new TmClient(srv.Url);
        // The name is left empty because the invite supplies it.
        c.Token = (await c.JoinAsync(sess.Code, new JoinRequest { Name = "", InviteToken = inv.Token })).Token;
        Assert.True((await c.PlayStateAsync()).CanStart);
        var p = await c.StartAsync();
        // null means no local state is saved, so the attempt starts from the server payload alone.
        var s = await NetAttempt.FromPayloadAsync(c, p, null);
        var sync = new NetSync(c, s) { LeaseUntil = p.LeaseUntil };
        // LeaseSeconds is 30, so the lease is live now and expired one minute later.
        Assert.False(sync.LeaseExpired(DateTime.UtcNow));           // срок показа строгого режима
        Assert.True(sync.LeaseExpired(DateTime.UtcNow.AddMinutes(1)));

        var (q0, q1) = (s.Items[0].Q, s.Items[1].Q);
        Pick(s, 0, true); Pick(s, 1, true);
        Assert.True(await sync.PushAsync());
        Assert.Empty(s.S.PendingQuestions);

        // очищенный ответ: его нет в Answers, вопрос ждёт отправки — уходит пустым и больше не висит
        s.ClearAnswer(q1.Id); s.S.Answers.Remove(q1.Id);
        Assert.True(await sync.PushAsync());
        Assert.Empty(s.S.PendingQuestions);
        Assert.True((await c.AttemptAsync()).Answers[q1.Id].IsEmpty);

        // правка, сделанная пока запрос в пути, остаётся в очереди и уходит следующей отправкой
        Pick(s, 0, false);
        // The push is started but not awaited, so the next Pick edits question 0 while the request
        // is in flight; that newer edit must stay pending and go out with the next push.
        var pushing = sync.PushAsync();
        Pick(s, 0, true);
        Assert.True(await pushing);
        Assert.Contains(q0.Id, s.S.PendingQuestions);
        Assert.True(await sync.PushAsync());
        Assert.Equal(s.Answer(q0.Id)!.Choices, (await c.AttemptAsync()).Answers[q0.Id].Choices);

        // ответы не уходят — работа не сдаётся без них
        Pick(s, 1, true);
        using var down = new TmClient(srv.Url, new AnswersDown()) { Token = c.Token };
        await Assert.ThrowsAsync<ClientException>(new NetSync(down, s).SubmitAsync);
        Assert.False(s.Finished);

        await sync.SubmitAsync();
        Assert.True(s.Finished);
        var r = await c.ResultAsync(s.S.AttemptId);
        // Questions 0 and 1 are answered correctly and question 2 is not, so the server grades 2
        // of 3.
        Assert.Equal(("submitted", 2.0), (r.State, r.Grade.Earned));
    }

    [Fact]
    public async Task SessionExe_ReopenedWithItsClientKey_ContinuesTheSameAttempt()
    {
        await using var srv = await TestServer.StartAsync();
        using var t = await srv.TeacherAsync();
        var (pf, pub) = Pub();
        var up = await t.UploadPublicationAsync(PackageIO.Write(pub, pf.MediaFor(pub)));
        var sess = await t.CreateSessionAsync(new SessionCreate { PublicationId = up.id });

        // .exe сессии: приглашения нет, участника узнают по ключу этого компьютера
        var join = new JoinRequest { Name = "Орлова Анна", ClientKey = Ids.Long() };
        using var c = new TmClient(srv.Url);
        c.Token = (await c.JoinAsync(sess.Code, join)).Token;
        var s = await NetAttempt.FromPayloadAsync(c, await c.StartAsync(), null);
        Pick(s, 0, true);
        Assert.True(await new NetSync(c, s).PushAsync());
        // Serialized state after the push stands in for what the program keeps on disk between
        // runs.
        var saved = Json.SerBytes(s.S);

        using var again = new TmClient(srv.Url);       // программу закрыли и открыли снова
        again.Token = (await again.JoinAsync(sess.Code, join)).Token;
        Assert.Equal("active", (await again.PlayStateAsync()).AttemptState);
        // AttemptAsync reloads the active attempt, and the saved local state is merged in; the
        // same AttemptId and the one pushed answer show it continues.
        var s2 = await NetAttempt.FromPayloadAsync(again, await again.AttemptAsync(), Json.De<AttemptState>(saved));
        Assert.Equal((s.S.AttemptId, 1), (s2.S.AttemptId, s2.AnsweredCount));
    }

    [Fact]
    public async Task OfflineResult_UploadsUnderTheServersSeal()
    {
        await using var srv = await TestServer.StartAsync();
        using var t = await srv.TeacherAsync();
        var (pf, pub) = Pub();
        var up = await t.UploadPublicationAsync(PackageIO.Write(pub, pf.MediaFor(pub)));
        var sess = await t.CreateSessionAsync(new SessionCreate { PublicationId = up.id });
        var cfg = new ExeConfig { Kind = "control", UploadUrl = srv.Url, UploadCode = sess.Code };
        // The seal key comes from the server for this session code and export id, so the server
        // can check the uploaded seal against its own key.
        cfg.SealKey = await t.SealKeyAsync(sess.Code, cfg.ExportId);     // как при экспорте с сервером

        var s = PlaySession.StartNew(StudentView.Make(pub), pf.MediaFor(pub), cfg.Kind, new ParticipantInfo { Name = "Сидоров" }, null, cfg.ExportId, 1);
        Pick(s, 0, true);
        s.MarkSubmitted("submitted");
        var (rp, atts) = s.BuildResult(cfg.SealKey);
        using var c = new TmClient(cfg.UploadUrl);
        // The first upload is new; identical bytes uploaded again are reported as a duplicate
        // instead of an error.
        Assert.False((await c.UploadOfflineResultAsync(cfg.UploadCode, ResultIO.Write(rp, atts))).duplicate);
        Assert.True((await c.UploadOfflineResultAsync(cfg.UploadCode, ResultIO.Write(rp, atts))).duplicate);

        // чужая печать не принимается: участнику остаётся файл
        var (forged, _) = s.BuildResult(Ids.Long());
        var ex = await Assert.ThrowsAsync<ClientException>(() => c.UploadOfflineResultAsync(cfg.UploadCode, ResultIO.Write(forged, atts)));
        Assert.Equal("seal_mismatch", ex.Code);
    }
}
