using Selrelia.Core.Licensing;
using Loc = Selrelia.Core.Loc;

namespace Selrelia.Client;

/// <summary>Запись активации на этом компьютере: ключ и всё, что нужно для проверки без сервера.</summary>
public sealed class ActivationData
{
    public string? Key { get; set; }
    /// <summary>Подписанная аренда (LeaseCodec).</summary>
    public string? Lease { get; set; }
    /// <summary>Ключи модулей из ответа сервера: класс → ключ.</summary>
    public Dictionary<string, string> ModuleKeys { get; set; } = new();
    public string? ServerUrl { get; set; }
    public DateTime? LastOkUtc { get; set; }
    /// <summary>Самое позднее время, виденное программой: часы, переведённые назад, видны по нему.</summary>
    public DateTime? LastSeenUtc { get; set; }
    public string? LastCode { get; set; }
    public string? LastMessage { get; set; }
    /// <summary>Сведения последнего ответа сервера, которых нет в аренде.</summary>
    public string? Licensee { get; set; }
    public int DevicesUsed { get; set; }
    public int DevicesMax { get; set; }
}

/// <summary>Состояние активации для экрана «Лицензия».</summary>
public sealed class ActStatus
{
    public ActMode Mode { get; set; }
    /// <summary>"ok" или причина (no_key, no_lease, lease_expired, clock_back, lease_invalid, код отказа сервера).</summary>
    public string Code { get; set; } = "";
    public string? Message { get; set; }
    public bool HasKey { get; set; }
    public string? Licensee { get; set; }
    public string? Plan { get; set; }
    public DateTime? SubscriptionEnd { get; set; }
    public int? SubscriptionDaysLeft { get; set; }
    public int DevicesUsed { get; set; }
    public int DevicesMax { get; set; }
    public DateTime? LeaseUntil { get; set; }
    public int? LeaseDaysLeft { get; set; }
    public DateTime? LastOkUtc { get; set; }
}

/// <summary>
/// Активация у лицензионного сервера: аренда (lease), её проверка без сети и защищённые модули.
/// Модуль открывается только, пока аренда подписана верным ключом, выдана этому устройству и не истекла.
/// </summary>
public sealed class LeaseClient
{
    readonly string _pub, _modulesDir, _serverUrl;
    readonly IActivationStore _store;
    readonly HttpMessageHandler? _handler;
    readonly Func<DateTime> _clock;
    TmClient? _tm;

    public string Device { get; }
    /// <summary>
    /// The address saved with the activation wins over the one passed to the constructor.
    /// </summary>
    public string ServerUrl => Load().ServerUrl ?? _serverUrl;

    /// <summary>Сервер выдал текст лицензии: его устанавливает программа.</summary>
    public event Func<string, (bool ok, string message)>? LicenseIssued;
    public event Action? Changed;

    public LeaseClient(string device, string publicKeyPem, string modulesDir, IActivationStore store,
        HttpMessageHandler? handler, Func<DateTime>? clock, string serverUrl)
    {
        Device = device; _pub = publicKeyPem; _modulesDir = modulesDir; _store = store;
        _handler = handler; _clock = clock ?? (() => DateTime.UtcNow); _serverUrl = serverUrl;
    }

    /// <summary>
    /// With nothing stored, callers get a fresh empty record, so they never see null.
    /// </summary>
    ActivationData Load() => _store.Load() ?? new ActivationData();
    public ActivationData Snapshot() => Load();

    // Один клиент на адрес: переданный обработчик живёт вместе с ним.
    TmClient Client(string url) => _tm != null && _tm.Base == ServerAddress.Parse(url, out _) ? _tm : _tm = new TmClient(url, _handler);

    (LeaseCodec.Verdict v, LeasePayload? p) Check(ActivationData d) =>
        LeaseCodec.Check(d.Lease ?? "", _pub, Device, _clock(), d.LastSeenUtc);

    /// <summary>
    /// Forged, wrong-device and any other verdict all report lease_invalid.
    /// </summary>
    static string Reason(LeaseCodec.Verdict v) => v switch
    {
        LeaseCodec.Verdict.Ok => "ok", LeaseCodec.Verdict.Missing => "no_lease",
        LeaseCodec.Verdict.Expired => "lease_expired", LeaseCodec.Verdict.ClockBack => "clock_back", _ => "lease_invalid",
    };

