using System.Windows;

namespace Selrelia.Constructor;

/// <summary>Страница главного окна конструктора.</summary>
public interface IPage
{
    /// <summary>
    /// WPF allows one visual parent, so each root is hosted once.
    /// </summary>
    UIElement Root { get; }
    void OnShow();
}
