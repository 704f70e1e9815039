/*
 * Starts test servers and fetches their HTML pages with a plain HttpClient, checking what the
 * browser scripts need. The pages covered are the server name on the home page, the session code,
 * API paths and a branch for each question type on the join page, a cleaned-up code from a hostile
 * address, and the board page. A second test runs the local captcha flow until a participant
 * joins. SessionCodeAsync uploads a trimmed demo publication and returns the code of a new
 * session.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Selrelia.Client;
using Selrelia.Core.Demo;
using Selrelia.Core.IO;
using Selrelia.Core.Model;
using Selrelia.Core.Protocol;
using Xunit;

namespace Selrelia.Tests;

/// <summary>Страницы сервера (Pages) через ServerHost.Build: главная, страница участника, табло, капча.</summary>
public class PagesTests
{
    static async Task<string> SessionCodeAsync(TestServer s, SessionSettings settings)
    {
        var t = await s.TeacherAsync();
        var pf = DemoContent.Test(n => Png.Solid(8, 8, 40, 80, 120));
        pf.Project.Questions = pf.Project.Questions.Take(9).ToList();   // ознакомительный режим: до 15 вопросов
        // The demo's selection rules are replaced with default ones.
        pf.Project.Rules = new SelectionRules();
        var pub = pf.Publish("");
        // The package is written with all of the project's media data.
        var (id, _, _) = await t.UploadPublicationAsync(PackageIO.Write(pub, pf.MediaData));
        return (await t.CreateSessionAsync(new SessionCreate { PublicationId = id, Settings = settings })).Code;
    }

    [Fact]
    public async Task HomeJoinAndBoard_ServeWhatTheBrowserNeeds()
    {
        await using var s = await TestServer.StartAsync(o => o.Name = "Школа №5");
        using var http = new HttpClient { BaseAddress = new Uri(s.Url) };
        var home = await http.GetStringAsync("/");
        Assert.Contains("<h1>Школа №5</h1>", home);
        Assert.Contains("'/join/'", home);

        var code = await SessionCodeAsync(s, new SessionSettings());
        // The join page is opened through a regular invite address, and it must be served as UTF-8
        // HTML.
        var join = await http.GetAsync(ServerAddress.MakeInvite(s.Url, code, "tok"));
        Assert.Equal("text/html; charset=utf-8", join.Content.Headers.ContentType?.ToString());
        var page = await join.Content.ReadAsStringAsync();
        // The page script gets the session code with its dashes removed.
        Assert.Contains($"const CODE='{code.Replace("-", "")}'", page);
        foreach (var api in new[] { "'sessions/by-code/'", "'/join'", "'captcha/begin'", "'play/state'", "'play/start'", "'play/attempt'",
                     "'play/attempt/answers'", "'play/media/'", "'play/attempt/attachments?questionId='", "'play/attempt/submit'", "'play/result?attempt='" })
            Assert.Contains(api, page);
        // Each question type's JSON name, without quotes, must appear as a case label, so a new
        // type with no input on the page fails this test.
        foreach (var t in Enum.GetValues<QuestionType>())   // у каждого типа вопроса свой ввод
            Assert.Contains("case '" + Json.Ser(t).Trim('"') + "'", page);

        // Код из адреса попадает в скрипт только буквами и цифрами.
        var evil = await http.GetStringAsync("/join/" + Uri.EscapeDataString("ab'<b>1"));
        // From "ab'<b>1" only letters and digits survive, upper-cased: ABB1.
        Assert.Contains("const CODE='ABB1'", evil);
        Assert.DoesNotContain("<b>1", evil);

        var board = await http.GetStringAsync("/board/" + code);
        Assert.Contains($"const CODE='{code.Replace("-", "")}'", board);
        Assert.Contains("'/api/v1/public/'", board);
    }

    [Fact]
    public async Task LocalCaptchaPage_PassesTheChallengeAndLetsTheParticipantJoin()
    {
        // The local captcha provider is used, and the session requires a captcha every time.
        await using var s = await TestServer.StartAsync(o => o.CaptchaProvider = "local");
        var code = await SessionCodeAsync(s, new SessionSettings { Captcha = "always" });
        using var http = new HttpClient { BaseAddress = new Uri(s.Url) };
        var part = new TmClient(s.Url);
        Assert.True((await part.SessionAsync(code)).CaptchaRequired);

        // Complete posts the token as JSON to the challenge's complete endpoint and returns the
        // status code and body.
        async Task<(int status, string text)> Complete(string id, string token)
        {
            var r = await http.PostAsync($"/captcha/{id}/complete", new StringContent(Json.Ser(new { token }), Encoding.UTF8, "application/json"));
            return ((int)r.StatusCode, await r.Content.ReadAsStringAsync());
        }
        // Проверки с одинаковым ответом: каждая проходит своим ответом (ответ — короткое число, у многих совпадает).
        var byAnswer = new Dictionary<int, string>();
        string firstId, secondId, answer;
        // New challenges are begun until two share the same sum. The sum is read from the
        // challenge page text.
        while (true)
        {
            var (id, url) = await part.CaptchaBeginAsync(code);
            var m = Regex.Match(await http.GetStringAsync(url), @"Сколько будет (\d+) \+ (\d+)\?");
            Assert.True(m.Success);
            var sum = int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value);
            if (byAnswer.TryGetValue(sum, out var prev)) { (firstId, secondId, answer) = (prev, id, sum.ToString()); break; }
            byAnswer[sum] = id;
        }
        // A wrong answer gets 400 with a message, yet the same challenge still passes afterwards
        // with the right answer.
        var bad = await Complete(firstId, "1000");
        Assert.Equal(400, bad.status);
        Assert.Contains("Неверный ответ.", bad.text);
        Assert.Equal(200, (await Complete(firstId, answer)).status);
        // The second challenge also passes with the same answer, so each challenge is checked on
        // its own.
        Assert.Equal(200, (await Complete(secondId, answer)).status);
        // A completed challenge's page says it is already done, and an unknown id says it was not
        // found.
        Assert.Contains("уже завершена", await http.GetStringAsync("/captcha/" + firstId));
        Assert.Contains("не найдена", await http.GetStringAsync("/captcha/nope"));

        // The passed challenge yields a pass, and joining with that pass succeeds and returns the
        // display name.
        var (state, pass) = await part.CaptchaStatusAsync(firstId);
        Assert.Equal("passed", state);
        var joined = await part.JoinAsync(code, new JoinRequest { Name = "Иванов Иван", CaptchaPass = pass });
        Assert.Equal("Иванов Иван", joined.DisplayName);
    }
}
