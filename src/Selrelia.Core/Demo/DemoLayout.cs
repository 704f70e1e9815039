namespace Selrelia.Core.Demo;

public static class DemoLayout
{
    // Левая боковая панель «Настройки» — одинакова во всех сценах.
    public const double NavX = 0.015, NavW = 0.245, NavY0 = 0.140, NavStep = 0.062, NavH = 0.056;

    /// <summary>
    /// Rows are spaced evenly down the panel, so item i starts at NavY0 + i * NavStep. For example,
    /// i = 10 gives Y = 0.140 + 0.620 = 0.760. NavH is smaller than NavStep, which leaves gaps
    /// between rows.
    /// </summary>
    public static (double X, double Y, double W, double H) NavItem(int i)
        => (NavX, NavY0 + i * NavStep, NavW, NavH);

    /// <summary>Пункт «Центр обновления Windows».</summary>
    public static (double X, double Y, double W, double H) UpdateItem => NavItem(10);

    /// <summary>
    /// The order here must match the NavItem indices. UpdateItem hard-codes index 10, the last
    /// entry, so inserting or reordering items would move it.
    /// </summary>
    public static readonly string[] SettingsNav =
    {
        "Система", "Bluetooth и устройства", "Сеть и Интернет", "Персонализация",
        "Приложения", "Учётные записи", "Время и язык", "Игры", "Специальные возможности",
        "Конфиденциальность и защита", "Центр обновления Windows",
    };

    /// <summary>Название, нагрузка и код процесса в диспетчере задач.</summary>
    public static readonly (string Name, string Load, int Pid)[] Processes =
    {
        ("TestoGame.exe", "38,1", 1120),
        ("Browser.exe", "5,2", 1340),
        ("Explorer.exe", "0,6", 120),
        ("Антивирус (служба)", "1,4", 210),
        ("Диспетчер задач", "0,9", 64),
        ("Обновление (фон)", "0,1", 48),
    };

    public static (double X, double Y, double W, double H) ExplorerNew => (0.02, 0.105, 0.115, 0.075);

    /// <summary>Кнопка «Снять задачу» в диспетчере задач, в долях окна.</summary>
    public static (double X, double Y, double W, double H) TaskMgrEndTask => (0.78, 0.105, 0.200, 0.075);
}
