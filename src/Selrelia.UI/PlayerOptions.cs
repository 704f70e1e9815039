using System.Windows;
using System.Windows.Controls;
using Selrelia.Core;
using Selrelia.Core.Model;
using Selrelia.Core.Play;
using Clipboard = System.Windows.Clipboard;

namespace Selrelia.UI;

/// <summary>
/// Settings for one player view. Delegate members left null mean the player's own behaviour is
/// used.
/// </summary>
public class PlayerOptions
{
    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string Title { get; set; } = "";
    public string? ModeLabel { get; set; }
    public bool Preview { get; set; }
    public bool Compact { get; set; }
    public bool SectionMode { get; set; }                    // мини-тест модуля: без обязательных вопросов
    public bool AllowCheck { get; set; } = true;             // можно ли показывать кнопку «Проверить»
    public System.Func<bool>? Blocked { get; set; }
    public string? BlockedText { get; set; }
    public System.Func<PlayItem, bool>? Filter { get; set; } // какие вопросы показывать
    public System.Action? OnSubmitRequested { get; set; }    // если задан — вместо своей сдачи вызвать внешнюю
    public System.Action? OnTimeUp { get; set; }             // время вышло
    public System.Action? OnExit { get; set; }               // выход
}
