/*
 * Runs one test attempt. AttemptState holds the data that gets persisted, and PlaySession wraps it
 * with the publication and media. The constructor resolves each variant item to its question,
 * skipping ids the project lacks, and this builds the Items list that navigation indexes. Each
 * answer change goes first through Edit, which rejects finished attempts, stamps the sequence
 * number and marks the question pending. It then goes through Touch, which sets the save status,
 * calls Persist and raises Changed. Scoring through Scorer happens only when the publication
 * carries the key. BuildResult packages and seals the finished attempt.
 */
using Selrelia.Core.Engine;
using Selrelia.Core.IO;
using Selrelia.Core.Model;

namespace Selrelia.Core.Play;

/// <summary>Mutable state of one attempt. Lives in RAM; it is persisted on every change.</summary>
public class AttemptState
{
    /// <summary>
    /// A 32-hex-character id, fixed for the life of the attempt.
    /// </summary>
    public string AttemptId { get; set; } = Ids.Long();
    public string Mode { get; set; } = "practice";
    public string PublicationHash { get; set; } = "";
    public string ExportId { get; set; } = "";
    public int AttemptNumber { get; set; } = 1;
    public Variant Variant { get; set; } = new();
    /// <summary>
    /// Keyed by question id. Edit creates an entry on the first change to a question.
    /// </summary>
    public Dictionary<string, AnswerData> Answers { get; set; } = new();
    public HashSet<string> Flagged { get; set; } = new();
    public HashSet<string> Checked { get; set; } = new();
    /// <summary>
    /// Kept in first-visit order. GoTo adds an id only if it is absent.
    /// </summary>
    public List<string> Visited { get; set; } = new();
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? DeadlineAt { get; set; }
    /// <summary>"active" / "submitted"</summary>
    public string State { get; set; } = "active";
    public DateTime? SubmittedAt { get; set; }
    public string? EndReason { get; set; }
    /// <summary>
    /// Indexes PlaySession.Items, not Variant.Items. The two differ when some question ids could
    /// not be resolved.
    /// </summary>
    public int Index { get; set; }
    public ParticipantInfo Participant { get; set; } = new();
    /// <summary>
    /// Raised by one on every Edit and ClearAnswer. Each answer keeps the value from its last
    /// change, so a larger Seq means a more recent change.
    /// </summary>
    public long Seq { get; set; }
    public long ServerRev { get; set; }
    public string? ResultId { get; set; }
    public List<AttachmentRef> Attachments { get; set; } = new();
    public bool Retry { get; set; }
    public string? ClientKey { get; set; }
    /// <summary>
    /// Edit and ClearAnswer add ids here. Nothing in this class removes them.
    /// </summary>
    public HashSet<string> PendingQuestions { get; set; } = new();
    /// <summary>
    /// Holds ids of attachments added with AddAttachment. RemoveAttachment removes the id again.
    /// </summary>
    public HashSet<string> PendingUploads { get; set; } = new();
    public HashSet<string> ModuleDone { get; set; } = new();
}

public class PlayItem
{
    /// <summary>
    /// Index is the item's position in Items, counted after unresolved questions are skipped.
    /// </summary>
    public required Question Q { get; init; }
    public required VariantItem V { get; init; }
    public required int Index { get; init; }
}

public sealed class PlaySession
{
    public Publication Pub { get; }
    public IReadOnlyDictionary<string, byte[]> Media { get; }
    public AttemptState S { get; }

    public List<PlayItem> Items { get; } = new();
    public Dictionary<string, byte[]> AttachmentData { get; } = new();
    /// <summary>
    /// A student-view publication has no key, so Check, GradeLocal, Immediate and the score in
    /// BuildResult are all turned off.
    /// </summary>
    public bool HasKey => !Pub.StudentView;
    public bool Preview { get; set; }
    /// <summary>
    /// With "free", any item can be reached. Any other value allows moving only to the current item
    /// or later ones.
    /// </summary>
    public string Navigation { get; set; } = "free";

    public SaveStatus Status { get; private set; }
    public string StatusDetail { get; private set; } = "";
    /// <summary>
    /// Added to local UTC time in Remaining and TimeIsUp, so a skew of +1 minute makes the deadline
    /// arrive one minute earlier.
    /// </summary>
    public TimeSpan ClockSkew { get; set; } = TimeSpan.Zero;
    public string Feedback { get; set; } = "immediate";
    /// <summary>
    /// Called with the state on each Touch outside preview, and again on MarkSubmitted.
    /// </summary>
    public Action<AttemptState>? Persist { get; set; }
    public event Action? Changed;

