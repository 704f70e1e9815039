/*
 * Reads the interface language from saved settings on first use. Callers can then read or change
 * it, and pick between a Russian and a Ukrainian string.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Selrelia.Client;
using Selrelia.Core;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;

namespace Selrelia.Constructor;

public static class Lg
{
    public static void Init()
    {
        // The flag keeps settings from being reread on every call to T or Code.
        if (_init) return;
        _init = true;
        Selrelia.Core.Loc.Lang = Selrelia.Core.Loc.Resolve(AppSettings.Load().Lang);
        Selrelia.Core.Loc.ApplyUiCulture();
    }
    static bool _init;
    // Язык интерфейса. Выбор запоминается локально, в настройках компьютера.
    public static string Code
    {
        get { Init(); return Selrelia.Core.Loc.Lang; }
        set
        {
            Init();
            Selrelia.Core.Loc.Set(value);
            var s = AppSettings.Load();
            // Stores Loc.Lang as it stands after Set, rather than the raw value passed in.
            s.Lang = Selrelia.Core.Loc.Lang;
            s.Save();
            Selrelia.Core.Loc.ApplyUiCulture();
        }
    }

    public static bool Uk => Code == "uk";

    public static string T(string ru, string uk)
    {
        Init();
        return Selrelia.Core.Loc.T(ru, uk);
    }
}
