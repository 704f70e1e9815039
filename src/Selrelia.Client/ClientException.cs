namespace Selrelia.Client;

/// <summary>Ошибка сетевого режима с понятной причиной: вид, код сервера, HTTP-статус.</summary>
public sealed class ClientException : Exception
{
    public ErrorKind Kind { get; }
    /// <summary>Код сервера (bad_key, device_limit, …); пустая строка, если сервер его не назвал.</summary>
    public string Code { get; }
    public int Status { get; }
    /// <summary>Через сколько секунд можно повторить (rate limit).</summary>
    public int? RetryAfter { get; }

    public ClientException(ErrorKind kind, string message, string? code = null, int status = 0, int? retryAfter = null)
        : base(message)
    {
        // Code is never null: a missing code becomes an empty string, which is what callers test
        // for. Status stays 0 when the error did not come from an HTTP response.
        Kind = kind; Code = code ?? ""; Status = status; RetryAfter = retryAfter;
    }

    /// <summary>Сервер закрыл сессию или попытку: повторять бесполезно.</summary>
    public bool IsClosed => Kind == ErrorKind.SessionClosed;

    /// <summary>Сбой, который стоит повторить позже: ответы остаются на этом компьютере.</summary>
    public bool IsRetryable => Kind is ErrorKind.NoNetwork or ErrorKind.Timeout or ErrorKind.Server
        or ErrorKind.RateLimited or ErrorKind.DiskFull;
}