    /// <summary>
    /// If a variant has 5 items and the third question is missing from the project, Items gets 4
    /// entries with Index 0 to 3. A saved Index of 4 or more is then reset to 0.
    /// </summary>
    public PlaySession(Publication pub, IReadOnlyDictionary<string, byte[]> media, AttemptState state)
    {
        Pub = pub; Media = media; S = state;
        int i = 0;
        foreach (var vi in state.Variant.Items)
        {
            var q = pub.Project.Q(vi.QuestionId);
            if (q != null) Items.Add(new PlayItem { Q = q, V = vi, Index = i++ });
        }
        if (S.Index >= Items.Count) S.Index = 0;
    }

    /// <summary>A new attempt of this authoritative publication.</summary>
    public static PlaySession StartNew(Publication pub, IReadOnlyDictionary<string, byte[]> media, string mode,
        ParticipantInfo who, int? durationMinutes = null, string? exportId = null, int attemptNumber = 1)
    {
        // The same random seed is passed as both the set seed and the order seed.
        string seed = Ids.Long();
        var variant = VariantBuilder.Build(pub, seed, seed);
        var st = new AttemptState
        {
            Mode = mode, PublicationHash = pub.Hash, Variant = variant, Participant = who,
            ExportId = exportId ?? "", AttemptNumber = attemptNumber, StartedAt = DateTime.UtcNow,
        };
        // For example, a start at 10:00 UTC with 45 minutes gives a deadline of 10:45 UTC.
        if (durationMinutes.HasValue) st.DeadlineAt = st.StartedAt.AddMinutes(durationMinutes.Value);
        return new PlaySession(pub, media, st);
    }

    /// <summary>Retry over failed questions: fixed subset from the full publication.</summary>
    public static PlaySession StartRetry(Publication fullPub, IReadOnlyDictionary<string, byte[]> media,
        IEnumerable<string> questionIds, ParticipantInfo who)
    {
        string seed = Ids.Long();
        // Questions keep the order of questionIds, and unknown ids are dropped. Only option order
        // is randomised by the seed.
        var variant = new Variant { SetSeed = seed, OrderSeed = seed };
        foreach (var id in questionIds)
        {
            var q = fullPub.Project.Q(id);
            if (q != null) variant.Items.Add(new VariantItem { QuestionId = id, Options = VariantBuilder.OrderOptions(fullPub, q, true, seed) });
        }
        variant.SetId = "retry";
        // A retry is always practice mode, with no deadline and an empty ExportId.
        var st = new AttemptState { Mode = "practice", PublicationHash = fullPub.Hash, Variant = variant, Participant = who, Retry = true };
        return new PlaySession(fullPub, media, st);
    }

    public int Count => Items.Count;
    /// <summary>
    /// Clamps a stale index into range. With zero items Math.Clamp gets a minimum of 0 above a
    /// maximum of -1 and throws, so this needs at least one item.
    /// </summary>
    public PlayItem Current => Items[Math.Clamp(S.Index, 0, Items.Count - 1)];
    public bool Finished => S.State == "submitted";

    public AnswerData? Answer(string qid) => S.Answers.GetValueOrDefault(qid);
    /// <summary>
    /// A missing entry and an entry whose IsEmpty is true both count as unanswered.
    /// </summary>
    public bool IsAnswered(string qid) => S.Answers.TryGetValue(qid, out var a) && !a.IsEmpty;
    public int AnsweredCount => Items.Count(i => IsAnswered(i.Q.Id));
    public IEnumerable<PlayItem> Unanswered => Items.Where(i => !IsAnswered(i.Q.Id));
    public IEnumerable<PlayItem> FlaggedItems => Items.Where(i => S.Flagged.Contains(i.Q.Id));

    /// <summary>Feedback is shown during the attempt only if authorised and NOT control (symmetry between students).</summary>
    public bool Immediate => HasKey && S.Mode != "control" && Feedback == "immediate";

    public TimeSpan? Remaining
    {
        get
        {
            // Returns null when there is no deadline.
            if (S.DeadlineAt is not { } d) return null;
            // With a deadline of 10:45, local time 10:40 and a skew of +1 minute, this gives 4
            // minutes. Once past the deadline the result stays at zero instead of going negative.
            var r = d - (DateTime.UtcNow + ClockSkew);
            return r < TimeSpan.Zero ? TimeSpan.Zero : r;
        }
    }
    /// <summary>
    /// Uses &gt;=, so time is up exactly at the deadline, when Remaining is also zero.
    /// </summary>
    public bool TimeIsUp => S.DeadlineAt != null && (DateTime.UtcNow + ClockSkew) >= S.DeadlineAt.Value;