    public ActStatus Status()
    {
        var d = Load();
        DateTime now = _clock();
        // LastSeenUtc only moves forward and is written at most once a minute, so frequent status
        // calls do not rewrite the store. A clock set back behind it is reported as ClockBack.
        if (d.LastSeenUtc is null || now > d.LastSeenUtc.Value.AddMinutes(1)) { d.LastSeenUtc = now; _store.Save(d); }
        var (v, p) = Check(d);
        var st = new ActStatus
        {
            HasKey = d.Key != null, Licensee = d.Licensee, DevicesUsed = d.DevicesUsed, DevicesMax = d.DevicesMax,
            LastOkUtc = d.LastOkUtc, Message = d.LastMessage, Code = Reason(v),
        };
        // Plan and dates are shown only from a lease that is signed correctly and issued to this
        // device. An expired or clock-back lease still shows them.
        if (p != null && v is not (LeaseCodec.Verdict.Forged or LeaseCodec.Verdict.WrongDevice))
        {
            st.Plan = p.Plan; st.SubscriptionEnd = p.SubscriptionEnd; st.LeaseUntil = p.LeaseUntil;
            // Days round up: 36 hours left gives 2, and half a day past the end gives 0.
            st.SubscriptionDaysLeft = p.SubscriptionEnd is { } se ? (int)Math.Ceiling((se - now).TotalDays) : null;
            st.LeaseDaysLeft = (int)Math.Ceiling((p.LeaseUntil - now).TotalDays);
        }
        // A stored server refusal outranks the lease verdict until Accept clears it.
        if (d.LastCode != null) { st.Mode = ActMode.Denied; st.Code = d.LastCode; }
        else if (v == LeaseCodec.Verdict.Ok) st.Mode = p!.Trial ? ActMode.Trial : ActMode.Active;
        else if (v == LeaseCodec.Verdict.Missing && d.Key == null) { st.Mode = ActMode.None; st.Code = "no_key"; }
        else st.Mode = ActMode.NeedsServer;
        return st;
    }

    /// <summary>Сверка с сервером: сохранённый ключ активируется заново, без ключа — пробная аренда.</summary>
    public async Task<ActStatus> RefreshAsync()
    {
        var d = Load();
        // Only substantive refusals are caught. Network and server faults propagate and leave the
        // stored record as it was.
        try { Accept(d, d.Key != null ? await Client(ServerUrl).LeaseActivateAsync(d.Key, Device) : await Client(ServerUrl).LeaseTrialAsync(Device)); }
        catch (ClientException e) when (IsRefusal(e))
        {
            // Сервер отказал сохранённому ключу: подтверждение больше не действует.
            if (d.Key != null) { d.Lease = null; d.ModuleKeys.Clear(); }
            // For a trial refusal the existing lease and module keys are kept. Only the code and
            // message are recorded.
            Refused(d, e);
        }
        return Status();
    }

    public async Task<ActStatus> ActivateAsync(string url, string key)
    {
        var d = Load();
        key = key.Trim();
        var r = await Client(url).LeaseActivateAsync(key, Device);   // отказ новому ключу не трогает сохранённую активацию
        // The key reaches the store only through Accept, which saves after the new lease verifies.
        d.Key = key; d.ServerUrl = url;
        Accept(d, r);
        return Status();
    }

    /// <summary>Проверка ключа без активации: ничего не меняет.</summary>
    public Task<LeaseResponse> CheckAsync(string url, string key) => Client(url).LeaseCheckAsync(key.Trim(), Device);

    /// <summary>Перенос: сервер освобождает слот этого устройства, здесь ключ и аренда забываются.</summary>
    public async Task<LeaseResponse?> TransferAsync()
    {
        var d = Load();
        if (d.Key == null || d.Lease == null) return null;
        // Local data is forgotten only after the server answers. A failed transfer throws and
        // keeps the activation.
        var r = await Client(ServerUrl).LeaseTransferAsync(d.Key, Device, d.Lease);
        SignOut();
        return r;
    }

    /// <summary>Забыть ключ и аренду на этом компьютере.</summary>
    public void SignOut()
    {
        var d = Load();
        // ServerUrl and LastSeenUtc survive, so the address is remembered and clock-back detection
        // keeps its latest time.
        _store.Save(new ActivationData { ServerUrl = d.ServerUrl, LastSeenUtc = d.LastSeenUtc });
        Changed?.Invoke();
    }

