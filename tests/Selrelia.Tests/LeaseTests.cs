/*
 * Runs a real test server with a signing key the test generates, and drives it through
 * LeaseClient, TmClient and the server's license-key command line. InitializeAsync writes the
 * private key, keeps the public key for clients, and places an encrypted "player" module with its
 * JSON description in the modules directory before starting the server. Every test therefore meets
 * a server that can issue leases and serve that module. Expiry is reached by moving the server
 * clock through _s.App.Now and the client clock through an injected function. xUnit runs the
 * lifetime methods for each test instance, so each test gets its own directory, key and server.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Selrelia.Client;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;
using Selrelia.Server;
using Xunit;

namespace Selrelia.Tests;

/// <summary>Аренда лицензии: сервер (App.Lease.cs) и клиент (LeaseClient) вместе, с ключом подписи, созданным тестом.</summary>
public class LeaseTests : IAsyncLifetime
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "tm-lease-" + Guid.NewGuid().ToString("N"));
    string _keyFile = "", _pub = "";
    /// <summary>
    /// Random module content; every download or open is checked byte for byte against it.
    /// </summary>
    readonly byte[] _plain = RandomNumberGenerator.GetBytes(5000);
    string _modId = "";
    TestServer _s = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "mods"));
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        _keyFile = Path.Combine(_dir, "sign.pem");
        File.WriteAllText(_keyFile, k.ExportECPrivateKeyPem());
        _pub = k.ExportSubjectPublicKeyInfoPem();
        // Модуль player, зашифрованный ModuleCrypto, и его описание рядом.
        _modId = ModuleCrypto.NewId();
        var mk = ModuleCrypto.NewKey();
        // The module is stored encrypted under its own new key, and its description records that
        // key and the SHA-256 of the plaintext.
        File.WriteAllBytes(Path.Combine(_dir, "mods", _modId + ".mod"), ModuleCrypto.Encrypt(_plain, _modId, mk));
        File.WriteAllText(Path.Combine(_dir, "mods", _modId + ".json"), Json.Ser(new ModuleMeta
            { Id = _modId, Class = "player", Version = "1", Key = Convert.ToBase64String(mk), PlainSha256 = ModuleCrypto.Sha256Hex(_plain), CreatedAt = DateTime.UtcNow }));
        _s = await Start(true);
    }

    public async Task DisposeAsync()
    {
        await _s.DisposeAsync();
        // An IOException while deleting is ignored, so a file still held open does not fail the
        // test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Without authority no signing key file is set; Server_WithoutSigningKey_NoAuthority uses that
    /// to get a server that refuses leases.
    /// </summary>
    Task<TestServer> Start(bool authority) => TestServer.StartAsync(o =>
    {
        if (authority) o.LicenseSigningKeyFile = _keyFile;
        o.ModulesDir = Path.Combine(_dir, "mods");
        o.BotDbPath = Path.Combine(_dir, "bot.db");
    });

    /// <summary>
    /// The activation is kept as a JSON string, so each Load returns a fresh copy. Two clients
    /// given the same store see the same saved key and lease.
    /// </summary>
    sealed class MemStore : IActivationStore   // JSON, как DpapiStore конструктора
    {
        string? _j;
        public ActivationData? Load() => _j == null ? null : Json.De<ActivationData>(_j);
        public void Save(ActivationData d) => _j = Json.Ser(d);
    }

    /// <summary>
    /// A device id is 16 random bytes written as 32 lowercase hex characters.
    /// </summary>
    static string NewDevice() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// By default each client gets a new device, the test's public key and a fresh store. All
    /// default clients share the "client-mods" module folder under _dir.
    /// </summary>
    LeaseClient Client(string? device = null, IActivationStore? store = null, Func<DateTime>? clock = null, string? pub = null, string mods = "client-mods") =>
        new(device ?? NewDevice(), pub ?? _pub, Path.Combine(_dir, mods), store ?? new MemStore(), null, clock, _s.Url);

    /// <summary>
    /// The command must exit with 0. The key is cut from its output as four dash-joined groups of
    /// five characters from A–Z and 2–9.
    /// </summary>
    string CreateKey(params string[] extra)
    {
        var (code, o) = _s.Cli(["license-key", "create", "--licensee", "Школа 1", .. extra]);
        Assert.Equal(0, code);
        return Regex.Match(o, @"[A-Z2-9]{5}(-[A-Z2-9]{5}){3}").Value;
    }

    /// <summary>
    /// Refused asserts that the call throws ClientException and returns it, so tests can check its
    /// Code, Status or Kind.
    /// </summary>
    static async Task<ClientException> Refused(Func<Task> f) => await Assert.ThrowsAsync<ClientException>(f);

    [Fact]
    public async Task Client_TrialOnFirstRefresh_DownloadsAndOpensPlayer()
    {
        var c = Client();
        // A fresh client has no mode, and the player module reports "no_key".
        Assert.Equal((ActMode.None, "no_key"), (c.Status().Mode, c.ModuleState("player")));
        // A refresh without a key gets a trial lease. The module stays "not_downloaded" until
        // SyncModulesAsync fetches it; after that, opening it gives back the original plaintext.
        var st = await c.RefreshAsync();
        Assert.Equal(ActMode.Trial, st.Mode);
        Assert.NotNull(c.Snapshot().Lease);
        Assert.Equal("not_downloaded", c.ModuleState("player"));
        await c.SyncModulesAsync(new Progress<double>());
        Assert.Equal("ok", c.ModuleState("player"));
        Assert.Equal(_plain, c.OpenModule("player").Bytes);
    }

    [Fact]
    public async Task Client_Activate_Check_WrongKey()
    {
        string key = CreateKey("--days", "30");
        var c = Client();
        string? issued = null;
        // The handler captures the license token issued on activation and accepts it.
        c.LicenseIssued += t => { issued = t; return (true, ""); };
        // CheckAsync only asks the server: the client stores no key and the server binds no
        // device.
        var chk = await c.CheckAsync(_s.Url, key);
        Assert.True(chk.Ok && chk.CanActivate);
        Assert.Equal(0, chk.DevicesUsed);
        Assert.Null(c.Snapshot().Key);                      // проверка ничего не меняет
        Assert.Empty(_s.App.KeyDevices(_s.App.ListActivationKeys()[0].Id));

        var st = await c.ActivateAsync(_s.Url, key);
        // A new key allows one device by default, and "--days 30" gives 30 days left from
        // activation.
        Assert.Equal((ActMode.Active, true, "Школа 1", 1, 1, 30), (st.Mode, st.HasKey, st.Licensee, st.DevicesUsed, st.DevicesMax, st.SubscriptionDaysLeft));
        // The captured token must verify with the test public key for this client's device.
        var lic = LicenseCodec.Evaluate(issued, _pub, machineId: c.Device);
        Assert.Equal((LicenseStatus.Valid, "Школа 1"), (lic.Status, lic.Payload!.Licensee));
        Assert.Contains("до " + DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd"), _s.Cli("license-key", "list").Out);

        // A wrong key fails with "bad_key" without touching the saved activation, and a later
        // refresh still confirms the stored key.
        var e = await Refused(() => c.ActivateAsync(_s.Url, "AAAAA-BBBBB-CCCCC-DDDDD"));
        Assert.Equal("bad_key", e.Code);
        Assert.Equal((ActMode.Active, "ok", key), (c.Status().Mode, c.Status().Code, c.Snapshot().Key));   // сохранённая активация цела
        Assert.Equal(ActMode.Active, (await c.RefreshAsync()).Mode);   // сохранённый ключ снова подтверждён
    }

    [Fact]
    public async Task Server_DeviceLimit_Transfer_AndItsLimit()
    {
        string key = CreateKey();
        var a = Client(); var b = Client();
        await a.ActivateAsync(_s.Url, key);
        // The key's single device slot is taken by a, so b is refused with "device_limit" and
        // stays without a mode.
        Assert.Equal("device_limit", (await Refused(() => b.ActivateAsync(_s.Url, key))).Code);
        Assert.Equal(ActMode.None, b.Status().Mode);
        // чужая аренда не доказывает владение
        using (var tm = new TmClient(_s.Url))
            Assert.Equal("not_owner_device", (await Refused(() => tm.LeaseTransferAsync(key, b.Device, a.Snapshot().Lease!))).Code);

        // Transferring frees a's slot and clears its key and lease, so b can then activate.
        Assert.Equal("transferred", (await a.TransferAsync())!.Code);
        Assert.Equal((null, null, ActMode.None), (a.Snapshot().Key, a.Snapshot().Lease, a.Status().Mode));
        Assert.Equal(ActMode.Active, (await b.ActivateAsync(_s.Url, key)).Mode);
        // Transfers so far: a's first, then b, then a. b's next one is the fourth and is refused,
        // and b keeps the key.
        await b.TransferAsync(); await a.ActivateAsync(_s.Url, key);
        await a.TransferAsync(); await b.ActivateAsync(_s.Url, key);
        Assert.Equal("transfer_limit", (await Refused(() => b.TransferAsync())).Code);   // четвёртый за 30 дней
        Assert.Equal(key, b.Snapshot().Key);
        // Moving the server clock 31 days ahead puts the earlier transfers outside the window, so
        // a transfer is allowed again.
        _s.App.Now = () => DateTime.UtcNow.AddDays(31);
        Assert.Equal("transferred", (await b.TransferAsync())!.Code);
    }

    [Fact]
    public async Task Server_BotKey_FromOwnBotDatabase()
    {
        using (var db = new SqliteConnection("Data Source=" + _s.Opt.BotDbPath + ";Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            // The schema comes from the repository's stubs/bot-db.sql. Three licenses are added:
            // one that expires in 40 days, one with the fourth value set to 1, and one that
            // expired 10 days ago.
            cmd.CommandText = File.ReadAllText(Path.Combine(RepoRoot(), "stubs", "bot-db.sql")) +
                "INSERT INTO licenses VALUES('TGR1-AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-HHHH','author',$e,0,'testograf')," +
                "('TGR1-AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-2222','author',$e,1,'testograf')," +
                "('TGR1-AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-3333','author',$old,0,'testograf')";
            // The expiry is a fractional Unix time, so the server must accept non-integer seconds.
            cmd.Parameters.AddWithValue("$e", DateTimeOffset.UtcNow.AddDays(40).ToUnixTimeSeconds() + 0.5);
            cmd.Parameters.AddWithValue("$old", DateTimeOffset.UtcNow.AddDays(-10).ToUnixTimeSeconds());
            cmd.ExecuteNonQuery();
        }
        using var tm = new TmClient(_s.Url);
        string dev = NewDevice();
        // The key is given in lowercase with no dashes and still checks out, so the server
        // normalises key spelling.
        Assert.True((await tm.LeaseCheckAsync("tgr1aaaabbbbccccddddeeeeffffgggghhhh", dev)).CanActivate);
        var r = await tm.LeaseActivateAsync("TGR1-AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-HHHH", dev);
        var (v, p) = LeaseCodec.Check(r.Lease!, _pub, dev, DateTime.UtcNow);
        // The lease verifies with the test key for this device as a non-trial "author" plan using
        // one device. Its end is 14 days ahead, compared by date only.
        Assert.Equal((LeaseCodec.Verdict.Ok, "author", false, 1), (v, p!.Plan, p.Trial, r.DevicesUsed));
        Assert.Equal(DateTime.UtcNow.AddDays(14).Date, r.LeaseUntil!.Value.Date);
        // The flagged key is refused as revoked, the expired one as expired, and an unknown or
        // too-short key as "bad_key".
        foreach (var (k, code) in new[] { ("TGR1-AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-2222", "key_revoked"), ("TGR1-AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-3333", "key_expired"),
                                          ("TGR1-AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-7777", "bad_key"), ("TGR1-AAAA", "bad_key") })
            Assert.Equal(code, (await Refused(() => tm.LeaseActivateAsync(k, dev))).Code);
        // A second device on the valid bot key hits the device limit.
        Assert.Equal("device_limit", (await Refused(() => tm.LeaseActivateAsync("TGR1-AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-HHHH", NewDevice()))).Code);
    }

    /// <summary>
    /// Walks up from the test output directory to the folder holding Selrelia.slnx. If no ancestor
    /// has it, d becomes null and the loop throws.
    /// </summary>
    static string RepoRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Selrelia.slnx"))) d = d.Parent!;
        return d.FullName;
    }

    [Fact]
    public async Task Server_ModuleRefusedWithoutValidLease()
    {
        using var tm = new TmClient(_s.Url);
        string dev = NewDevice(), file = Path.Combine(_dir, "m.mod");
        // A trial lease is enough to download the module, and the key listed for "player" in the
        // response decrypts it to the original bytes.
        var r = await tm.LeaseTrialAsync(dev);
        await tm.DownloadModuleAsync(_modId, r.Lease!, file);
        Assert.Equal(_plain, ModuleCrypto.Decrypt(File.ReadAllBytes(file), Convert.FromBase64String(r.ModuleKeys["player"])));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The forged lease names a real device and module but is signed by another key.
        string forged = LeaseCodec.Sign(new LeasePayload { Trial = true, KeyId = "trial", Device = dev, LeaseUntil = DateTime.UtcNow.AddDays(1),
            Modules = [new ModuleInfo { Id = _modId }] }, other);
        // An empty lease and the forged one both fail with "lease_invalid"; a valid lease asking
        // for an unknown module id gets "no_module".
        foreach (var (lease, id, code) in new[] { ("", _modId, "lease_invalid"), (forged, _modId, "lease_invalid"), (r.Lease!, ModuleCrypto.NewId(), "no_module") })
            Assert.Equal(code, (await Refused(() => tm.DownloadModuleAsync(id, lease, file))).Code);
        // With the server clock 15 days ahead, the trial lease has run out and the download is
        // refused with 403.
        _s.App.Now = () => DateTime.UtcNow.AddDays(15);
        var e = await Refused(() => tm.DownloadModuleAsync(_modId, r.Lease!, file));
        Assert.Equal((403, "lease_expired"), (e.Status, e.Code));
    }

    [Fact]
    public async Task Server_WithoutSigningKey_NoAuthority()
    {
        await using var s = await Start(false);
        using var tm = new TmClient(s.Url);
        var e = await Refused(() => tm.LeaseTrialAsync(NewDevice()));
        // Without a signing key the server answers 501 "no_authority", and the key-creation
        // command exits with 1.
        Assert.Equal((501, "no_authority"), (e.Status, e.Code));
        Assert.Equal(1, s.Cli("license-key", "create", "--licensee", "X").Code);
    }

    [Fact]
    public async Task Cli_LicenseKeyCommands()
    {
        string key = CreateKey("--devices", "2", "--days", "30", "--note", "класс");
        // Each test has its own server and so a single key; its id is the first space-separated
        // word of the list output.
        string Id() => _s.Cli("license-key", "list").Out.Split(' ')[0];
        Assert.Contains("срок 30 дн. с активации  устройств ≤2  класс", _s.Cli("license-key", "list").Out);
        // Before first activation, extending adds to the term counted from activation: 30 + 5 = 35
        // days.
        Assert.Equal(0, _s.Cli("license-key", "extend", "--id", Id(), "--days", "5").Code);   // ещё не активирован: срок с активации растёт
        Assert.Contains("срок 35 дн.", _s.Cli("license-key", "list").Out);

        using var tm = new TmClient(_s.Url);
        // The device ids are forced to start with "aaaa" and "bbbb", so release-device can select
        // the first one by that prefix alone.
        string d1 = "aaaa" + NewDevice()[4..], d2 = "bbbb" + NewDevice()[4..];
        await tm.LeaseActivateAsync(key, d1); await tm.LeaseActivateAsync(key, d2);
        var dev = _s.Cli("license-key", "devices", "--id", Id()).Out;
        Assert.Contains(d1, dev); Assert.Contains(d2, dev);
        Assert.Equal(0, _s.Cli("license-key", "release-device", "--id", Id(), "--device", "aaaa").Code);
        Assert.DoesNotContain(d1, _s.Cli("license-key", "devices", "--id", Id()).Out);
        Assert.Equal(0, _s.Cli("license-key", "set-devices", "--id", Id(), "--count", "5").Code);
        // After activation the 35-day term runs from today; another 10 days gives an end 45 days
        // from now.
        Assert.Equal(0, _s.Cli("license-key", "extend", "--id", Id(), "--days", "10").Code);
        Assert.Contains($"до {DateTime.UtcNow.AddDays(45):yyyy-MM-dd}  устройств ≤5", _s.Cli("license-key", "list").Out);
        // One device is still bound when the key is freed; afterwards the device list is empty.
        Assert.Contains("было 1", _s.Cli("license-key", "free", "--key", key).Out);
        Assert.Equal("", _s.Cli("license-key", "devices", "--id", Id()).Out);

        // Revoking blocks activation with "key_revoked"; reset makes the key usable again for the
        // same device.
        Assert.Equal(0, _s.Cli("license-key", "revoke", "--id", Id()).Code);
        Assert.Equal("key_revoked", (await Refused(() => tm.LeaseActivateAsync(key, d1))).Code);
        Assert.Equal(0, _s.Cli("license-key", "reset", "--id", Id()).Code);
        Assert.True((await tm.LeaseActivateAsync(key, d1)).Ok);
    }

    [Fact]
    public async Task Client_Offline_LeaseChecks()
    {
        // The client clock returns the captured now, so changing now moves the client's time
        // without touching the server.
        DateTime now = DateTime.UtcNow;
        var store = new MemStore();
        var c = Client(store: store, clock: () => now);
        await c.RefreshAsync();
        await c.SyncModulesAsync(new Progress<double>());
        Assert.Equal("ok", c.ModuleState("player"));
        // Module opens the player module and returns its code; it checks that bytes come back only
        // when the code is "ok".
        string Module(LeaseClient x) { var (b, code) = x.OpenModule("player"); Assert.True(b == null || code == "ok"); return code; }
        var f = Path.Combine(_dir, "client-mods", _modId + ".mod");
        var good = File.ReadAllBytes(f);
        // Flipping the lowest bit of the last byte damages the downloaded file, so opening reports
        // "bad_module".
        var bad = (byte[])good.Clone(); bad[^1] ^= 1; File.WriteAllBytes(f, bad);
        Assert.Equal("bad_module", Module(c));
        await c.SyncModulesAsync(new Progress<double>());                    // «Проверить» скачивает модуль заново
        Assert.Equal("ok", Module(c));

        // 15 days ahead the stored lease has expired; the status turns to NeedsServer and keeps
        // that later time.
        now = DateTime.UtcNow.AddDays(15);
        Assert.Equal(("lease_expired", ActMode.NeedsServer), (Module(c), c.Status().Mode));   // Status запомнил время
        // Going back to 1 day ahead is earlier than the time already seen, so both the module and
        // the status report "clock_back".
        now = DateTime.UtcNow.AddDays(1);
        Assert.Equal(("clock_back", "clock_back"), (Module(c), c.Status().Code));
        now = DateTime.UtcNow.AddDays(15);
        // A client with the same store but a new device id cannot use a lease issued to another
        // device.
        Assert.Equal("lease_invalid", Module(Client(store: store, clock: () => now)));   // другое устройство
        // This client has the same device but checks signatures with the product's embedded key,
        // so the lease signed by the test key is invalid. Refresh fails as Tampered and leaves the
        // stored lease unchanged.
        var real = Client(device: c.Device, store: store, pub: LicenseCodec.EmbeddedPublicPem());   // ключ продукта
        Assert.Equal("lease_invalid", Module(real));
        var lease = store.Load()!.Lease;
        Assert.Equal(ErrorKind.Tampered, (await Refused(() => real.RefreshAsync())).Kind);
        Assert.Equal(lease, store.Load()!.Lease);
    }
}