    private void Touch(bool pending = false)
    {
        // Preview sessions only notify listeners. Their status is left unchanged and nothing is
        // persisted.
        if (Preview) { Changed?.Invoke(); return; }
        // In network mode an Offline status stays Offline, and any other status becomes
        // PendingSync until a caller reports the sync through SetStatus. Other modes count as
        // saved at once.
        if (S.Mode == "network") Status = Status == SaveStatus.Offline ? SaveStatus.Offline : SaveStatus.PendingSync;
        else Status = SaveStatus.Saved;
        // Only IOException is turned into an Error status with its message. Other exceptions from
        // Persist propagate to the caller.
        try { Persist?.Invoke(S); }
        catch (IOException ex) { Status = SaveStatus.Error; StatusDetail = Loc.S("Не удалось сохранить на диск: ") + ex.Message; }
        Changed?.Invoke();
    }

    public void SetStatus(SaveStatus st, string detail = "") { Status = st; StatusDetail = detail; Changed?.Invoke(); }

    // ---- answer mutations ----
    private AnswerData Edit(string qid)
    {
        // Every answer mutation fails once the attempt has been submitted.
        if (Finished) throw new InvalidOperationException(Loc.S("Попытка уже сдана."));
        if (!S.Answers.TryGetValue(qid, out var a)) S.Answers[qid] = a = new AnswerData { QuestionId = qid };
        // Seq is raised before the caller changes anything, so even an edit that makes no change
        // counts as the latest.
        a.Seq = ++S.Seq; a.At = DateTime.UtcNow;
        // Any edit undoes an earlier Skip.
        a.Skipped = false;
        S.PendingQuestions.Add(qid);
        return a;
    }

    public void SetChoice(string qid, string optionId, bool selected, bool single)
    {
        var a = Edit(qid);
        a.Choices ??= new();
        // In single mode, selecting replaces the list with just this option, and deselecting
        // empties it whatever was chosen. For example, with ["b"] selected, deselecting "a" still
        // leaves [].
        if (single) a.Choices = selected ? new() { optionId } : new();
        else if (selected) { if (!a.Choices.Contains(optionId)) a.Choices.Add(optionId); }
        else a.Choices.Remove(optionId);
        Touch();
    }

    public void SetText(string qid, string text) { Edit(qid).Text = text; Touch(); }
    /// <summary>
    /// Stores a copy, so the caller's later changes to its list do not reach the saved answer.
    /// </summary>
    public void SetOrder(string qid, List<string> order) { Edit(qid).Order = order.ToList(); Touch(); }
    public void SetMatch(string qid, string left, string? right)
    {
        var a = Edit(qid); a.Matches ??= new();
        // A null right side removes the pairing for that left item.
        if (right == null) a.Matches.Remove(left); else a.Matches[left] = right;
        Touch();
    }
    /// <summary>Single click-point for area selection (x,y in 0..1).</summary>
    public void SetPoint(string qid, double x, double y)
    {
        var a = Edit(qid);
        // Coordinates outside 0..1 are clamped, so 1.2 becomes 1 and -0.1 becomes 0.
        a.X = Math.Clamp(x, 0, 1); a.Y = Math.Clamp(y, 0, 1);
        Touch();
    }
    /// <summary>Sets the pin with the given index (0-based); earlier slots are filled by nulls.</summary>
    public void SetPin(string qid, int index, int count, double? x, double? y)
    {
        // An out-of-range index is ignored before Edit, so Seq is not raised and nothing is
        // persisted.
        if (index < 0 || index >= count) return;
        var a = Edit(qid);
        a.Pins ??= new();
        while (a.Pins.Count < count) a.Pins.Add(null);
        a.Pins[index] = x.HasValue && y.HasValue ? new PinPoint { X = Math.Clamp(x.Value, 0, 1), Y = Math.Clamp(y.Value, 0, 1) } : null;
        // When no slot holds a pin the list is dropped, so clearing the last pin leaves Pins null.
        if (a.Pins.All(p => p == null)) a.Pins = null;
        Touch();
    }
    public void Skip(string qid)
    {
        var a = Edit(qid); a.Skipped = true;
        // Every answer field is cleared except Attachments, which are kept.
        a.Choices = null; a.Text = null; a.Order = null; a.Matches = null; a.X = null; a.Y = null; a.Pins = null;
        Touch();
    }
    public void ClearAnswer(string qid)
    {
        if (Finished) throw new InvalidOperationException(Loc.S("Попытка уже сдана."));
        S.Answers.Remove(qid); S.PendingQuestions.Add(qid);
        // The new entry holds only the id and a fresh Seq, so the clear is recorded as the latest
        // change to that question.
        S.Answers[qid] = new AnswerData { QuestionId = qid, Seq = ++S.Seq };
        Touch();
    }
    public void ToggleFlag(string qid) { if (!S.Flagged.Remove(qid)) S.Flagged.Add(qid); Touch(); }
    /// <summary>Marks an ordering as "touched" by storing the given order.</summary>
    public void MarkOrderTouched(string qid, List<string> order) => SetOrder(qid, order);

