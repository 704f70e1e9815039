/*
 * Keeps, for each session id, a set of bounded channels that carry server-sent-event text, and
 * copies every published message into all channels of that session. Subscribe returns an id that
 * must be passed back to Unsubscribe, or the channel stays in the map.
 */
namespace Selrelia.Server;

using System.Collections.Concurrent;
using System.Threading.Channels;
using Selrelia.Core.Model;

/// <summary>SSE bus: who is connected and getting updates.</summary>
public class EventHub
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<string>>> _subs = new();

    public (Guid id, ChannelReader<string> reader) Subscribe(string sessionId)
    {
        // With capacity 32 and DropOldest, a slow reader loses its oldest queued events, and
        // Publish never blocks.
        var ch = Channel.CreateBounded<string>(new BoundedChannelOptions(32) { FullMode = BoundedChannelFullMode.DropOldest });
        var id = Guid.NewGuid();
        _subs.GetOrAdd(sessionId, _ => new()).TryAdd(id, ch);
        return (id, ch.Reader);
    }

    public void Unsubscribe(string sessionId, Guid id)
    {
        if (_subs.TryGetValue(sessionId, out var d)) d.TryRemove(id, out _);
    }

    public void Publish(string sessionId, string type, object? data = null)
    {
        if (!_subs.TryGetValue(sessionId, out var subs)) return;
        var msg = $"event: {type}\ndata: {Json.Ser<object>(data ?? new { }, pretty: false)}\n\n";
        foreach (var ch in subs.Values) ch.Writer.TryWrite(msg);
    }
}
