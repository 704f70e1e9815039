using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Selrelia.Client;
using Selrelia.Core;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;
using Selrelia.Server;
using Selrelia.UI;

namespace Selrelia.Constructor;

/// <summary>Встроенный сервер класса: учитель поднимает его в конструкторе, ученики подключаются из браузера.
/// Лицензия конструктора действует и для встроенного сервера; без права на сервер класса действуют пробные ограничения.</summary>
public static class LanHost
{
    static WebApplication? _web;
    static Selrelia.Server.App? _app;
    public static bool Running { get; private set; }
    public static TmClient? Client { get; private set; }
    public static string? Error { get; private set; }
    public static int Port { get; private set; } = 5280;

    /// <summary>Запустить встроенный сервер; если порт занят, в Error — понятное сообщение вместо текста исключения.</summary>
    public static bool Start(int port)
    {
        // A repeated call keeps the running server, and the new port is ignored.
        if (Running) return true;
        try
        {
            Port = port;
            var opts = new ServerOptions {
                DataDir = Paths.LanData, Urls = new[] { $"http://0.0.0.0:{port}" },
                Name = Loc.S("Класс — ") + System.Environment.MachineName, Lan = true,
                // встроенный сервер получает лицензию конструктора с квотой 1 организация / 1 учитель
                InstallationLicense = () => LanLicense(),
            };
            var (web, app) = ServerHost.Build(opts);
            // Running StartAsync on the thread pool keeps its continuations off the caller's
            // synchronization context, so blocking here does not deadlock the UI thread.
            System.Threading.Tasks.Task.Run(() => web.StartAsync()).GetAwaiter().GetResult();
            _web = web; _app = app;
            // ключ для самого учителя: его запросы к встроенному серверу проходят проверку API-ключа
            var (key, _, _) = app.ProvisionLocalTeacher(System.Environment.UserName);
            Client = new TmClient($"http://127.0.0.1:{port}") { Token = key };
            Running = true; Error = null;
            return true;
        }
        catch (Exception ex)
        {
            // Only a bind failure gets the friendly port message. Running stays false and Client
            // keeps its previous value.
            Error = ex.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase) ||
                    ex.InnerException is SocketException
                ? Loc.F("Порт {0} занят другой программой. Выберите другой порт.", port) : ex.Message;
            return false;
        }
    }

    /// <summary>Лицензия для сервера класса: лицензия конструктора с квотой 1 организация / 1 учитель;
    /// если лицензия не разрешает сервер класса — пробные ограничения.</summary>
    static LicenseState LanLicense()
    {
        var state = Licensing.State;
        // Without the classroom-server right, the status and message are kept but trial limits
        // apply.
        if (!state.Effective.LanServer)
            return new LicenseState { Status = state.Status, Payload = state.Payload, Message = state.Message, Effective = Plans.Trial };
        // Cloned so the quota overrides do not change the constructor's own license state.
        var limits = Json.Clone(state.Effective);
        limits.MaxOrganizations = 1;
        limits.MaxTeachers = 1;
        return new LicenseState { Status = state.Status, Payload = state.Payload, Message = state.Message, Effective = limits };
    }

    public static void Stop()
    {
        if (_web is { } web)
        {
            try
            {
                // Остановка ограничена по времени, чтобы зависший сервер не блокировал программу;
                // затем пулы SQLite очищаются, чтобы файлы баз данных освободились.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // Stop gets 3 seconds and the whole shutdown 6, leaving time for disposal. A
                    // timed-out Wait returns false and shutdown still proceeds.
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                    try { await web.StopAsync(cts.Token); } catch { }
                    try { await web.DisposeAsync(); } catch { }
                }).Wait(TimeSpan.FromSeconds(6));
            }
            catch { }
        }
        // Runs even if the server never started, so pooled connections release the database files.
        SqliteConnection.ClearAllPools();
        Running = false; Client = null; _web = null; _app = null;
    }

    public static List<string> Addresses()
    {
        var list = new List<string>();
        // Returns an empty list when no active interface has a private IPv4 address.
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up ||
                ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            foreach (var a in ni.GetIPProperties().UnicastAddresses)
                if (a.Address.AddressFamily == AddressFamily.InterNetwork && IpIsPrivate(a.Address))
                    list.Add($"http://{a.Address}:{Port}");                          // адрес со схемой, чтобы ученик открыл его в браузере
        }
        return list;
    }

    static bool IpIsPrivate(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }
}