    public AttachmentRef AddAttachment(string qid, byte[] data, string name)
    {
        if (Finished) throw new InvalidOperationException(Loc.S("Попытка уже сдана."));
        // Checks run in order: attempt not submitted, question exists, file not empty, file within
        // the size limit, file a recognised image, then the per-question count.
        var q = Pub.Project.Q(qid) ?? throw new ArgumentException(Loc.S("Нет такого вопроса."));
        if (data.Length == 0) throw new InvalidFileException(Loc.S("Файл пустой."));
        if (data.Length > Limits.MaxMediaBytes) throw new InvalidFileException(Loc.F("Файл больше {0} МБ.", 10L));
        var sn = ImageSniffer.Detect(data) ?? throw new InvalidFileException(Loc.S("Допустимы только изображения PNG, JPEG, GIF, BMP, WebP."));
        // Allows at least one file even when MaxAttachments is zero or negative.
        if (S.Attachments.Count(a => a.QuestionId == qid) >= Math.Max(1, q.MaxAttachments))
            throw new InvalidFileException(Loc.F("К этому заданию можно приложить не более {0} файл(ов).", Math.Max(1, q.MaxAttachments)));
        var a = new AttachmentRef
        {
            Id = Ids.New(), QuestionId = qid, Name = string.IsNullOrWhiteSpace(name) ? "screenshot." + sn.Ext : Path.GetFileName(name),
            Mime = sn.Mime, Size = data.Length, Sha256 = Ids.Sha256Hex(data),
        };
        // The bytes stay in memory on the session. The persisted state keeps only the reference,
        // which is listed as pending upload.
        AttachmentData[a.Id] = data;
        S.Attachments.Add(a);
        S.PendingUploads.Add(a.Id);
        var an = Edit(qid); an.Attachments ??= new(); an.Attachments.Add(a.Id);
        Touch();
        return a;
    }
    public void RemoveAttachment(string qid, string attId)
    {
        if (Finished) throw new InvalidOperationException(Loc.S("Попытка уже сдана."));
        // Removes the attachment by id whatever question it belongs to. The answer is still
        // edited, which raises Seq.
        S.Attachments.RemoveAll(a => a.Id == attId);
        AttachmentData.Remove(attId);
        S.PendingUploads.Remove(attId);
        var a = Edit(qid);
        a.Attachments?.Remove(attId);
        Touch();
    }

    // ---- navigation ----
    public bool CanGoBack => Navigation == "free" && S.Index > 0;
    /// <summary>
    /// Outside free navigation, only the current index or a later one is allowed.
    /// </summary>
    public bool CanGoTo(int i) => i >= 0 && i < Items.Count && (Navigation == "free" || i >= S.Index);
    public void GoTo(int i)
    {
        if (!CanGoTo(i)) return;
        S.Index = i;
        var qid = Items[i].Q.Id;
        if (!S.Visited.Contains(qid)) S.Visited.Add(qid);
        Touch();
    }
    /// <summary>
    /// Does nothing on the last item.
    /// </summary>
    public void Next() { if (S.Index < Items.Count - 1) GoTo(S.Index + 1); }
    public void Prev() { if (CanGoBack) GoTo(S.Index - 1); }
    public int? NextUnanswered()
    {
        for (int k = 1; k <= Items.Count; k++)
        {
            // Starts after the current item and wraps around, checking the current item last. With
            // 5 items and Index 3, the order is 4, 0, 1, 2, 3. If every item is answered, or there
            // are no items, the result is null.
            int i = (S.Index + k) % Items.Count;
            if (!IsAnswered(Items[i].Q.Id)) return i;
        }
        return null;
    }

