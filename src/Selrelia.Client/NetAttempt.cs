using Selrelia.Core.Model;
using Selrelia.Core.Play;
using Selrelia.Core.Protocol;

namespace Selrelia.Client;

/// <summary>
/// A play session over the network, built from what the server sent.
/// </summary>
public static class NetAttempt
{
    /// <summary>Builds a session from the server's answer, fetching the
    /// bytes the payload only named.  Whatever the device already holds
    /// locally for this attempt is kept over the server's copy when it
    /// was edited more recently.</summary>
    public static async Task<PlaySession> FromPayloadAsync(TmClient c, AttemptPayload p,
        AttemptState? local)
    {
        var now = DateTime.UtcNow; // the payload's arrival, before the downloads
        var media = new Dictionary<string, byte[]>();
        foreach (var m in p.Publication.Project.Media)
        {
            try
            {
                // A failed download or a hash mismatch leaves that media out of the session
                // instead of failing the whole build.
                byte[] b = await c.MediaAsync(m.Id);
                if (Ids.Sha256Hex(b) == m.Sha256) media[m.Id] = b;
            }
            catch (ClientException) { }
        }
        // Local state is reused only for the same attempt. The server fields below always
        // overwrite it.
        AttemptState s = local != null && local.AttemptId == p.AttemptId
            ? local : new AttemptState { AttemptId = p.AttemptId };
        s.Mode = "network";
        s.PublicationHash = p.Publication.Hash;
        s.Variant = p.Variant;
        s.AttemptNumber = p.Number;
        s.StartedAt = p.StartedAt;
        s.DeadlineAt = p.DeadlineAt;
        s.ServerRev = p.Rev;
        foreach (var kv in p.Answers)
        {
            // A stored answer of higher sequence means this device
            // edited more recently; keep it.
            if (!s.Answers.TryGetValue(kv.Key, out var mine) || mine.Seq <= kv.Value.Seq)
            { s.Answers[kv.Key] = kv.Value; s.PendingQuestions.Remove(kv.Key); }
        }
        // Seq is raised past every merged answer so the next local edit outranks them. Local 7
        // with server answers up to 9 gives 9.
        s.Seq = Math.Max(s.Seq, s.Answers.Values.Select(a => a.Seq).DefaultIfEmpty(0).Max());
        return new PlaySession(p.Publication, media, s)
        {
            Navigation = p.Navigation,
            ClockSkew = p.ServerTime - now,
        };
    }
}
