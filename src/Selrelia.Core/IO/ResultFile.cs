/*
 * Defines the .tmres result package and how it is imported into local storage. ResultIO.Write zips
 * a ResultPackage as result.json plus one image entry per listed attachment; ResultIO.Read checks
 * size, format, schema, attachment names, image type and hashes, and turns zip or JSON errors into
 * InvalidFileException. ResultStore.Import reads one file, skips a ResultId already stored and
 * converts the package into an AttemptRecord. It marks the record Suspicious on a seal mismatch or
 * Duplicate under the one-attempt-per-code rule, then writes attachments and the record as JSON
 * under Root. An attempt counts in statistics only when submitted or expired and neither flag is
 * set.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selrelia.Core.Model;

namespace Selrelia.Core.IO;

/// <summary>Данные участника в пакете результата.</summary>
public class ParticipantInfo
{
    public string? Name { get; set; }
    public string? Nickname { get; set; }
    public string? Code { get; set; }
    public bool Anonymous { get; set; }
}

public class AttachmentRef
{
    public string Id { get; set; } = "";
    public string QuestionId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Mime { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public class ResultPackage
{
    public string Format { get; set; } = "tmres";
    /// <summary>
    /// Read rejects any schema above 1.
    /// </summary>
    public int Schema { get; set; } = 1;
    /// <summary>
    /// Each new instance gets a fresh identifier; Import uses it as the attempt id and as the key
    /// for skipping repeat imports.
    /// </summary>
    public string ResultId { get; set; } = Ids.Long();
    public string AttemptId { get; set; } = "";
    public string ExportId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string PublicationHash { get; set; } = "";
    public int VersionNo { get; set; }
    public string Title { get; set; } = "";
    /// <summary>practice | session | competition.</summary>
    public string Mode { get; set; } = "practice";
    public ParticipantInfo Participant { get; set; } = new();
    public int AttemptNumber { get; set; } = 1;
    public DateTime StartedAt { get; set; }
    public DateTime SubmittedAt { get; set; }
    public int DurationSec { get; set; }
    public string State { get; set; } = "submitted";
    public Variant Variant { get; set; } = new();
    public Dictionary<string, AnswerData> Answers { get; set; } = [];
    public List<AttachmentRef> Attachments { get; set; } = [];
    public double? Earned { get; set; }
    public double? Max { get; set; }
    public string AppVersion { get; set; } = "1.0.0";
    /// <summary>
    /// Lowercase hex from ComputeSeal; Import compares it ignoring case.
    /// </summary>
    public string Seal { get; set; } = "";

    /// <summary>Печать по ключу экспорта (HMAC-SHA256 по содержимому пакета).</summary>
    public string ComputeSeal(string sealKey)
    {
        // Fields are joined with '|'; answers are ordered by key and attachment hashes are sorted,
        // so dictionary and list order don't alter the seal, and dates use the round-trip 'O'
        // format. Any change to this layout changes the seal for the same package, so seals made
        // with the old layout stop matching.
        var raw = $"{ResultId}|{PublicationHash}|{ExportId}|{AttemptNumber}|{SubmittedAt:O}|{StartedAt:O}|" +
                  $"{Participant.Name}|{Participant.Code}|{Participant.Nickname}|{Json.Ser(Variant)}|" +
                  $"{Json.Ser(Answers.OrderBy(k => k.Key, StringComparer.Ordinal).ToList())}|" +
                  $"{string.Join(",", Attachments.Select(a => a.Sha256).OrderBy(x => x, StringComparer.Ordinal))}";
        var key = System.Text.Encoding.UTF8.GetBytes(sealKey);
        using var h = new System.Security.Cryptography.HMACSHA256(key);
        return Convert.ToHexString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }
}

/// <summary>Попытка участника, учтённая на компьютере конструктора.</summary>
public class AttemptRecord
{
    public string Id { get; set; } = "";
    /// <summary>Откуда получена попытка; exe — пакет из программы сдачи.</summary>
    public string Source { get; set; } = "exe";
    public string ProjectId { get; set; } = "";
    public string PublicationHash { get; set; } = "";
    public string? SessionId { get; set; }
    public string? SessionTitle { get; set; }
    public int VersionNo { get; set; }
    public string Mode { get; set; } = "practice";
    public string ParticipantName { get; set; } = "";
    public string? Nickname { get; set; }
    public string? ParticipantCode { get; set; }
    /// <summary>
    /// Set by Import: 'c:' plus the trimmed lowercase code, else 'n:' plus the name, else 'a:' plus
    /// the result id, so anonymous attempts never match each other.
    /// </summary>
    public string ParticipantKey { get; set; } = "";
    public string? Group { get; set; }
    public int AttemptNumber { get; set; } = 1;
    public Variant Variant { get; set; } = new();
    public Dictionary<string, AnswerData> Answers { get; set; } = [];
    public Dictionary<string, ManualGrade> Manual { get; set; } = [];
    /// <summary>submitted | expired | draft.</summary>
    public string State { get; set; } = "submitted";
    public DateTime? StartedAt { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public int DurationSec { get; set; }
    public DateTime ImportedAt { get; set; } = DateTime.UtcNow;
    public List<AttachmentRef> Attachments { get; set; } = [];
    public string? VoidReason { get; set; }
    /// <summary>
    /// Set when the one-attempt-per-code rule finds an earlier attempt; the record is still stored.
    /// </summary>
    public bool Duplicate { get; set; }
    public string? Note { get; set; }
    public string? SourceFile { get; set; }
    /// <summary>Печать пакета не сошлась с ключом его экспорта: файл могли изменить после сдачи.</summary>
    public bool Suspicious { get; set; }

    /// <summary>Учитывается ли попытка в статистике.</summary>
    public bool Counts => State is "submitted" or "expired" && !Duplicate && !Suspicious;

    /// <summary>
    /// Falls back from name to nickname to code to the localized anonymous label, treating
    /// whitespace-only values as missing.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(ParticipantName)
        ? ParticipantName
        : string.IsNullOrWhiteSpace(Nickname)
            ? (string.IsNullOrWhiteSpace(ParticipantCode) ? Loc.S("Аноним") : ParticipantCode!)
            : Nickname!;
}

/// <summary>Упаковка и распаковка .tmres (zip: result.json + attachments/*).</summary>
public static class ResultIO
{
    /// <summary>
    /// Accepts ids of 1–64 letters, digits, '_' or '-' with an image extension; group 1 becomes the
    /// attachment key, e.g. attachments/a1.jpg → a1.
    /// </summary>
    private static readonly Regex AttName = new(@"^attachments/([A-Za-z0-9_\-]{1,64})\.(png|jpg|jpeg|gif|bmp|webp)$");

    public static byte[] Write(ResultPackage r, IReadOnlyDictionary<string, byte[]>? attachments)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var s = zip.CreateEntry("result.json", CompressionLevel.Optimal).Open())
            {
                var json = Json.SerBytes(r);
                s.Write(json, 0, json.Length);
            }
            // Only attachments listed in r.Attachments and present in the dictionary are written;
            // other dictionary entries are ignored, and a listed id without data is silently
            // skipped, which Read later rejects as missing.
            if (attachments != null)
                foreach (var a in r.Attachments)
                    if (attachments.TryGetValue(a.Id, out var data))
                    {
                        var sniff = ImageSniffer.Detect(data);
                        // The entry extension follows the detected image type, falling back to png
                        // when detection returns null.
                        var ext = sniff?.Ext ?? "png";
                        using var s = zip.CreateEntry($"attachments/{a.Id}.{ext}", CompressionLevel.NoCompression).Open();
                        s.Write(data, 0, data.Length);
                    }
        }
        return ms.ToArray();
    }

    public static (ResultPackage Package, Dictionary<string, byte[]> Attachments) Read(byte[] data, string? fileName = null)
    {
        if (data.Length > Limits.MaxResultBytes)
            throw new InvalidFileException(Loc.S("Файл результата слишком большой."), fileName);
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            // The whole archive is checked before any entry is read.
            Zip.CheckArchive(zip, Limits.MaxResultBytes);
            var entry = zip.GetEntry("result.json") ?? throw new InvalidFileException(Loc.S("Нет result.json — это не файл результата."), fileName);
            var r = Json.De<ResultPackage>(Zip.Read(entry)) ?? throw new InvalidFileException(Loc.S("result.json повреждён."), fileName);
            if (r.Format != "tmres") throw new InvalidFileException(Loc.S("Неизвестный формат файла."), fileName);
            if (r.Schema > 1) throw new InvalidFileException(Loc.F("Файл создан более новой версией программы (схема {0}). Обновите конструктор.", r.Schema), fileName);
            if (string.IsNullOrEmpty(r.PublicationHash) || string.IsNullOrEmpty(r.ResultId))
                throw new InvalidFileException(Loc.S("В результате не указана публикация или идентификатор."), fileName);

            var atts = new Dictionary<string, byte[]>();
            var count = 0;
            // Entries with an empty Name are directory entries and are skipped; the count limit is
            // checked before any content is read.
            foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("attachments/") && e.Name.Length > 0))
            {
                if (++count > Limits.MaxAttachmentsPerResult) throw new InvalidFileException(Loc.S("Слишком много вложений."), fileName);
                var m = AttName.Match(e.FullName);
                if (!m.Success) throw new InvalidFileException(Loc.S("Недопустимое имя вложения."), e.FullName);
                // The declared uncompressed length is checked first, so an oversized entry is
                // refused without reading it.
                if (e.Length > Limits.MaxMediaBytes) throw new InvalidFileException(Loc.S("Вложение больше допустимого размера."), e.FullName);
                var bytes = Zip.Read(e);
                if (ImageSniffer.Detect(bytes) is null)
                    throw new InvalidFileException(Loc.S("Вложение не является допустимым изображением."), e.FullName);
                // Two entries with the same id and different extensions leave only the later one.
                atts[m.Groups[1].Value] = bytes;
            }
            // Every referenced attachment must be present; the hash is checked only when Sha256 is
            // set, ignoring case. Unreferenced attachment entries stay in the returned dictionary.
            foreach (var a in r.Attachments)
            {
                if (!atts.TryGetValue(a.Id, out var bytes))
                    throw new InvalidFileException(Loc.F("Вложение {0} указано в результате, но отсутствует в файле.", a.Name), fileName);
                if (!string.IsNullOrEmpty(a.Sha256) && !string.Equals(a.Sha256, Ids.Sha256Hex(bytes), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidFileException(Loc.F("Вложение {0} повреждено (контрольная сумма).", a.Name), fileName);
            }
            return (r, atts);
        }
        catch (InvalidDataException ex) { throw new InvalidFileException(Loc.S("Файл повреждён: ") + ex.Message, fileName); }
        catch (JsonException ex) { throw new InvalidFileException(Loc.S("Содержимое результата повреждено: ") + ex.Message, fileName); }
    }
}

/// <summary>Итог импорта одного файла результата.</summary>
public class ImportReport
{
    public ImportOutcome Outcome { get; set; }
    public string? ResultId { get; set; }
    public string File { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>Хранилище попыток на машине конструктора.</summary>
public class ResultStore
{
    public string Root { get; }

    public ResultStore(string root)
    {
        Root = root;
        // CreateDirectory does nothing for folders that already exist, so the store can be
        // reopened on the same root.
        Directory.CreateDirectory(Path.Combine(root, "attempts"));
        Directory.CreateDirectory(Path.Combine(root, "attachments"));
        Directory.CreateDirectory(Path.Combine(root, "publications"));
    }

    private string AttemptPath(string id) => Path.Combine(Root, "attempts", Sanitize(id) + ".json");
    /// <summary>
    /// Every character outside letters, digits, '_' and '-' becomes '_', e.g. 'a/b.c' → 'a_b_c', so
    /// no id can carry a path separator.
    /// </summary>
    private static string Sanitize(string s) => Regex.Replace(s, @"[^A-Za-z0-9_\-]", "_");

    /// <summary>
    /// Lazy, and rereads the folder on each call; files that can't be read or parsed are skipped
    /// without error.
    /// </summary>
    public IEnumerable<AttemptRecord> All()
    {
        foreach (var f in Directory.EnumerateFiles(Path.Combine(Root, "attempts"), "*.json"))
        {
            AttemptRecord? a = null;
            try { a = Json.De<AttemptRecord>(File.ReadAllBytes(f)); } catch { }
            if (a != null) yield return a;
        }
    }

    public IEnumerable<AttemptRecord> For(string projectId) => All().Where(r => r.ProjectId == projectId);

    public AttemptRecord? Get(string id) => File.Exists(AttemptPath(id)) ? Json.De<AttemptRecord>(File.ReadAllBytes(AttemptPath(id))) : null;

    public void Save(AttemptRecord r)
    {
        // Writing to a .tmp file and then moving it over the target replaces the .json in one step
        // rather than rewriting it in place.
        var tmp = AttemptPath(r.Id) + ".tmp";
        File.WriteAllBytes(tmp, Json.SerBytes(r));
        File.Move(tmp, AttemptPath(r.Id), overwrite: true);
    }

    public byte[]? Attachment(string attemptId, string attId)
    {
        // Attachment files have no extension and sit under a folder named by the sanitized attempt
        // id, the same layout SaveAttachments writes.
        var p = Path.Combine(Root, "attachments", Sanitize(attemptId), Sanitize(attId));
        return File.Exists(p) ? File.ReadAllBytes(p) : null;
    }

    public void SaveAttachments(string attemptId, Dictionary<string, byte[]> atts)
    {
        var dir = Path.Combine(Root, "attachments", Sanitize(attemptId));
        Directory.CreateDirectory(dir);
        foreach (var kv in atts) File.WriteAllBytes(Path.Combine(dir, Sanitize(kv.Key)), kv.Value);
    }

    public void SavePublication(Publication pub, IReadOnlyDictionary<string, byte[]> media)
    {
        var p = Path.Combine(Root, "publications", pub.Hash + ".tmpub");
        // A publication file is written only once per hash; an existing file is never replaced.
        if (!File.Exists(p)) File.WriteAllBytes(p, PackageIO.Write(pub, media));
    }

    public (Publication Pub, Dictionary<string, byte[]> Media)? LoadPublication(string hash)
    {
        var p = Path.Combine(Root, "publications", Sanitize(hash) + ".tmpub");
        if (!File.Exists(p)) return null;
        var pkg = PackageIO.Read(File.ReadAllBytes(p));
        return (pkg.Publication, pkg.Media);
    }

    /// <summary>
    /// sealKeyFor maps an ExportId to its seal key, or to null when the key is unknown; without the
    /// callback no seal is checked.
    /// </summary>
    public ImportReport Import(string path, bool oneAttemptPerCode = false, Func<string, string?>? sealKeyFor = null)
    {
        var report = new ImportReport { File = path };
        // Reading or validation failures become a Failed report with the reason; exception types
        // other than InvalidFileException, IOException and UnauthorizedAccessException propagate
        // to the caller.
        try
        {
            var (pkg, atts) = ResultIO.Read(File.ReadAllBytes(path), path);
            // A repeat ResultId is reported as Duplicate and nothing is written, so re-importing
            // the same files adds no records.
            if (Get(pkg.ResultId) is not null) { report.Outcome = ImportOutcome.Duplicate; report.ResultId = pkg.ResultId; report.Message = Loc.S("Уже импортирован ранее — пропущен."); return report; }

            var rec = new AttemptRecord
            {
                Id = pkg.ResultId, Source = "exe", ProjectId = pkg.ProjectId, PublicationHash = pkg.PublicationHash,
                VersionNo = pkg.VersionNo, Mode = pkg.Mode, ParticipantName = pkg.Participant.Name ?? "",
                Nickname = pkg.Participant.Nickname, ParticipantCode = pkg.Participant.Code,
                ParticipantKey = !string.IsNullOrWhiteSpace(pkg.Participant.Code) ? "c:" + pkg.Participant.Code!.Trim().ToLowerInvariant()
                                : (!string.IsNullOrWhiteSpace(pkg.Participant.Name) ? "n:" + pkg.Participant.Name!.Trim().ToLowerInvariant() : "a:" + pkg.ResultId),
                AttemptNumber = pkg.AttemptNumber, Variant = pkg.Variant, Answers = pkg.Answers,
                StartedAt = pkg.StartedAt, SubmittedAt = pkg.SubmittedAt, DurationSec = pkg.DurationSec,
                State = pkg.State, Attachments = pkg.Attachments, SourceFile = Path.GetFileName(path),
                SessionTitle = pkg.Title,
            };

            // печать пакета должна совпасть с ключом его экспорта
            var sealKey = sealKeyFor != null ? sealKeyFor(pkg.ExportId) : null;
            // A mismatching seal still stores the record, flagged Suspicious; an unknown key only
            // adds a note, and the attempt is imported normally.
            if (sealKey != null && !string.Equals(pkg.ComputeSeal(sealKey), pkg.Seal, StringComparison.OrdinalIgnoreCase))
            {
                rec.Suspicious = true;
                rec.Note = Loc.S("Печать результата не совпала с ключом экспорта: файл мог быть изменён после сдачи. Не учитывается в статистике.");
                report.Outcome = ImportOutcome.Suspicious; report.Message = rec.Note;
            }
            else if (sealKey == null)
                rec.Note = Loc.S("Ключ экспорта этого файла неизвестен на этом компьютере — подлинность не проверена.");

            // Applies only to non-suspicious attempts that have a code; because ParticipantKey
            // then starts with 'c:', the match is by code within the same publication. Earlier
            // Suspicious records count as prior attempts, since only Duplicate ones are excluded.
            if (report.Outcome != ImportOutcome.Suspicious && oneAttemptPerCode && !string.IsNullOrWhiteSpace(rec.ParticipantCode) &&
                All().Any(x => x.PublicationHash == rec.PublicationHash && x.Source == "exe" && !x.Duplicate && x.ParticipantKey == rec.ParticipantKey))
            {
                rec.Duplicate = true;
                rec.Note = Loc.S("Повторная работа с тем же кодом участника — не учитывается (правило «одна попытка на код»).");
                report.Outcome = ImportOutcome.DuplicateParticipant; report.Message = rec.Note;
            }
            else if (report.Outcome != ImportOutcome.Suspicious)
            {
                report.Outcome = ImportOutcome.Imported;
                report.Message = rec.Note ?? Loc.S("Импортирован.");
            }
            // Attachments are written before the record; if writing them fails, no record exists,
            // so Get finds nothing and the file can be imported again.
            SaveAttachments(rec.Id, atts);
            Save(rec);
            report.ResultId = rec.Id;
        }
        catch (InvalidFileException ex) { report.Outcome = ImportOutcome.Failed; report.Message = ex.Reason; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { report.Outcome = ImportOutcome.Failed; report.Message = Loc.S("Не удалось прочитать файл: ") + ex.Message; }
        return report;
    }

    public List<ImportReport> ImportMany(IEnumerable<string> paths, bool oneAttemptPerCode = false, Func<string, string?>? sealKeyFor = null)
    {
        var list = new List<string>();
        foreach (var p in paths)
        {
            // Folders expand recursively to their .tmres files; any other path is passed on as is,
            // so a missing file ends as a Failed report through FileNotFoundException.
            if (Directory.Exists(p)) list.AddRange(Directory.EnumerateFiles(p, "*.tmres", SearchOption.AllDirectories));
            else list.Add(p);
        }
        // Files are imported one at a time in order, so a second copy of the same result in one
        // batch is reported as Duplicate.
        return list.Select(f => Import(f, oneAttemptPerCode, sealKeyFor)).ToList();
    }
}