    /// <summary>Live check of a specific question (authorised only). Remembered in the state for review.</summary>
    public QuestionResult? Check(string qid)
    {
        if (!HasKey) return null;
        var q = Pub.Project.Q(qid); if (q == null) return null;
        // The question is recorded as checked and persisted before scoring, even when the answer
        // is empty.
        S.Checked.Add(qid); Touch();
        return Scorer.ScoreQuestion(Pub, q, Answer(qid), null);
    }
    public bool IsChecked(string qid) => S.Checked.Contains(qid);

    /// <summary>
    /// Grades the whole variant against the current answers. It returns null without the key.
    /// </summary>
    public GradeResult? GradeLocal() => HasKey ? Scorer.Grade(Pub, S.Variant, S.Answers, null) : null;

    public void MarkSubmitted(string reason = "submitted")
    {
        // A second call does nothing, so the first submit time and reason are kept.
        if (Finished) return;
        S.State = "submitted"; S.SubmittedAt = DateTime.UtcNow; S.EndReason = reason;
        Status = SaveStatus.Submitted;
        // Any exception from Persist is swallowed here, while Touch catches only IOException.
        try { Persist?.Invoke(S); } catch { /* don't lose the fact of submission due to disk issues */ }
        Changed?.Invoke();
    }

    /// <summary>Build and seal the student's result package.</summary>
    public (ResultPackage pkg, Dictionary<string, byte[]> attachData) BuildResult(string? sealKey)
    {
        // The ResultId is generated once and stored in the state, so repeated builds reuse it. Any
        // mode other than "control", including "network", is labelled practice. The duration is
        // cut to whole seconds. The answer and attachment collections are new copies, but the
        // AnswerData objects are shared with the state.
        var pkg = new ResultPackage
        {
            ResultId = S.ResultId ??= Ids.Long(), AttemptId = S.AttemptId, ExportId = S.ExportId,
            ProjectId = Pub.ProjectId, PublicationHash = Pub.Hash, VersionNo = Pub.VersionNo, Title = Pub.Title,
            Mode = S.Mode == "control" ? "control" : "practice", Participant = S.Participant,
            AttemptNumber = S.AttemptNumber, StartedAt = S.StartedAt,
            SubmittedAt = S.SubmittedAt ?? DateTime.UtcNow, DurationSec = (int)((S.SubmittedAt ?? DateTime.UtcNow) - S.StartedAt).TotalSeconds,
            State = S.EndReason == "expired" ? "expired" : "submitted",
            Variant = S.Variant, Answers = S.Answers.ToDictionary(k => k.Key, k => k.Value),
            Attachments = S.Attachments.ToList(),
        };
        // Control results carry no score, and neither do results from a session without the key.
        if (S.Mode != "control" && HasKey) { var g = GradeLocal()!; pkg.Earned = g.Earned; pkg.Max = g.Max; }
        // The seal is computed last, after every field, including the score, has been set.
        pkg.Seal = pkg.ComputeSeal(sealKey);
        // The attachment bytes are returned in a new dictionary that holds the same arrays.
        return (pkg, AttachmentData.ToDictionary(k => k.Key, k => k.Value));
    }

    // ---- display helpers ----
    public byte[]? MediaBytes(string? id) => id != null && Media.TryGetValue(id, out var b) ? b : null;
    public CaseBlock? CaseOf(Question q) => string.IsNullOrEmpty(q.CaseId) ? null : Pub.Project.Cases.FirstOrDefault(c => c.Id == q.CaseId);
    public Choice? ChoiceById(Question q, string id) => q.Choices.FirstOrDefault(c => c.Id == id);
    public string OrderItemText(Question q, string id) => q.Choices.FirstOrDefault(c => c.Id == id)?.Text ?? "";
    /// <summary>
    /// An id with no match yields a default tuple whose null text becomes "".
    /// </summary>
    public string RightText(Question q, string id) => StudentView.RightItems(Pub, q).FirstOrDefault(x => x.id == id).text ?? "";

    /// <summary>
    /// One hour, 5 minutes and 3 seconds is formatted as "1:05:03". Four minutes and 7 seconds is
    /// formatted as "04:07".
    /// </summary>
    public static string Fmt(TimeSpan t) => t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes:00}:{t.Seconds:00}";
}
