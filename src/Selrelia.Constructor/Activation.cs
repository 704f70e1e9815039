/*
 * Wraps one shared LeaseClient for the constructor. Init builds it once with the machine identity,
 * the public key, a modules folder and a per-user encrypted store, and it forwards the client's
 * events into the static Changed event. Start runs a server check without waiting for it and
 * repeats the check every six hours. RefreshAsync, SyncAsync, ActivateAsync and TransferAsync each
 * set the Busy label around their server call and raise Changed so the UI can redraw. Reason and
 * Friendly turn status and error codes into Russian or Ukrainian text, and ExportBlock and
 * PlayerStub allow export only when the "player" module is present.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Selrelia.Client;
using Selrelia.Core;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;

namespace Selrelia.Constructor;

/// <summary>
/// Понятный отказ, когда лицензии или загруженного модуля player нет.
/// </summary>
public class LicenseRequiredException : IOException
{
    /// <summary>
    /// Because this class derives from IOException, any handler that catches IOException also
    /// catches this refusal.
    /// </summary>
    public LicenseRequiredException(string m) : base(m) { }
}

/// <summary>Активация конструктора поверх LeaseClient: хранение данных активации, фоновое продление.</summary>
public static class Activation
{
    /// <summary>Изменения состояния активации для подписи и вкладки «Лицензия».</summary>
    public static event Action? Changed;

    /// <summary>
    /// C stays null until Init runs, and the methods below dereference it with !, so Init or Start
    /// must be called first.
    /// </summary>
    public static LeaseClient? C { get; private set; }

    public static void Init()
    {
        // Repeated calls keep the first client, so the handlers below are not subscribed twice.
        if (C != null) return;
        // A saved ActivationUrl, which ActivateAsync writes, takes priority over the built-in
        // fallback address.
        var url = AppSettings.Load().ActivationUrl ?? "https://activation.example";
        C = new LeaseClient(
            Licensing.MachineId, Licensing.PublicKeyPem,
            Path.Combine(Paths.Root, "modules"),
            new DpapiStore(), null, null, url);
        // Tokens issued by the server go to Licensing. On every client change, Licensing is
        // reloaded before the UI hears about it.
        C.LicenseIssued += Licensing.InstallToken;
        C.Changed += () => { Licensing.Load(); Changed?.Invoke(); };
    }

    static DispatcherTimer? _timer;

    /// <summary>Старт программы: тихо сверить с сервером, загрузить модули, запустить фоновый таймер.</summary>
    public static void Start()
    {
        Init();
        _ = RefreshAsync();                            // не ждём: программа открывается мгновенно
        // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so Start
        // belongs on the UI thread. Each tick starts another refresh that nobody waits for, and
        // RefreshAsync skips it while Busy is set.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _timer.Tick += (_, _) => _ = RefreshAsync();
        _timer.Start();
    }

    /// <summary>Подпись текущего действия; null — ничего не выполняется.</summary>
    public static string? Busy { get; private set; }
    /// <summary>Доля скачанного из 0..1.</summary>
    public static double Progress { get; private set; }

    /// <summary>Фоновое продление: сначала сверить активацию с сервером, потом докачать модули.</summary>
    public static async Task<ActStatus> RefreshAsync()
    {
        if (Busy != null) return C!.Status();          // уже идёт: не запускать вторую параллельную попытку
        // Busy is set before the first await, so a later caller on the same thread already sees
        // the check above as true and gets the cached status instead of a second run.
        Busy = Lg.T("Проверка на сервере…", "Перевірка на сервері…");
        try
        {
            var st = await C!.RefreshAsync();
            await SyncAsync();                         // докачать отсутствующий модуль
            return st;
        }
        catch (ClientException) { return C!.Status(); } // нет связи — тихо вернуть текущее состояние
        finally { Busy = null; Changed?.Invoke(); }
    }

    /// <summary>Подтянуть отсутствующую копию модуля.</summary>
    public static async Task SyncAsync()
    {
        // Every state other than "not_downloaded" returns at once, without touching Busy or
        // Progress.
        if (C!.ModuleState("player") != "not_downloaded") return;
        // The previous label is put back afterwards. When RefreshAsync is the caller, its
        // "checking" label returns until its own finally clears it.
        var prev = Busy;
        Busy = Lg.T("Загрузка компонентов…", "Завантаження компонентів…");
        // Each download report, a fraction from 0 to 1, updates Progress and raises Changed.
        // Progress<T> posts reports to the context captured when it was built, so UI handlers
        // receive them there.
        try { await C.SyncModulesAsync(new Progress<double>(p => { Progress = p; Changed?.Invoke(); })); }
        catch (ClientException) { }                    // нет связи — оставить как есть, дослать позже
        finally { Busy = prev; Progress = 0; Changed?.Invoke(); }
    }

    /// <summary>
    /// Unlike RefreshAsync, this method does not catch ClientException, so the caller can turn it
    /// into text with Friendly. The URL is saved only after the server accepts the key.
    /// </summary>
    public static async Task<ActStatus> ActivateAsync(string url, string key)
    {
        Busy = Lg.T("Активация…", "Активація…"); Changed?.Invoke();
        try
        {
            var st = await C!.ActivateAsync(url, key);
            var s = AppSettings.Load(); s.ActivationUrl = url; s.Save();
            Busy = null;                               // модули — отдельной фазой со своей подписью
            await SyncAsync();
            return st;
        }
        finally { Busy = null; Changed?.Invoke(); }
    }

    /// <summary>
    /// ClientException from the transfer also reaches the caller. On success, Licensing is reloaded
    /// so the local license reflects the released key.
    /// </summary>
    public static async Task<LeaseResponse?> TransferAsync()
    {
        Busy = Lg.T("Перенос ключа…", "Перенесення ключа…"); Changed?.Invoke();
        try
        {
            var r = await C!.TransferAsync();
            Licensing.Load();
            return r;
        }
        finally { Busy = null; Changed?.Invoke(); }
    }

    /// <summary>
    /// Maps a status or error code to a message in the current language. For example,
    /// "device_limit" with a non-blank server message shows that message only when the language is
    /// "ru"; otherwise it shows the built-in text. An unknown code such as "x" returns
    /// serverMessage, or "x" itself when no message was given.
    /// </summary>
    public static string Reason(string code, string? serverMessage = null)
    {
        return code switch
        {
            "bad_key" => Lg.T("Ключ не найден. Проверьте, что он введён без ошибок.", "Ключ не знайдено. Перевірте, чи введено його без помилок."),
            "key_revoked" => Lg.T("Ключ отозван владельцем. Обратитесь к владельцу.", "Ключ відкликано власником. Зверніться до власника."),
            "key_expired" => Lg.T("Подписка закончилась. Продлите её у владельца и нажмите «Проверить».", "Підписка закінчилась. Продовжте її у власника та натисніть «Перевірити»."),
            "device_limit" => Selrelia.Core.Loc.Lang == "ru" && !string.IsNullOrWhiteSpace(serverMessage)
                ? serverMessage!
                : Lg.T("Ключ уже активирован на максимальном числе устройств. Если вы сменили компьютер, на старом откройте «Лицензия» → «Перенести ключ на другой компьютер»; если доступа к старому нет — напишите владельцу.", "Ключ уже активовано на максимальній кількості пристроїв. Якщо ви змінили комп'ютер, на старому відкрийте «Ліцензія» → «Перенести ключ на інший комп'ютер»; якщо доступу до старого немає — напишіть власнику."),
            "transfer_limit" => Lg.T("Лимит переносов исчерпан: не больше 3 раз за 30 дней. Попробуйте позже или напишите владельцу.", "Ліміт перенесень вичерпано: не більше 3 разів за 30 днів. Спробуйте пізніше або напишіть власнику."),
            "not_owner_device" => Lg.T("Сервер не признал этот компьютер владельцем ключа. Перенос возможен только с компьютера, где ключ активирован.", "Сервер не визнав цей комп'ютер власником ключа. Перенесення можливе лише з комп'ютера, де ключ активовано."),
            "transferred" => Lg.T("Ключ отвязан от этого компьютера. Введите его на новом компьютере.", "Ключ відв'язано від цього комп'ютера. Введіть його на новому комп'ютері."),
            "rate_limited" => Lg.T("Слишком много попыток. Подождите несколько минут.", "Забагато спроб. Зачекайте кілька хвилин."),
            "no_authority" => Lg.T("Сервер активации не настроен. Сообщите владельцу.", "Сервер активації не налаштовано. Повідомте власника."),
            "lease_expired" => Lg.T("Срок работы без связи закончился. Подключитесь к интернету — активация продлится сама.", "Строк роботи без зв'язку закінчився. Підключіться до інтернету — активація продовжиться сама."),
            "clock_back" => Lg.T("Системные часы переведены назад. Исправьте время и подключитесь к интернету.", "Системний годинник переведено назад. Виправте час і підключіться до інтернету."),
            "no_lease" => Lg.T("Нет подтверждения от сервера. Подключитесь к интернету.", "Немає підтвердження від сервера. Підключіться до інтернету."),
            "lease_invalid" or "bad_lease" => Lg.T("Подтверждение сервера повреждено. Нажмите «Проверить» при подключении к интернету.", "Підтвердження сервера пошкоджено. Натисніть «Перевірити» за наявності інтернету."),
            "bad_module" => Lg.T("Компонент повреждён. Нажмите «Проверить», чтобы загрузить его заново.", "Компонент пошкоджено. Натисніть «Перевірити», щоб завантажити його знову."),
            "no_key" => Lg.T("На этом компьютере нет активированного ключа.", "На цьому комп'ютері немає активованого ключа."),
            "not_downloaded" or "no_module" => Lg.T("Компонент ещё не загружен. Подключитесь к интернету и нажмите «Проверить».", "Компонент ще не завантажено. Підключіться до інтернету та натисніть «Перевірити»."),
            _ => serverMessage ?? code,
        };
    }

    /// <summary>
    /// NoNetwork, Timeout, Server and Tampered errors all produce the same no-connection text. Any
    /// other kind goes through Reason with the exception's Code and Message, so an unlisted code
    /// shows the exception message.
    /// </summary>
    public static string Friendly(ClientException ex)
    {
        // ошибки транспорта и HTTP — это отсутствие связи с сервером, а не отказ по ключу
        return ex.Kind is ErrorKind.NoNetwork or ErrorKind.Timeout or ErrorKind.Server or ErrorKind.Tampered
            ? Lg.T("Нет связи с сервером активации. Проверьте интернет и повторите.", "Немає зв'язку із сервером активації. Перевірте інтернет і повторіть.")
            : Reason(ex.Code, ex.Message);
    }

    /// <summary>Причина запрета экспорта; null — модуль на месте. Старт программы не блокируется.</summary>
    public static string? ExportBlock()
    {
        // Calling Init here lets the export check work even if Start was never called.
        Init();
        var st = C!.ModuleState("player");
        // For example, "not_downloaded" yields the "component not loaded yet" text; only "ok"
        // yields null.
        return st == "ok" ? null : Reason(st);
    }

    /// <summary>Копия модуля player для экспорта; без модуля — LicenseRequiredException.</summary>
    public static byte[] PlayerStub()
    {
        Init();
        var r = C!.OpenModule("player");
        // A null Bytes means the module could not be opened, and Reason turns its Code into the
        // exception message.
        return r.Bytes ?? throw new LicenseRequiredException(Reason(r.Code));
    }

    /// <summary>Данные активации на машине конструктора под защитой DPAPI. Ошибки чтения и записи молча игнорируются.</summary>
    private sealed class DpapiStore : IActivationStore
    {
        static string File_ => Paths.File("activation.dat");
        /// <summary>
        /// The machine id is mixed into the entropy, so data written under a different machine id
        /// no longer decrypts and Load returns null. The CurrentUser scope also ties the data to
        /// one Windows account.
        /// </summary>
        byte[] Entropy => Encoding.UTF8.GetBytes("testograf-activation:" + Licensing.MachineId);
        public ActivationData? Load()
        {
            try
            {
                // A missing file, bytes that fail to decrypt and malformed JSON all read as no
                // activation data.
                if (!System.IO.File.Exists(File_)) return null;
                return Selrelia.Core.Model.Json.De<ActivationData>(
                    ProtectedData.Unprotect(System.IO.File.ReadAllBytes(File_), Entropy, DataProtectionScope.CurrentUser))!;
            }
            catch (Exception x) when (x is CryptographicException or IOException or JsonException) { return null; }
        }
        /// <summary>
        /// Each save replaces the whole file with freshly encrypted JSON of d.
        /// </summary>
        public void Save(ActivationData d)
        {
            try
            {
                System.IO.File.WriteAllBytes(File_,
                    ProtectedData.Protect(Selrelia.Core.Model.Json.SerBytes(d), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception x) when (x is CryptographicException or IOException or UnauthorizedAccessException) { }
        }
    }
}
