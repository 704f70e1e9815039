using System.Net;
using System.Text;
using Selrelia.Client;
using Xunit;

namespace Selrelia.Tests;

/// <summary>
/// Tests address parsing and how TmClient turns HTTP replies and connection failures into
/// ClientException kinds.
/// </summary>
public class ClientTests
{
    [Fact]
    public void ServerAddress_NormalisesWarnsAndRefuses()
    {
        // A bare host:port gets the http scheme and a trailing slash. Surrounding spaces are
        // trimmed.
        Assert.Equal("http://192.168.1.5:8080/", ServerAddress.Parse(" 192.168.1.5:8080 ", out var w).ToString());
        Assert.Null(w);
        // The query string is dropped, and the path gains a trailing slash.
        Assert.Equal("https://tm.school.ru/exam/", ServerAddress.Parse("https://tm.school.ru/exam?x=1", out w).ToString());
        Assert.Null(w);
        // A host without a port still parses but returns a warning.
        ServerAddress.Parse("tm.school.ru", out w);
        Assert.NotNull(w);
        foreach (var bad in new[] { "", "ftp://host", "http://" })
            Assert.Equal(ErrorKind.BadAddress, Assert.Throws<ClientException>(() => ServerAddress.Parse(bad, out _)).Kind);
        // The invite token is URL-encoded, so "+" becomes "%2B".
        Assert.Equal("http://127.0.0.1:5280/join/AB12?invite=t%2Bk", ServerAddress.MakeInvite("127.0.0.1:5280", "AB12", "t+k"));
    }

    /// <summary>
    /// Answers every request with a fixed status and JSON-typed body, so no socket is opened.
    /// </summary>
    sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task TmClient_TurnsApiErrorsIntoClientExceptions()
    {
        async Task<ClientException> Fail(HttpStatusCode st, string body) =>
            await Assert.ThrowsAsync<ClientException>(() => new TmClient("127.0.0.1:1", new Answer(st, body)).SessionAsync("X"));
        var e = await Fail(HttpStatusCode.TooManyRequests, "{\"code\":\"rate_limited\",\"message\":\"Подождите\",\"retryAfter\":30}");
        Assert.Equal((ErrorKind.RateLimited, "rate_limited", "Подождите", 429, 30), (e.Kind, e.Code, e.Message, e.Status, e.RetryAfter));
        Assert.True(e.IsRetryable);
        e = await Fail(HttpStatusCode.Conflict, "{\"code\":\"session_closed\",\"message\":\"Закрыта\"}");
        Assert.True(e.IsClosed);
        Assert.False(e.IsRetryable);
        Assert.Equal(ErrorKind.Rejected, (await Fail(HttpStatusCode.BadRequest, "{\"code\":\"odd\",\"message\":\"?\"}")).Kind);
        // An empty 404 and, below, HTML under 200 both mean the address is not this server.
        Assert.Equal(ErrorKind.BadAddress, (await Fail(HttpStatusCode.NotFound, "")).Kind);
        Assert.Equal(ErrorKind.Server, (await Fail(HttpStatusCode.BadGateway, "<html/>")).Kind);
        Assert.Equal(ErrorKind.BadAddress, (await Fail(HttpStatusCode.OK, "<html>не сервер</html>")).Kind);
        // Nothing is expected to listen on loopback port 1, so the refused connection maps to
        // NoNetwork.
        var refused = await Assert.ThrowsAsync<ClientException>(() => new TmClient("127.0.0.1:1").SessionAsync("X"));
        Assert.Equal(ErrorKind.NoNetwork, refused.Kind);
    }
}
