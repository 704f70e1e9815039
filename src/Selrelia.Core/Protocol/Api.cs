using System.Text.Json.Serialization;

namespace Selrelia.Core.Protocol;

/// <summary>Интерфейс приложения для бэкенда тестирования: версия протокола и минимальная поддерживаемая версия клиента.</summary>
public static class Api
{
    public const int Version = 1;
    /// <summary>
    /// Equal to Version; raising Version alone still leaves version-1 clients at the minimum.
    /// </summary>
    public const int MinClientVersion = 1;
}
