namespace Selrelia.Client;

/// <summary>Запись активации на этом компьютере: ключ и всё, что нужно для проверки без сервера.</summary>
public sealed class ActivationData
{
    public string? Key { get; set; }
    /// <summary>Подписанная аренда (LeaseCodec).</summary>
    public string? Lease { get; set; }
    /// <summary>Ключи модулей из ответа сервера: класс → ключ.</summary>
    public Dictionary<string, string> ModuleKeys { get; set; } = new();
    public string? ServerUrl { get; set; }
    public DateTime? LastOkUtc { get; set; }
    /// <summary>Самое позднее время, виденное программой: часы, переведённые назад, видны по нему.</summary>
    public DateTime? LastSeenUtc { get; set; }
    public string? LastCode { get; set; }
    public string? LastMessage { get; set; }
}
