/*
 * Runs the core library end to end without a server: project files with media, versions and
 * publications; the text importer; the validator; variant building and grading; packing into a
 * package and an executable envelope; importing result files; analytics; and license evaluation.
 * Most tests build a project with Imported or from demo content, publish it, and pass the
 * publication to the part under test. Img and Tmp give each test repeatable image bytes and a
 * fresh temporary directory, so no test reads another's files.
 */
using System.Security.Cryptography;
using Selrelia.Core.Analytics;
using Selrelia.Core.Authoring;
using Selrelia.Core.Demo;
using Selrelia.Core.Engine;
using Selrelia.Core.IO;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;
using Selrelia.Core.Play;
using Xunit;

namespace Selrelia.Tests;

public class CoreTests
{
    /// <summary>
    /// The bytes depend only on the name's length, so two calls with "pic" pass identical arguments
    /// to Png.Pattern; the media test relies on this when it adds the same picture twice.
    /// </summary>
    static byte[] Img(string name) => Png.Pattern(40, 30, name.Length);
    /// <summary>
    /// Each call creates a new directory named with a GUID under the system temp path; nothing here
    /// deletes it afterwards.
    /// </summary>
    static string Tmp() { var d = Path.Combine(Path.GetTempPath(), "tm-core-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    /// <summary>
    /// Later tests index these questions by position: 0 single, 1 multiple with partial scoring, 2
    /// short text, 3 matching, 4 ordering, 5 open, 6 screenshot. That is the type order the
    /// importer test checks for the samples.
    /// </summary>
    static ProjectFile Imported()
    {
        var pf = ProjectFile.NewTest("Импорт");
        pf.Project.Questions.AddRange(TextImporter.Parse(TextImporter.Sample).Questions);
        pf.Project.Instructions = "Отвечайте.";
        return pf;
    }

    [Fact]
    public void ProjectFile_SavesAndLoadsMediaVersionsAndPublications()
    {
        var pf = Imported();
        // Adding the same bytes under another file name must return the very same media object, so
        // media are matched by content, not by name.
        var m = pf.AddMedia(Img("pic"), "pic.png");
        Assert.Same(m, pf.AddMedia(Img("pic"), "again.png"));
        pf.Project.Questions[0].ImageId = m.Id;
        // The version is saved while the title is still the one from Imported; restoring it must
        // undo the later rename.
        var v1 = pf.SaveVersion("до правки");
        pf.Project.Title = "Изменён";
        pf.RestoreVersion(v1);
        Assert.Equal("Импорт", pf.Project.Title);
        // Publishing before Save means the publication is written to the file too, and its hash is
        // compared after reloading.
        var pub = pf.Publish("первая");
        var path = Path.Combine(Tmp(), "p.tmproj");
        pf.Save(path);
        var back = ProjectFile.Load(path);
        Assert.Equal(pf.Project.Questions.Count, back.Project.Questions.Count);
        Assert.Equal(Img("pic"), back.GetMedia(m.Id));
        Assert.Equal(pub.Hash, back.Publications.Single().Hash);
        Assert.Equal(pf.Versions.Count, back.Versions.Count);
        // Bytes that are not an image are rejected with InvalidFileException rather than stored.
        Assert.Throws<InvalidFileException>(() => pf.AddMedia(new byte[] { 1, 2, 3 }, "x.txt"));
    }

    [Fact]
    public void TextImporter_ParsesAllSamplesAndReportsMistakes()
    {
        // Every language sample must parse without errors; any errors are joined into the
        // assertion message so a failure shows them.
        foreach (var lang in new[] { "ru", "uk", "en" })
        {
            var r = TextImporter.Parse(TextImporter.SampleFor(lang));
            Assert.True(r.Ok, lang + ": " + string.Join("; ", r.Errors));
            Assert.Equal(new[] { QuestionType.Single, QuestionType.Multiple, QuestionType.ShortText, QuestionType.Matching,
                QuestionType.Ordering, QuestionType.Open, QuestionType.Screenshot }, r.Questions.Select(q => q.Type));
            Assert.Equal(ScoringMode.Partial, r.Questions[1].Scoring);
        }
        // This input must fail, and at least one error must carry a line number of 1 or more so
        // the author can find it.
        var bad = TextImporter.Parse("1. Вопрос без вариантов?\na) один\nb) два\n");
        Assert.False(bad.Ok);
        Assert.Contains(bad.Errors, e => e.Line >= 1);
    }

    [Fact]
    public void Validator_AcceptsDemoTestAndModuleAndFlagsBrokenQuestions()
    {
        // The demo test and the module built from it must pass with no errors. Each following
        // change breaks one rule and expects its code: an emptied explanation section gives
        // "sec.body", no correct choice gives "q.nocorrect", and no accepted answers gives
        // "q.noanswer".
        var test = DemoContent.Test(Img);
        Assert.DoesNotContain(Validator.Validate(test.Project), i => i.Severity == Severity.Error);
        var mod = DemoContent.Module(test, Img);
        Assert.DoesNotContain(Validator.Validate(mod.Project), i => i.Severity == Severity.Error);
        mod.Project.Sections.First(s => s.Kind == SectionKind.Explanation).Body = "";
        Assert.Contains(Validator.Validate(mod.Project), i => i.Code == "sec.body");
        var p = Imported().Project;
        p.Questions[0].Choices.ForEach(c => c.Correct = false);
        p.Questions[2].AcceptedAnswers.Clear();
        var codes = Validator.Validate(p).Where(i => i.Severity == Severity.Error).Select(i => i.Code).ToList();
        Assert.Contains("q.nocorrect", codes);
        Assert.Contains("q.noanswer", codes);
    }

    [Fact]
    public void Variant_StudentViewAndGrading_AcrossTypes()
    {
        var pf = Imported();
        // The region is given in fractions of the image, covering 0.1 to 0.3 on both axes. The
        // answer point (0.15, 0.2) lies inside it, so the area question must grade as Correct.
        var area = new Question { Type = QuestionType.Area, Text = "Где кнопка?", Points = 1 };
        area.Regions.Add(new AreaRegion { X = 0.1, Y = 0.1, W = 0.2, H = 0.2 });
        pf.Project.Questions.Add(area);
        // After this the stored order is o9, o8, o7, o6; sorted by id it would be o6 to o9, the
        // exact reverse.
        for (int i = 0; i < 4; i++) pf.Project.Questions[4].Choices[i].Id = "o" + (9 - i); // верный порядок — не по алфавиту id
        var pub = pf.Publish("");
        var view = StudentView.Make(pub);
        Assert.True(view.StudentView);
        // The student view must strip the correctness flag from every choice of every question.
        Assert.All(view.Project.Questions.SelectMany(q => q.Choices), c => Assert.False(c.Correct));
        var v = VariantBuilder.Build(pub, "set", "order");
        // The variant has exactly one item per published question.
        Assert.Equal(pub.Project.Questions.Count, v.Items.Count);
        var qs = pub.Project.Questions;
        // без перемешивания порядок — как у ученика (по id), а не верный
        Assert.Equal(view.Project.Questions[4].Choices.Select(c => c.Id), v.Items.Single(i => i.QuestionId == qs[4].Id).Options);
        // Question 4 is answered in reverse stored order (o6..o9), which matches the id-sorted
        // view but not the correct order. Question 2 has surrounding spaces, so it only passes if
        // the text is trimmed. Question 6 gets no answer at all.
        var ans = new Dictionary<string, AnswerData>
        {
            [qs[0].Id] = new() { Choices = [qs[0].Choices.First(c => c.Correct).Id] },
            [qs[1].Id] = new() { Choices = [qs[1].Choices.First(c => c.Correct).Id, qs[1].Choices.First(c => !c.Correct).Id] },
            [qs[2].Id] = new() { Text = "  проводник " },
            [qs[3].Id] = new() { Matches = qs[3].Pairs.ToDictionary(p => p.Id, p => p.Id) },
            [qs[4].Id] = new() { Order = qs[4].Choices.Select(c => c.Id).Reverse().ToList() },
            [qs[5].Id] = new() { Text = "Alt+Tab" },
            [area.Id] = new() { X = 0.15, Y = 0.2 },
        };
        // Each item's status is read through St. The open question 5 stays Pending, and that alone
        // makes the whole grade need review.
        var g = Scorer.Grade(pub, v, ans, null);
        QStatus St(Question q) => g.Items.Single(i => i.QuestionId == q.Id).Status;
        Assert.Equal(QStatus.Correct, St(qs[0]));
        Assert.Equal(QStatus.Wrong, St(qs[1]));   // частичный зачёт: 1 верный − 1 лишний = 0
        Assert.Equal(QStatus.Correct, St(qs[2]));
        Assert.Equal(QStatus.Correct, St(qs[3]));
        Assert.NotEqual(QStatus.Correct, St(qs[4]));
        Assert.Equal(QStatus.Pending, St(qs[5]));
        Assert.Equal(QStatus.Skipped, St(qs[6]));
        Assert.Equal(QStatus.Correct, St(area));
        Assert.True(g.PendingReview);
    }

    [Fact]
    public void Package_ExeBundle_RoundTrip()
    {
        // A 100-byte stub with bytes 0..99 stands in for the executable. It must hold no payload
        // before packing.
        var pf = DemoContent.Test(Img);
        var pub = pf.Publish("");
        var pkg = PackageIO.Write(pub, pf.MediaFor(pub), new ExeConfig { Kind = "control", Title = "К" });
        var dir = Tmp();
        var stub = Path.Combine(dir, "stub.bin");
        File.WriteAllBytes(stub, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
        Assert.Null(ExeBundle.ReadPayload(stub));
        var exe = Path.Combine(dir, "t.exe");
        // Building again with the packed file as both input and output must replace the envelope,
        // not add a second one. The length check proves it: 100 stub bytes plus one package plus
        // 24 bytes of envelope.
        ExeBundle.Build(stub, exe, pkg);
        ExeBundle.Build(exe, exe, pkg);   // повторная упаковка заменяет конверт
        var read = PackageIO.Read(ExeBundle.ReadPayload(exe)!);
        Assert.Equal(pub.Hash, read.Publication.Hash);
        Assert.Equal("control", read.Config.Kind);
        Assert.Equal(pf.MediaFor(pub).Count, read.Media.Count);
        Assert.Equal(100 + pkg.Length + 24, new FileInfo(exe).Length);
        // Bytes that are not a package are rejected with InvalidFileException.
        Assert.Throws<InvalidFileException>(() => PackageIO.Read(new byte[] { 1, 2, 3 }));
    }

    [Fact]
    public void ResultFile_ImportChecksSealAndDuplicates()
    {
        var pf = Imported();
        var pub = pf.Publish("");
        var cfg = new ExeConfig();
        // Play runs one practice attempt for a participant code. It answers the first item if it
        // is single-choice and skips it otherwise, submits, and seals the result with the config's
        // seal key.
        ResultPackage Play(string code)
        {
            var s = PlaySession.StartNew(pub, pf.MediaFor(pub), "practice", new ParticipantInfo { Name = "Аня", Code = code }, null, cfg.ExportId);
            var q = s.Items[0].Q;
            if (q.Type == QuestionType.Single) s.SetChoice(q.Id, q.Choices[0].Id, true, true); else s.Skip(q.Id);
            s.MarkSubmitted();
            return s.BuildResult(cfg.SealKey).pkg;
        }
        var dir = Tmp();
        string Write(ResultPackage p) { var f = Path.Combine(dir, p.ResultId + ".tmres"); File.WriteAllBytes(f, ResultIO.Write(p, null)); return f; }
        var store = new ResultStore(Path.Combine(dir, "store"));
        // Seal keys are looked up by export id; any other id gets null, so its seal cannot be
        // checked.
        Func<string, string?> keys = id => id == cfg.ExportId ? cfg.SealKey : null;
        var first = Write(Play("A1"));
        Assert.Equal(ImportOutcome.Imported, store.Import(first, true, keys).Outcome);
        // Importing the same file a second time is reported as Duplicate.
        Assert.Equal(ImportOutcome.Duplicate, store.Import(first, true, keys).Outcome);
        // A new attempt whose participant code differs only in case ("a1" vs "A1") is reported as
        // DuplicateParticipant, so codes are compared without regard to case.
        Assert.Equal(ImportOutcome.DuplicateParticipant, store.Import(Write(Play("a1")), true, keys).Outcome);
        // The participant is changed after the package was sealed, so the seal no longer matches
        // and the import is Suspicious.
        var forged = Play("B2"); forged.Participant = new ParticipantInfo { Name = "Другой", Code = "B2" };
        Assert.Equal(ImportOutcome.Suspicious, store.Import(Write(forged), true, keys).Outcome);
        var broken = Path.Combine(dir, "x.tmres"); File.WriteAllText(broken, "не zip");
        // A file that is not a zip archive ends as Failed; this call passes no seal keys.
        Assert.Equal(ImportOutcome.Failed, store.Import(broken).Outcome);
        // Of all the records imported so far, only the first counts toward results.
        Assert.Equal(1, store.All().Count(r => r.Counts));
        // With an empty export id no seal key can be found; the import still goes through but
        // leaves a note on the record.
        var blank = Play("C3"); blank.ExportId = "";  // печать не проверить — это видно
        Assert.NotNull(store.Get(store.Import(Write(blank), true, keys).ResultId!)!.Note);
    }

    [Fact]
    public void Analytics_OnDemoResults_ComputesAndWritesCsv()
    {
        var pf = DemoContent.Test(Img);
        var pub = pf.Publish("");
        // Simulated demo results are turned into attempt records keyed by "c:" plus the
        // participant code, so one participant's attempts group together.
        var recs = DemoContent.SimulateResults(pub, pf.MediaFor(pub), "practice", "seal", new DateTime(2026, 1, 1), () => Img("shot"))
            .Select(r => new AttemptRecord
            {
                Id = r.pkg.ResultId, PublicationHash = r.pkg.PublicationHash, ParticipantName = r.pkg.Participant.Name ?? "",
                ParticipantKey = "c:" + r.pkg.Participant.Code, AttemptNumber = r.pkg.AttemptNumber, Variant = r.pkg.Variant,
                Answers = r.pkg.Answers, State = r.pkg.State, StartedAt = r.pkg.StartedAt, SubmittedAt = r.pkg.SubmittedAt, DurationSec = r.pkg.DurationSec,
            }).ToList();
        var all = AnalyticsEngine.Compute(pub, recs, new AnalyticsFilter());
        // Every record counts as a start, participants match the demo group, the score
        // distribution sums to the submitted count, and the mean lies between min and max.
        Assert.Equal(recs.Count, all.Starts);
        Assert.Equal(DemoContent.Group.Length, all.Participants);
        Assert.Equal(all.Submitted, all.Distribution.Sum());
        Assert.InRange(all.Mean, all.Min, all.Max);
        // A copy with a publication hash that is not this publication's cannot be graded, so
        // adding it must not change the mean, median or pass rate.
        var lost = Json.Clone(recs[0]); lost.Id = "old"; lost.ParticipantKey = "c:old"; lost.PublicationHash = "неизвестна";
        var withLost = AnalyticsEngine.Compute(pub, recs.Append(lost), new AnalyticsFilter()); // не оценена — не в баллах
        Assert.Equal((all.Mean, all.Median, all.PassRate), (withLost.Mean, withLost.Median, withLost.PassRate));
        // With the Best rule only one attempt per participant is counted, so the counted rows
        // equal the group size and the mean cannot drop.
        var best = AnalyticsEngine.Compute(pub, recs, new AnalyticsFilter { Rule = RetakeRule.Best });
        Assert.Equal(DemoContent.Group.Length, best.Rows.Count(r => r.Counted));
        Assert.True(best.Mean >= all.Mean);
        var csv = Path.Combine(Tmp(), "a.csv");
        AnalyticsEngine.WriteCsv(csv, AnalyticsEngine.AttemptsTable(all).Concat(AnalyticsEngine.QuestionsTable(all)));
        var lines = File.ReadAllLines(csv);
        // The file holds the attempts table and then the questions table, each with one header
        // row, hence 1 + rows + 1 + questions lines.
        Assert.Equal(1 + all.Rows.Count + 1 + all.Questions.Count, lines.Length);
        // Fields are joined by semicolons. A field holding ";" or a quote is wrapped in quotes
        // with inner quotes doubled, so d"e becomes "d""e"; a plain field such as a stays bare.
        Assert.Equal("a;\"b;c\";\"d\"\"e\"", AnalyticsEngine.Csv(new[] { new[] { "a", "b;c", "d\"e" } }).TrimEnd());
    }

    [Fact]
    public void License_TrialWithoutTokenInvalidWhenForeignOrMalformed()
    {
        // With no token the status is Missing and the app runs as a trial.
        var none = LicenseCodec.Evaluate(null);
        Assert.Equal(LicenseStatus.Missing, none.Status);
        Assert.True(none.IsTrial);
        // A token shaped like the format but not a real signed token, and free text, are both
        // Invalid.
        Assert.Equal(LicenseStatus.Invalid, LicenseCodec.Evaluate("TMLIC1.abc.def").Status);
        Assert.Equal(LicenseStatus.Invalid, LicenseCodec.Evaluate("что-то другое").Status);
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This token is signed with a key generated on the spot. Checked against the default key
        // it is Invalid but still trial; checked against its own public key it passes the
        // signature check.
        var token = LicenseCodec.Sign(new LicensePayload { Licensee = "Школа", Plan = "pro", ExpiresAt = DateTime.UtcNow.AddYears(1) }, foreign);
        var st = LicenseCodec.Evaluate(token);
        Assert.Equal(LicenseStatus.Invalid, st.Status);
        Assert.True(st.IsTrial);
        // своя подпись проверяется своим ключом — код проверки работает
        Assert.NotEqual(LicenseStatus.Invalid, LicenseCodec.Evaluate(token, foreign.ExportSubjectPublicKeyInfoPem()).Status);
    }
}
