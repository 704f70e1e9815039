/*
 * Starts the constructor. It sets the UI language, optionally overridden by --lang for this run
 * only, and installs a last-chance error handler that tries to save a draft. After applying the
 * default theme, it either runs a demo and exits, or loads activation, license and profiles, shows
 * the main window, starts the background activation refresh and opens any .tmproj files passed as
 * arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Selrelia.Core;

namespace Selrelia.Constructor;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Lg.Init();
        // --lang ru|uk — явный выбор языка на один запуск.
        var argList = e.Args.ToList();
        int li = argList.IndexOf("--lang");
        if (li >= 0 && li + 1 < argList.Count)
        {
            Loc.Lang = argList[li + 1];
            Loc.ApplyUiCulture();
            // Removing both items keeps the language value from being taken as a demo folder or a
            // project path below.
            argList.RemoveRange(li, 2);
        }
        // необработанное исключение — сохранить черновик, показать и не закрывать программу молча
        DispatcherUnhandledException += (_, ex) =>
        {
            var saved = false;
            try { saved = Selrelia.Constructor.MainWindow.Instance?.WS.AutoSaveDraft() == true; } catch { }
            MessageBox.Show(Loc.S("Произошла непредвиденная ошибка: ") + ex.Exception.Message +
                (saved ? Loc.S("\nЧерновик проекта сохранён автоматически — при следующем открытии программа предложит его восстановить.") : ""),
                Loc.S("Тестограф"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception as handled keeps the application running after the message is
            // shown.
            ex.Handled = true;
        };
        Selrelia.UI.Ui.ApplyTheme(new Selrelia.Core.Model.Theme());
        // In demo mode, argList[1] is a folder that receives both log files. The process exits
        // with code 0 on success, or 1 when DemoRunner threw.
        if (argList.Count >= 2 && argList[0] == "--demo")            // демонстрационный прогон с записью журнала (DemoRunner)
        {
            var log = new System.Collections.Generic.List<string>();
            int code = 0;
            try { DemoRunner.Run(argList[1], s => log.Add(s)); }
            catch (Exception x) { log.Add(Loc.S("ОШИБКА: ") + x); code = 1; }
            File.WriteAllLines(Path.Combine(argList[1], "demo-log.txt"), log);
            File.WriteAllLines(Path.Combine(argList[1], "demo-cyrillic.txt"), DemoRunner.Cyrillic);
            Environment.Exit(code);
            return;
        }
        Activation.Init();                               // клиент активации; модули грузятся с сервера
        Licensing.Load();
        Profiles.Load();
        var w = new MainWindow();
        w.Show();
        // This runs after Show so the window appears before any server round trip.
        Activation.Start();                              // в фоне: сверка с сервером и докачка модулей
        foreach (var a in argList)
            if (File.Exists(a) && a.EndsWith(".tmproj", StringComparison.OrdinalIgnoreCase))
                w.OpenProject(a);
    }
}
