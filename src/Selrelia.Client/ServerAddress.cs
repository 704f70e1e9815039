using System.Net;
using Selrelia.Core;

namespace Selrelia.Client;

/// <summary>Адрес сервера, как его вводит преподаватель: «192.168.1.5:8080», «tm.school.ru», «https://…».</summary>
public static class ServerAddress
{
    /// <summary>Нормализует адрес: http://, если схема не указана; завершающий «/», чтобы
    /// относительные пути api/v1/… вели куда надо. warning — предупреждение для показа
    /// (незащищённое http к нелокальному адресу).</summary>
    public static Uri Parse(string address, out string? warning)
    {
        warning = null;
        var a = (address ?? "").Trim();
        if (a.Length == 0) throw new ClientException(ErrorKind.BadAddress, Loc.S("Укажите адрес сервера."));
        // With no scheme given, plain http is assumed.
        if (!a.Contains("://")) a = "http://" + a;
        if (!Uri.TryCreate(a, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") || u.Host.Length == 0)
            throw new ClientException(ErrorKind.BadAddress, Loc.F("Не получается разобрать адрес «{0}». Пример: 192.168.1.5:8080 или https://test.school.ru", address));
        // The trailing slash keeps the base path. With base /tm/, api/v1/info resolves to
        // /tm/api/v1/info; without the slash it would resolve to /api/v1/info.
        var path = u.AbsolutePath.EndsWith('/') ? u.AbsolutePath : u.AbsolutePath + "/";
        var b = new UriBuilder(u) { Path = path, Query = "", Fragment = "" }.Uri;
        // Only plain http to a non-local host warns; https never does.
        if (b.Scheme == "http" && !IsLocal(b.Host))
            warning = Loc.S("Соединение без шифрования (http): ответы и пароли идут по сети открыто. Для сервера в интернете используйте https.");
        return b;
    }

    /// <summary>Ссылка на страницу участника /join/{код}; приглашение — параметром invite.</summary>
    public static string MakeInvite(string url, string code, string? inviteToken = null) =>
        new Uri(Parse(url, out _), "join/" + Uri.EscapeDataString(code)) +
        (string.IsNullOrEmpty(inviteToken) ? "" : "?invite=" + Uri.EscapeDataString(inviteToken));

    /// <summary>Этот компьютер или локальная сеть.</summary>
    static bool IsLocal(string host)
    {
        if (host == "localhost" || host.EndsWith(".local")) return true;
        // Uri.Host keeps the brackets around IPv6 literals.
        if (!IPAddress.TryParse(host.Trim('[', ']'), out var ip)) return false;
        if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal) return true;
        var b = ip.GetAddressBytes();
        // These are the IPv4 private and link-local ranges: 10/8, 172.16/12, 192.168/16 and
        // 169.254/16.
        return b.Length == 4 && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254));
    }
}
