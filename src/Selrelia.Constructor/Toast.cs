using System;
using System.Windows;

namespace Selrelia.Constructor;

/// <summary>Короткие уведомления об операциях; второй аргумент события — признак ошибки.</summary>
public static class Toast
{
    public static event Action<string, bool>? Shown;

    /// <summary>
    /// With no subscribers, the message is silently dropped.
    /// </summary>
    public static void Info(string m) => Shown?.Invoke(m, false);
    public static void Error(string m) => Shown?.Invoke(m, true);
}
