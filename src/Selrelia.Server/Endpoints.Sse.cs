using Microsoft.AspNetCore.Http;
namespace Selrelia.Server;

public static partial class Endpoints
{
    /// <summary>Поток событий сессии (text/event-stream): каждое сообщение шины — «event: …» и «data: …», пока клиент не уйдёт.</summary>
    private static async Task Sse(HttpContext c, App app, string sessionId)
    {
        c.Response.ContentType = "text/event-stream";
        c.Response.Headers.CacheControl = "no-cache";
        // Headers are set before StartAsync because they cannot change afterwards. The finally
        // always unsubscribes, whether the client disconnects or writing fails.
        var (id, reader) = app.Hub.Subscribe(sessionId);
        try
        {
            await c.Response.StartAsync(c.RequestAborted);
            await foreach (var msg in reader.ReadAllAsync(c.RequestAborted))
            {
                await c.Response.WriteAsync(msg, c.RequestAborted);
                await c.Response.Body.FlushAsync(c.RequestAborted);
            }
        }
        catch (OperationCanceledException) { }   // клиент ушёл
        finally { app.Hub.Unsubscribe(sessionId, id); }
    }
}
