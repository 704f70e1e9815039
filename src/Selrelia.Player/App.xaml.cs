using System;
using System.IO;
using System.Linq;
using System.Windows;
using Selrelia.Core;
using Selrelia.Core.IO;

namespace Selrelia.Player;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Priority: system language, then --lang, then the project language, which applies only
        // when --lang is absent.
        Loc.Lang = Loc.System;
        // --lang ru|uk|en — явный выбор языка на один запуск.
        var argList = e.Args.ToList();
        int li = argList.IndexOf("--lang");
        // A trailing --lang with no value is ignored.
        if (li >= 0 && li + 1 < argList.Count) Loc.Lang = argList[li + 1];
        Loc.ApplyUiCulture();
        // необработанное исключение — показать и не закрывать программу молча (ответы уже на диске)
        DispatcherUnhandledException += (_, ex) =>
        {
            MessageBox.Show(Loc.S("Произошла непредвиденная ошибка: ") + ex.Exception.Message, Loc.S("Тестограф"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the program running after the message.
            ex.Handled = true;
        };
        // тест дописан в конец самой программы (ExeBundle): пакет публикации + exe.json
        ExePayload pkg;
        try
        {
            // Reads the payload appended to this executable. Null means the file carries no test.
            var data = ExeBundle.ReadPayload(Environment.ProcessPath!);
            if (data == null) { Fail(Loc.S("В этой программе нет теста. Запускайте файл .exe, который выдал преподаватель (экспорт из конструктора Тестографа).")); return; }
            pkg = PackageIO.Read(data);
        }
        catch (InvalidFileException fx) { Fail(Loc.S("Тест внутри программы повреждён: ") + fx.Reason); return; }
        catch (IOException ix) { Fail(Loc.S("Не удалось прочитать файл: ") + ix.Message); return; }
        // язык проекта (auto — системный), если --lang не задан; у «invite» в пакете только данные входа
        if (li < 0 && pkg.Config.Kind != "invite") { Loc.Lang = Loc.Resolve(pkg.Publication.Project.Language); Loc.ApplyUiCulture(); }
        Selrelia.UI.Ui.ApplyTheme(pkg.Publication.Project.Theme);
        new PlayerWindow(pkg).Show();
    }

    void Fail(string text)
    {
        MessageBox.Show(text, Loc.S("Тестограф"), MessageBoxButton.OK, MessageBoxImage.Warning);
        // Exits with code 1 after the message.
        Shutdown(1);
    }
}
