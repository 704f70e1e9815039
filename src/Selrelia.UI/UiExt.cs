using System;

namespace Selrelia.UI;

/// <summary>Мелочи: Also для настройки свойств контрола прямо в выражении.</summary>
public static class UiExt
{
    /// <summary>
    /// Returns the same instance after the action runs, so setup chains inside an expression.
    /// </summary>
    public static T Also<T>(this T t, Action<T> a) { a(t); return t; }
}