    /// <summary>"ok", "not_downloaded" или причина, по которой модуль закрыт.</summary>
    public string ModuleState(string cls) => OpenModule(cls).Code;

    /// <summary>Расшифрованный модуль, только пока аренда действительна; иначе Bytes = null и причина.</summary>
    public (byte[]? Bytes, string Code) OpenModule(string cls)
    {
        var d = Load();
        // Without a lease, the code separates "never activated" from "key present but no lease".
        if (d.Lease == null) return (null, d.Key == null ? "no_key" : "no_lease");
        var (v, p) = Check(d);
        if (v != LeaseCodec.Verdict.Ok) return (null, Reason(v));
        var m = p!.Modules.FirstOrDefault(x => x.Class == cls);
        if (m == null || !d.ModuleKeys.TryGetValue(cls, out var key)) return (null, "no_module");
        var file = Path.Combine(_modulesDir, m.Id + ".mod");
        if (!File.Exists(file)) return (null, "not_downloaded");
        byte[]? plain;
        // A malformed base64 key or a FormatException from Decrypt both count as a failed decrypt.
        try { plain = ModuleCrypto.Decrypt(File.ReadAllBytes(file), Convert.FromBase64String(key)); }
        catch (FormatException) { plain = null; }
        // The expected hash is lowered before comparing. A failed decrypt or a mismatch both fall
        // through to deleting the file.
        if (plain != null && ModuleCrypto.Sha256Hex(plain) == m.PlainSha256.ToLowerInvariant()) return (plain, "ok");
        File.Delete(file);   // повреждённая копия: «Проверить» скачает модуль заново
        return (null, "bad_module");
    }

    /// <summary>Скачать модули аренды, которых нет в каталоге модулей.</summary>
    public async Task SyncModulesAsync(IProgress<double> progress)
    {
        var d = Load();
        var (v, p) = Check(d);
        if (v != LeaseCodec.Verdict.Ok) return;
        // Only files absent from disk are fetched. A file that is present is not checked here;
        // OpenModule verifies it when opened.
        var missing = p!.Modules.Where(m => !File.Exists(Path.Combine(_modulesDir, m.Id + ".mod"))).ToList();
        for (int i = 0; i < missing.Count; i++)
        {
            // This copies i for the progress callback, which runs later than this iteration.
            // Overall progress with 4 missing, half way through the second, is (1 + 0.5) / 4 =
            // 0.375.
            int done = i;
            await Client(ServerUrl).DownloadModuleAsync(missing[i].Id, d.Lease!, Path.Combine(_modulesDir, missing[i].Id + ".mod"),
                new Progress<double>(x => progress.Report((done + x) / missing.Count)));
        }
    }

    // Отказ сервера по существу (код есть, не сбой связи и не перегрузка).
    static bool IsRefusal(ClientException e) => e.Kind is ErrorKind.Rejected or ErrorKind.LicenseLimit && e.Code != "";

    void Refused(ActivationData d, ClientException e)
    {
        d.LastCode = e.Code; d.LastMessage = e.Message;
        _store.Save(d);
        Changed?.Invoke();
    }

    /// <summary>Принять ответ сервера: аренда проверяется тем же открытым ключом, что и без сети.</summary>
    void Accept(ActivationData d, LeaseResponse r)
    {
        DateTime now = _clock();
        // The response lease is checked against this device and the current clock before anything
        // is saved.
        if (LeaseCodec.Check(r.Lease ?? "", _pub, Device, now).verdict != LeaseCodec.Verdict.Ok)
            throw new ClientException(ErrorKind.Tampered, Loc.S("Ответ сервера активации не прошёл проверку подписи."), "lease_invalid");
        // Module keys are replaced as a whole, not merged.
        d.Lease = r.Lease; d.ModuleKeys = r.ModuleKeys; d.LastOkUtc = now;
        if (d.LastSeenUtc is null || now > d.LastSeenUtc) d.LastSeenUtc = now;
        // Success clears a previous refusal, so Status no longer reports Denied.
        d.LastCode = d.LastMessage = null;
        d.Licensee = r.Licensee; d.DevicesUsed = r.DevicesUsed; d.DevicesMax = r.DevicesMax;
        _store.Save(d);
        // The license text is passed on only after the record has been saved.
        if (r.License != null) LicenseIssued?.Invoke(r.License);
        Changed?.Invoke();
    }
}
