using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Selrelia.Client;
using Selrelia.Server;

namespace Selrelia.Tests;

/// <summary>Сервер, собранный как в программе (ServerHost.Build), на 127.0.0.1 со свободным портом и временным каталогом данных.</summary>
sealed class TestServer : IAsyncDisposable
{
    public ServerOptions Opt { get; }
    public App App { get; }
    /// <summary>Адрес с реальным портом и завершающим «/».</summary>
    public string Url { get; }
    readonly WebApplication _web;

    TestServer(ServerOptions opt, App app, WebApplication web)
    { Opt = opt; App = app; _web = web; Url = web.Urls.First().TrimEnd('/') + "/"; }

    public static async Task<TestServer> StartAsync(Action<ServerOptions>? configure = null)
    {
        // Port 0 lets the OS pick a free port, and each instance gets its own data directory, so
        // servers started in parallel share nothing.
        var opt = new ServerOptions { DataDir = Path.Combine(Path.GetTempPath(), "tm-srv-" + Guid.NewGuid().ToString("N")), Urls = ["http://127.0.0.1:0"] };
        // Runs before Build, so callers can override DataDir or Urls.
        configure?.Invoke(opt);
        var (web, app) = ServerHost.Build(opt);
        await web.StartAsync();
        return new TestServer(opt, app, web);
    }

    /// <summary>Команда обслуживания, как её набирает администратор: Cli("create-org", "--name", "X") → (код выхода, вывод).</summary>
    public (int Code, string Out) Cli(params string[] args)
    {
        var w = new StringWriter();
        return (ServerHost.Cli(["Selrelia.Server", .. args], Opt, w), w.ToString());
    }

    /// <summary>Организация и преподаватель (create-org, create-teacher) и вошедший клиент.</summary>
    public async Task<TmClient> TeacherAsync(string login = "teacher", string password = "teacher-pass-1")
    {
        var org = App.CreateOrg("Школа " + login);
        App.CreateTeacher(org, login, login, password);
        var c = new TmClient(Url);
        await c.LoginAsync(login, password);
        return c;
    }

    /// <summary>Владелец установки (create-owner) и вошедший клиент.</summary>
    public async Task<TmClient> OwnerAsync(string login = "owner", string password = "owner-pass-1")
    {
        App.CreateOwner(login, password, false);
        var c = new TmClient(Url);
        await c.LoginAsync(login, password);
        return c;
    }

    public async ValueTask DisposeAsync()
    {
        await _web.StopAsync();
        await _web.DisposeAsync();
        // Pooled SQLite connections keep the database files open, so they are released before the
        // data directory is deleted.
        SqliteConnection.ClearAllPools();
        // Only an IOException is swallowed: a leftover temp directory should not fail the test.
        try { Directory.Delete(Opt.DataDir, true); } catch (IOException) { }
    }
}
