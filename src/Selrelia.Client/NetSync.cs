using Selrelia.Core.Model;
using Selrelia.Core.Play;
using Selrelia.Core.Protocol;

namespace Selrelia.Client;

/// <summary>
/// Pushes local progress up and adopts the server's decision.
/// </summary>
public sealed class NetSync
{
    private readonly TmClient _c;
    private readonly PlaySession _s;

    /// <summary>The lease deadline the server sent with the latest save.</summary>
    public DateTime? LeaseUntil { get; set; }

    /// <summary>Why the attempt ended, for the screen.</summary>
    public string? ClosedReason { get; private set; }

    /// <summary>Binds the connection to an open session.</summary>
    public NetSync(TmClient c, PlaySession s) { _c = c; _s = s; }

    /// <summary>
    /// True when nothing is left to push; false when the server closed
    /// the attempt or the push should be retried.
    /// </summary>
    public async Task<bool> PushAsync()
    {
        if (_s.Finished) return true;
        // Only closed and retryable errors become a save status. Other kinds, such as Unauthorized
        // or Rejected, reach the caller.
        try
        {
            // Files first, so the references that arrive with them
            // point at stored objects.
            foreach (string attId in _s.S.PendingUploads.ToList())
            {
                var a = _s.S.Attachments.FirstOrDefault(x => x.Id == attId);
                // An upload whose record or bytes are gone is dropped from the queue rather than
                // retried.
                if (a == null || !_s.AttachmentData.TryGetValue(attId, out var data))
                { _s.S.PendingUploads.Remove(attId); continue; }
                var up = await _c.UploadAttachmentAsync(a.QuestionId, a.Name, data);
                // The answer may already reference the temporary id.
                foreach (var ans in _s.S.Answers.Values)
                    if (ans.Attachments != null)
                        for (int i = 0; i < ans.Attachments.Count; i++)
                            if (ans.Attachments[i] == attId) ans.Attachments[i] = up.Id;
                a.Id = up.Id;
                _s.AttachmentData.Remove(attId);
                // The bytes move under the server id so later lookups by the new id find them.
                _s.AttachmentData[up.Id] = data;
                _s.S.PendingUploads.Remove(attId);
            }
            // A cleared answer is absent from Answers: it goes up as an empty one.
            var batch = _s.S.PendingQuestions.Select(q => _s.S.Answers.GetValueOrDefault(q)
                                                          ?? new AnswerData { QuestionId = q, Seq = ++_s.S.Seq }).ToList();
            if (batch.Count > 0)
            {
                // This records the Seq each answer had when sent. A cleared answer takes a new Seq
                // from the session counter on every push.
                var sent = batch.ToDictionary(a => a.QuestionId, a => a.Seq);
                var r = await _c.SaveAnswersAsync(batch, _s.S.ServerRev);
                // An answer edited while the request was out stays pending.
                foreach (var q in r.Accepted.Concat(r.Stale))
                    if ((_s.S.Answers.GetValueOrDefault(q)?.Seq ?? 0) <= sent.GetValueOrDefault(q))
                        _s.S.PendingQuestions.Remove(q);
                // Accepted and stale questions are both settled. ServerRev becomes the base for
                // the next save.
                _s.S.ServerRev = r.Rev;
                LeaseUntil = r.LeaseUntil;
                // Only a concrete deadline contradicts what is on disk;
                // an absent one means "unchanged" and must not wipe it.
                if (r.DeadlineAt != null) _s.S.DeadlineAt = r.DeadlineAt;
            }
            // This is also reached when nothing was pending.
            _s.SetStatus(SaveStatus.Saved, "");
            return true;
        }
        catch (ClientException ex) when (ex.IsClosed)
        {
            ClosedReason = ex.Message;
            _s.SetStatus(SaveStatus.Closed, ex.Message);
            return false;
        }
        catch (ClientException ex) when (ex.IsRetryable)
        {
            _s.SetStatus(SaveStatus.Offline, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Finishes the attempt.  Pushes pending changes first, up to three
    /// tries, unless the server has closed the attempt; throws when they
    /// stay unsent.
    /// </summary>
    public async Task<AttemptResultView> SubmitAsync()
    {
        bool pushed = false;
        // The loop makes three pushes, one second apart. A closed attempt stops it at once, since
        // the server takes no more answers.
        for (int i = 0; i < 3; i++)
        {
            if (pushed = await PushAsync()) break;
            if (ClosedReason != null) break;
            await Task.Delay(1000);
        }
        // Unsent answers would be lost to the grade: no submit until they are up.
        if (!pushed && ClosedReason == null) throw new ClientException(ErrorKind.NoNetwork, _s.StatusDetail);
        // Submit still goes ahead after a close. The attempt id serves as the client submit id, so
        // a repeated submit carries the same id.
        var r = await _c.SubmitAsync(_s.S.AttemptId);
        _s.MarkSubmitted("submitted");
        return r;
    }

    /// <summary>True once the local estimate of the server's deadline
    /// has passed.  The server still decides; this only stops the
    /// clock running on a dead question.</summary>
    public bool LeaseExpired(DateTime nowUtc)
        => LeaseUntil != null && nowUtc + _s.ClockSkew > LeaseUntil.Value;
}
