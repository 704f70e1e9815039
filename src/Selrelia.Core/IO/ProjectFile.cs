/*
 * Stores tests as zip-based project files and moves publications around as zip packages, checking
 * untrusted input on the way in. ProjectFile holds the working Project, media bytes keyed by an id
 * taken from their content, a list of publications and a capped list of version snapshots. Save
 * writes all of this to a temporary zip and then moves it over the target; Load reverses that and
 * sorts the lists by number. PackageIO writes one publication with its media, and optionally an
 * exe config, to bytes; Read checks each media entry's name, size, image signature and SHA-256
 * before checking the publication hash. Any defect is raised as InvalidFileException, and zip or
 * JSON read errors are wrapped into it.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Selrelia.Core.Engine;
using Selrelia.Core.Model;

namespace Selrelia.Core.IO;

/// Thrown for any defect of an input/project/package file
/// (a user error, not a crash)
public class InvalidFileException(string reason, string? where = null)
    : Exception(where == null ? reason : $"{reason} ({where})")
{
    /// <summary>
    /// Keeps the bare reason, without the location suffix that the base Message gets when Where is
    /// set.
    /// </summary>
    public string Reason { get; } = reason;
    public string? Where { get; } = where;
}

/// Limits imposed when opening untrusted files.
public static class Zip
{
    /// <summary>
    /// Loads the whole decompressed entry into memory; callers bound sizes first, through
    /// CheckArchive or the per-entry length check in PackageIO.Read.
    /// </summary>
    public static byte[] Read(ZipArchiveEntry e)
    {
        using var s = e.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// Defensive zip check: too many entries or too large a decompressed total
    /// is a zip-bomb.
    public static void CheckArchive(ZipArchive zip, long maxTotal)
    {
        // The entry count is checked before any names are examined.
        if (zip.Entries.Count > Limits.MaxEntries)
            throw new InvalidFileException(Loc.S("Слишком много файлов в архиве."));
        long total = 0;
        foreach (var e in zip.Entries)
        {
            var n = e.FullName;
            // Any "..", a leading slash or backslash, a colon or any backslash rejects the entry,
            // so "media/../x" and "C:x" fail; names like "a..b" are rejected as well.
            if (n.Contains("..") || n.StartsWith("/") || n.StartsWith("\\") || n.Contains(':') || n.Contains('\\'))
                throw new InvalidFileException(Loc.S("Недопустимый путь внутри файла."), n);
            // Sums the declared uncompressed lengths and throws as soon as the running total
            // passes maxTotal: with a limit of 100 and entries of 60 and 50, the second entry
            // throws.
            total += e.Length;
            if (total > maxTotal)
                throw new InvalidFileException(Loc.S("Содержимое файла слишком велико."));
        }
    }
}

/// Actual magic bytes of an accepted image; the declared type is not trusted.
public static class ImageSniffer
{
    /// <summary>
    /// Compares the leading bytes with fixed signatures in this order, each guarded by a minimum
    /// length so a short span is never indexed out of range; the last check tests bytes 0–3 and
    /// 8–11 together. Returns null when nothing matches.
    /// </summary>
    public static (string Mime, string Ext)? Detect(ReadOnlySpan<byte> b)
        => b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
            ? ("image/png", "png")
            : b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF
                ? ("image/jpeg", "jpg")
                : b.Length >= 6 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38
                    ? ("image/gif", "gif")
                    : b.Length >= 2 && b[0] == 0x42 && b[1] == 0x4D
                        ? ("image/bmp", "bmp")
                        : b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
                          && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50
                            ? ("image/webp", "webp")
                            : null;
}

/// One retained working-version snapshot.
public class VersionSnapshot
{
    /// <summary>
    /// Assigned by SaveVersion as the highest existing number plus one.
    /// </summary>
    public int No { get; set; }
    public DateTime At { get; set; } = DateTime.UtcNow;
    public string Note { get; set; } = "";
    public string Json { get; set; } = "";   // full project JSON
    /// <summary>
    /// Question count at the time of the snapshot, kept so a list can show it without parsing Json.
    /// </summary>
    public int Questions { get; set; }
}

/// A .tmproj project file: working state + publications + linked resources.
public class ProjectFile
{
    public string? Path { get; set; }
    public Project Project { get; set; } = new();
    /// media id -> bytes.
    public Dictionary<string, byte[]> MediaData { get; } = new();
    public List<Publication> Publications { get; } = new();
    public List<VersionSnapshot> Versions { get; } = new();

    public static ProjectFile NewTest(string? title = null) => new()
    {
        Project = new Project { Title = title ?? Loc.S("Новый тест") }
    };

    /// Attach an image resource; returns its id (also used as the media filename).
    /// content-addressed: the same image added twice is stored once.
    public MediaRef AddMedia(byte[] data, string name)
    {
        // Checks run in order: empty input, size limit, then the real image type from the bytes;
        // the declared name never decides the type.
        if (data.Length == 0) throw new InvalidFileException(Loc.S("Файл пустой."), name);
        if (data.Length > Limits.MaxMediaBytes)
            throw new InvalidFileException(Loc.F("Изображение больше {0} МБ.", 10L), name);
        var (mime, _) = ImageSniffer.Detect(data)
            ?? throw new InvalidFileException(Loc.S("Допустимы только изображения PNG, JPEG, GIF, BMP, WebP."), name);
        var sha = Ids.Sha256Hex(data);
        // The id is "m" plus the first 14 hex digits of the SHA-256, so identical bytes always get
        // the same id, which is also the entry name under media/.
        var id = "m" + sha[..14];
        // Content-addressed dedupe: the same bytes can be referenced by many questions
        // (and by publication snapshots) but are stored once.
        var existing = Project.Media.FirstOrDefault(m => m.Id == id);
        // The existing MediaRef keeps its first name; the bytes are stored again so MediaData has
        // them even if only the reference was present.
        if (existing != null) { MediaData[id] = data; return existing; }
        // GetFileName drops any directory part of the given name.
        var m = new MediaRef { Id = id, Name = System.IO.Path.GetFileName(name), Mime = mime, Size = data.Length, Sha256 = sha };
        Project.Media.Add(m);
        MediaData[id] = data;
        return m;
    }

    /// <summary>
    /// Null for a null id or for an id with no bytes loaded.
    /// </summary>
    public byte[]? GetMedia(string? id) => id != null && MediaData.TryGetValue(id, out var d) ? d : null;

    public VersionSnapshot SaveVersion(string note)
    {
        // Numbering continues from the highest No, so after trimming leaves versions 3–62, the
        // next one is 63.
        var snap = new VersionSnapshot
        {
            No = (Versions.Count == 0 ? 0 : Versions.Max(x => x.No)) + 1,
            At = DateTime.UtcNow,
            Note = note,
            Json = Json.Ser(Project, false),
            Questions = Project.Questions.Count
        };
        // After adding, the oldest entries are removed from the front until at most 60 remain;
        // this relies on ascending No order, which Load restores by sorting.
        Versions.Add(snap);
        while (Versions.Count > 60) Versions.RemoveAt(0);
        return snap;
    }

    public void RestoreVersion(VersionSnapshot v)
    {
        // The current state is saved as a version first, so the rollback itself can be undone;
        // this save can trim the oldest snapshot, but v is already held.
        SaveVersion(Loc.S("Перед откатом к версии ") + v.No);
        var restored = Json.De<Project>(v.Json)!;
        restored.Id = Project.Id;                 // keep the project identity
        restored.Revision = Project.Revision;     // and its publication revision counter
        Project = restored;
    }

    /// Freeze a publication: review snapshot + revision + version bookkeeping.
    public Publication Publish(string notes)
    {
        // The snapshot carries the new revision; the working project follows it.
        var snapshot = Json.Clone(Project);
        // The copy gets the bumped revision and the working project follows: revision 4 becomes 5
        // in both.
        snapshot.Revision++;
        Project.Revision = snapshot.Revision;
        // Publication numbers run separately from version snapshot numbers.
        var verNo = (Publications.Count == 0 ? 0 : Publications.Max(x => x.VersionNo)) + 1;
        var pub = new Publication
        {
            ProjectId = Project.Id,
            VersionNo = verNo,
            Title = Project.Title,
            Notes = notes,
            CreatedAt = DateTime.UtcNow,
            Project = snapshot
        };
        // FindPublication and PackageIO.Read compare against this hash.
        pub.Hash = StudentView.ComputeHash(snapshot);
        Publications.Add(pub);
        // The snapshot is taken after the revision bump, so it records the published revision.
        SaveVersion(Loc.F("Публикация v{0}", verNo) + (string.IsNullOrWhiteSpace(notes) ? "" : ": " + notes));
        return pub;
    }

    public Publication? FindPublication(string hash) => Publications.FirstOrDefault(p => p.Hash == hash);

    /// Media needed by a publication = its snapshot's media that we hold.
    public IReadOnlyDictionary<string, byte[]> MediaFor(Publication pub)
        => pub.Project.Media.Where(m => MediaData.ContainsKey(m.Id)).ToDictionary(m => m.Id, m => MediaData[m.Id]);

    /// Save: write to .tmp, then move over.
    public void Save(string? path = null)
    {
        // An explicit path wins, then the stored Path; if neither is set, this throws before
        // anything is written.
        path ??= Path ?? throw new InvalidOperationException(Loc.S("Не задан путь файла."));
        Project.UpdatedAt = DateTime.UtcNow;
        var tmp = path + ".tmp";
        // Persist only media still referenced by the working project or a
        // publication snapshot.
        var referenced = new HashSet<string>(Project.Media.Select(m => m.Id));
        foreach (var p in Publications)
            foreach (var m in p.Project.Media)
                referenced.Add(m.Id);
        // The zip must be disposed before the move, because its central directory is written on
        // dispose.
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // Load does not require meta.json.
            Add(zip, "meta.json",
                Json.SerBytes(new { format = "tmproj", version = 1, app = "Testograf", updatedAt = DateTime.UtcNow }));
            Add(zip, "project.json", Json.SerBytes(Project));
            // Every referenced id that has bytes is written, stored uncompressed.
            foreach (var (id, bytes) in MediaData.Where(k => referenced.Contains(k.Key)))
                Add(zip, "media/" + id, bytes, CompressionLevel.NoCompression);  // PNG already compressed
            foreach (var p in Publications)
                Add(zip, $"publications/v{p.VersionNo}.json", Json.SerBytes(p));
            foreach (var v in Versions)
                Add(zip, $"versions/{v.No}.json", Json.SerBytes(v));
        }
        // The overwrite move replaces the target in one step; if writing throws, the target is
        // left as it was.
        File.Move(tmp, path, true);
        // Path changes only after a successful move.
        Path = path;
    }

    public static ProjectFile Load(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new InvalidFileException(Loc.S("Файл не найден."), path);
        // The file size is checked before opening, and CheckArchive then bounds the decompressed
        // total with the same limit.
        if (info.Length > Limits.MaxProjectBytes) throw new InvalidFileException(Loc.S("Файл проекта слишком большой."), path);
        try
        {
            using var zip = ZipFile.OpenRead(path);
            Zip.CheckArchive(zip, Limits.MaxProjectBytes);
            var pf = new ProjectFile { Path = path };
            zip.GetEntry("meta.json"); // may be missing in old files - not fatal
            var proj = zip.GetEntry("project.json")
                       ?? throw new InvalidFileException(Loc.S("Это не файл проекта: нет project.json."), path);
            pf.Project = Json.De<Project>(Zip.Read(proj))
                         ?? throw new InvalidFileException(Loc.S("project.json повреждён."), path);
            // Only schema 1 or lower is accepted.
            if (pf.Project.SchemaVersion > 1)
                throw new InvalidFileException(
                    Loc.F("Проект создан более новой версией программы (схема {0}). " +
                    "Обновите программу.", pf.Project.SchemaVersion), path);
            foreach (var e in zip.Entries)
            {
                // e.Name is the last path segment, so the bare "media/" directory entry is
                // skipped; these bytes are not re-sniffed or re-hashed here.
                if (e.FullName.StartsWith("media/") && e.Name.Length > 0)
                {
                    pf.MediaData[e.Name] = Zip.Read(e);
                }
                else if (e.FullName.StartsWith("publications/") && e.Name.EndsWith(".json"))
                {
                    var p = Json.De<Publication>(Zip.Read(e));
                    if (p != null) // an empty piece is skipped instead of failing the load
                        pf.Publications.Add(p);
                }
                else if (e.FullName.StartsWith("versions/") && e.Name.EndsWith(".json"))
                {
                    var v = Json.De<VersionSnapshot>(Zip.Read(e));
                    if (v != null)              // an empty piece is skipped the same way
                        pf.Versions.Add(v);
                }
            }
            // Entry order in the zip is not relied on; SaveVersion's trimming needs the versions
            // in ascending order.
            pf.Publications.Sort((a, b) => a.VersionNo.CompareTo(b.VersionNo));
            pf.Versions.Sort((a, b) => a.No.CompareTo(b.No));
            return pf;
        }
        catch (InvalidDataException ex)
        {
            // Zip format errors and JSON errors both reach callers as InvalidFileException.
            throw new InvalidFileException(Loc.S("Файл повреждён или это не проект: ") + ex.Message, path);
        }
        catch (JsonException ex)
        {
            throw new InvalidFileException(Loc.S("Содержимое файла повреждено: ") + ex.Message, path);
        }
    }

    private static void Add(ZipArchive zip, string name, byte[] data, CompressionLevel lvl = CompressionLevel.Optimal)
    {
        var e = zip.CreateEntry(name, lvl);
        using var s = e.Open();
        s.Write(data, 0, data.Length);
    }
}

/// Settings of the single-file application that will run the test.
public class ExeConfig
{
    /// <summary>
    /// Each new config gets a fresh ExportId and SealKey from Ids.Long().
    /// </summary>
    public string ExportId { get; set; } = Ids.Long();
    public string Kind { get; set; } = "practice"; // practice | diagnostic | final | exam | survey
    public string Title { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int? DurationMinutes { get; set; }
    /// <summary>
    /// 0 means unlimited.
    /// </summary>
    public int MaxAttempts { get; set; } = 1;           // 0 = unlimited
    public bool RequireName { get; set; } = true;
    public bool RequireCode { get; set; }
    public bool AllowNickname { get; set; }
    public bool Anonymous { get; set; }
    public bool ShowResultImmediately { get; set; } = true;
    public double? PassPercent { get; set; }
    public string SealKey { get; set; } = Ids.Long();   // integrity check
    public string Feedback { get; set; } = "immediate"; // immediate | score | score_answers | none
    public string? ServerUrl { get; set; }              // proctor-server base URL
    public string? SessionCode { get; set; }            // session code enforced for this proctored test
    public bool AllowRetry { get; set; } = true;        // let the student see errors and retry
    public string? InviteToken { get; set; }            // proctor-server invite token this export consumes
    public string? ServerName { get; set; }             // display name of the server, for the student's banner
    public string? Notice { get; set; }                 // optional short banner shown at the top of the test
    public bool AiGuard { get; set; }

    /// URL the finished attempt is uploaded to; null when absent.
    public string? UploadUrl { get; set; }

    /// Human-enterable fallback for the upload; null when absent.
    public string? UploadCode { get; set; }
}

/// What a teacher can put into one self-contained test exe.
public class ExePayload
{
    public ExeConfig Config { get; set; } = new();
    public Publication Publication { get; set; } = new();
    /// <summary>
    /// Media id to bytes, filled by PackageIO.Read only after each entry passes its checks.
    /// </summary>
    public Dictionary<string, byte[]> Media { get; set; } = new();
}

/// Publication package (.tmpub): publication.json + media/ (+ exe.json for a case).
public static class PackageIO
{
    public static byte[] Write(Publication pub, IReadOnlyDictionary<string, byte[]> media, ExeConfig? cfg = null)
    {
        using var ms = new MemoryStream();
        // The true argument leaves the MemoryStream open, so ToArray still works after the zip is
        // disposed and flushed.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            Add("manifest.json",
                Json.SerBytes(new { format = "tmpub", version = 1, hash = pub.Hash, studentView = pub.StudentView, version_no = pub.VersionNo }));
            Add("publication.json", Json.SerBytes(pub));
            if (cfg != null) Add("exe.json", Json.SerBytes(cfg));
            // Only media listed in the publication snapshot are written, and an id missing from
            // the dictionary is skipped without error.
            foreach (var m in pub.Project.Media)
                if (media.TryGetValue(m.Id, out var d)) Add("media/" + m.Id, d, CompressionLevel.NoCompression);

            // Local helper bound to this zip; same as ProjectFile.Add.
            void Add(string n, byte[] d, CompressionLevel l = CompressionLevel.Optimal)
            {
                var e = zip.CreateEntry(n, l);
                using var s = e.Open();
                s.Write(d, 0, d.Length);
            }
        }
        return ms.ToArray();
    }

    public static ExePayload Read(byte[] data)
    {
        // The raw package size is checked before any decompression.
        if (data.Length > Limits.MaxPackageBytes)
            throw new InvalidFileException(Loc.S("Пакет слишком большой."));
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            Zip.CheckArchive(zip, Limits.MaxPackageBytes);
            // The manifest must exist but its contents are not read.
            if (zip.GetEntry("manifest.json") == null)
                throw new InvalidFileException(Loc.S("Нет manifest.json — это не пакет публикации."));
            var pub = Json.De<Publication>(Zip.Read(
                          zip.GetEntry("publication.json") ?? throw new InvalidFileException(Loc.S("Нет publication.json.")))
                      ) ?? throw new InvalidFileException(Loc.S("publication.json повреждён."));
            if (pub.Project.SchemaVersion > 1)
                throw new InvalidFileException(Loc.F("Публикация создана более новой версией (схема {0}).",
                    pub.Project.SchemaVersion));
            var payload = new ExePayload { Publication = pub };
            var cfge = zip.GetEntry("exe.json");
            // Without exe.json the default ExeConfig from ExePayload stays; a JSON null also
            // yields a default one.
            if (cfge != null) payload.Config = Json.De<ExeConfig>(Zip.Read(cfge)) ?? new ExeConfig();
            foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("media/") && e.Name.Length > 0))
            {
                // Names must be 1–40 letters, digits or underscores, which "m" plus 14 hex digits
                // satisfies.
                if (!System.Text.RegularExpressions.Regex.IsMatch(e.Name, "^[A-Za-z0-9_]{1,40}$"))
                    throw new InvalidFileException(Loc.S("Недопустимое имя ресурса."), e.FullName);
                // The declared length is checked before the entry is read into memory.
                if (e.Length > Limits.MaxMediaBytes)
                    throw new InvalidFileException(Loc.S("Ресурс слишком большой."), e.FullName);
                var bytes = Zip.Read(e);
                if (ImageSniffer.Detect(bytes) == null)
                    throw new InvalidFileException(Loc.S("Ресурс не является допустимым изображением."), e.FullName);
                var expected = pub.Project.Media.FirstOrDefault(m => m.Id == e.Name);
                // Each resource must be listed in the publication's media and match its SHA-256,
                // compared case-insensitively.
                if (expected == null || !string.Equals(expected.Sha256, Ids.Sha256Hex(bytes), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidFileException(Loc.S("Контрольная сумма ресурса не совпала — пакет повреждён."), e.FullName);
                payload.Media[e.Name] = bytes;
            }
            // The publication hash is checked only when StudentView is false.
            if (!pub.StudentView && StudentView.ComputeHash(pub.Project) != pub.Hash)
                throw new InvalidFileException(Loc.S("Контрольная сумма публикации не совпала — пакет повреждён."));
            return payload;
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidFileException(Loc.S("Файл повреждён: ") + ex.Message);
        }
        catch (JsonException ex)
        {
            throw new InvalidFileException(Loc.S("Содержимое повреждено: ") + ex.Message);
        }
    }
}
