using System.Net;
using System.Security.Cryptography;
using Dapper;
using Microsoft.Data.Sqlite;
using Selrelia.Core.Licensing;

namespace Selrelia.Server;

public partial class App
{
    /// <summary>
    /// Активация ключа на устройстве: ключ бота (TGR1…) или ключ этого сервера (license-key create).
    /// Устройство, уже записанное за ключом, получает свежую аренду; dryRun только проверяет.
    /// </summary>
    public LeaseResponse ActivateLease(string key, string device, IPAddress ip, bool dryRun) => Guarded(device, ip, () =>
        BotKeyRx.IsMatch(NormKey(key)) ? ActivateBotKey(key, device, ip, dryRun) : ActivateIssuedKey(key, device, ip, dryRun));

    /// <summary>Та же проверка, но устройство не регистрируется и слот не тратится.</summary>
    public LeaseResponse CheckLease(string key, string device, IPAddress ip) => ActivateLease(key, device, ip, true);

    /// <summary>Перенос: устройство, доказавшее арендой, что держит ключ, освобождает свой слот.</summary>
    public LeaseResponse TransferLease(string key, string device, string lease, IPAddress ip) => Guarded(device, ip, () =>
    {
        string keyId = KeyIdOf(key);
        using var signer = Signer();
        var p = LeaseCodec.Verify(lease, signer);
        return Db.Tx((c, t) =>
        {
            DateTime now = Now();
            // Ownership needs a lease that verifies, names this key and this device
            // (case-insensitive), and a device still on record. A lease kept after a transfer
            // fails here.
            if (p is null || p.KeyId != keyId || !string.Equals(p.Device, device, StringComparison.OrdinalIgnoreCase)
                || c.ExecuteScalar<long>("SELECT COUNT(*) FROM activation_devices WHERE key_id=@k AND device=@d", new { k = keyId, d = device }, t) == 0)
                throw new ApiException(403, "not_owner_device", "Сервер не признал это устройство владельцем ключа.");
            // Transfers are counted per key over the last TransferWindow (30 days), in Unix
            // seconds to match at_unix written below. Only rows strictly newer than the cut-off
            // count, so a key at TransferLimit gets 429 until its oldest transfer ages out.
            long since = new DateTimeOffset(now - TransferWindow).ToUnixTimeSeconds();
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM key_transfers WHERE key_id=@k AND at_unix>@s", new { k = keyId, s = since }, t) >= TransferLimit)
                throw new ApiException(429, "transfer_limit", $"Лимит переносов исчерпан: не больше {TransferLimit} за {TransferWindow.TotalDays:0} дней.");
            // The device is dropped and the transfer recorded in one transaction, so a failed
            // insert or audit leaves the device bound and uncounted.
            DropDevice(c, t, keyId, device);
            c.Execute("INSERT INTO key_transfers(key_id,device,at_unix) VALUES(@k,@d,@u)", new { k = keyId, d = device, u = new DateTimeOffset(now).ToUnixTimeSeconds() }, t);
            Audit(c, null, null, "activation", "lease.transfer", $"{keyId} ← {ShortDevice(device)} ip={ip}", t);
            // The caller's old lease is not revoked. ModulePathFor refuses it from now on because
            // the device row is gone.
            return new LeaseResponse { Ok = true, Code = "transferred", Message = "Ключ отвязан от этого устройства. Введите его на новом.", ServerTime = now };
        });
    });

    /// <summary>Ознакомительная аренда устройства с лимитами Plans.Trial.</summary>
    public LeaseResponse TrialLease(string device, IPAddress ip) => Guarded(device, ip, () => Db.Tx((c, t) =>
    {
        DateTime now = Now();
        // Update first, insert only if no row exists. A returning device keeps first_at and is
        // audited only on its first trial, but it still gets a fresh lease each call.
        if (c.Execute("UPDATE trial_devices SET last_at=@n WHERE device=@d", new { n = now, d = device }, t) == 0)
        {
            c.Execute("INSERT INTO trial_devices(device,first_at,last_at) VALUES(@d,@n,@n)", new { d = device, n = now }, t);
            Audit(c, null, null, "activation", "lease.trial", $"{ShortDevice(device)} ip={ip}", t);
        }
        return BuildLease("trial", device, "trial", true, null, now.AddDays(Opt.LeaseDays), Plans.Trial, null, null, 0, 0, now);
    }));

    /// <summary>Путь к модулю, который перечисляет предъявленная аренда (подпись, устройство, срок); иначе 403.</summary>
    public string ModulePathFor(string id, string leaseHeader, IPAddress ip) => Guarded(null, ip, () =>
    {
        using var signer = Signer();
        var p = LeaseCodec.Verify(leaseHeader, signer)
            ?? throw new ApiException(403, "lease_invalid", "Аренда не прошла проверку.");
        if (Now() > p.LeaseUntil) throw new ApiException(403, "lease_expired", "Срок аренды истёк. Обновите активацию.");
        // A lease stays signed and unexpired after its device is released or transferred, so
        // module downloads also check the live row. Trial leases are checked by device in
        // trial_devices, others by key and device in activation_devices.
        using (var c = Db.Open())
            if (c.ExecuteScalar<long>(p.Trial ? "SELECT COUNT(*) FROM trial_devices WHERE device=@d" : "SELECT COUNT(*) FROM activation_devices WHERE key_id=@k AND device=@d",
                    new { k = p.KeyId, d = p.Device }) == 0)
                throw new ApiException(403, "not_owner_device", "Устройство больше не записано за ключом.");
        // The module id is matched case-insensitively and then lowercased for the file lookup, so
        // 404 comes only after the lease allows the id.
        if (!p.Modules.Any(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase)))
            throw new ApiException(403, "no_module", "Аренда не даёт этот модуль.");
        return Path.GetFullPath(ModuleFile(id.ToLowerInvariant()) ?? throw new ApiException(404, "no_module", "Модуль не найден на сервере."));
    });

    /// <summary>Ответ с подписанной арендой, текстом лицензии и ключами разрешённых модулей.</summary>
    private LeaseResponse BuildLease(string keyId, string device, string plan, bool trial, DateTime? subEnd, DateTime leaseEnd,
        LicenseLimits limits, string? licenseToken, string? licensee, int used, int max, DateTime now)
    {
        // ModuleKeys is keyed by Class, so the allowed modules must have distinct classes or
        // ToDictionary throws.
        var mods = LoadModules().Where(m => ClassAllowed(m.Class, limits)).ToList();
        using var signer = Signer();
        var payload = new LeasePayload
        {
            Trial = trial, KeyId = keyId, Device = device, Plan = plan, IssuedAt = now, LeaseUntil = leaseEnd, SubscriptionEnd = subEnd,
            Modules = mods.Select(m => new ModuleInfo { Id = m.Id, Class = m.Class, Version = m.Version, PlainSha256 = m.PlainSha256, Size = m.Size }).ToList(),
        };
        return new LeaseResponse
        {
            Ok = true, Code = "ok", Message = trial ? "Ознакомительный режим." : $"Активация подтверждена до {leaseEnd:dd.MM.yyyy}.",
            License = licenseToken, Lease = LeaseCodec.Sign(payload, signer), ServerTime = now, LeaseUntil = leaseEnd, SubscriptionEnd = subEnd,
            DevicesUsed = used, DevicesMax = max, Plan = plan, Licensee = licensee, ModuleKeys = mods.ToDictionary(m => m.Class, m => m.Key),
        };
    }

    private static string DeviceLimitText(int used, int max) =>
        $"Ключ уже активирован на {used} из {max} устройств. Если вы сменили компьютер, на старом откройте «Лицензия» → «Перенести ключ на другой компьютер»; если доступа к нему нет — напишите владельцу.";

    // --- обслуживание ключей (license-key …) ---

    public List<(string Device, DateTime FirstAt)> KeyDevices(string id)
    {
        using var c = Db.Open();
        return c.Query<(string, DateTime)>("SELECT device, first_at FROM activation_devices WHERE key_id=@i ORDER BY first_at", new { i = id }).ToList();
    }

    /// <summary>Отвязать ключ (по тексту ключа) от всех устройств; возвращает число отвязанных.</summary>
    public int FreeKey(string key)
    {
        string keyId = KeyIdOf(key);
        return Db.Tx((c, t) =>
        {
            // Each device goes through DropDevice so machine_id is cleared too. With no devices, 0
            // is returned and the call is still audited.
            var devices = c.Query<string>("SELECT device FROM activation_devices WHERE key_id=@k", new { k = keyId }, t).ToList();
            foreach (var d in devices) DropDevice(c, t, keyId, d);
            Audit(c, null, null, "cli", "activation_key.free", $"{keyId} ×{devices.Count}", t);
            return devices.Count;
        });
    }

    public void ReleaseDevice(string id, string devicePrefix) => Db.Tx((c, t) =>
    {
        // Prefix matching is case-insensitive and done in memory. Exactly one match is required:
        // none gives 404, several give 409.
        var found = c.Query<string>("SELECT device FROM activation_devices WHERE key_id=@i", new { i = id }, t)
            .Where(d => d.StartsWith(devicePrefix, StringComparison.OrdinalIgnoreCase)).ToList();
        if (found.Count != 1)
            throw new ApiException(found.Count == 0 ? 404 : 409, found.Count == 0 ? "not_found" : "ambiguous_device",
                found.Count == 0 ? "Устройство не найдено у этого ключа." : "Префиксу подходит несколько устройств; укажите длиннее.");
        DropDevice(c, t, id, found[0]);
        Audit(c, null, null, "cli", "activation_key.release_device", $"{id} ← {ShortDevice(found[0])}", t);
        return 0;
    });

    /// <summary>Продлить подписку ключа: срок с активации, если он ещё не начался, иначе дата окончания.</summary>
    public void ExtendActivationKey(string id, int days)
    {
        if (days is < 1 or > 3650) throw new ApiException(400, "bad_days", "Срок — от 1 до 3650 дней.");
        Db.Tx((c, t) =>
        {
            var ak = c.QueryFirstOrDefault<ActivationKeyRow>("SELECT * FROM activation_keys WHERE id=@i", new { i = id }, t)
                ?? throw new ApiException(404, "not_found", "Ключ не найден.");
            // The extension counts from the later of expires_at and now. Expired 10 days ago plus
            // 30 gives 30 days from now; expiring in 5 days plus 30 gives 35. A never-activated
            // key gets the days added to its term instead.
            if (ak.ExpiresAt is { } e)
                c.Execute("UPDATE activation_keys SET expires_at=@e WHERE id=@i", new { e = (e > Now() ? e : Now()).AddDays(days), i = id }, t);
            else
                c.Execute("UPDATE activation_keys SET days=days+@d WHERE id=@i", new { d = days, i = id }, t);
            Audit(c, null, null, "cli", "activation_key.extend", $"{id} +{days} дн.", t);
            return 0;
        });
    }

    public void SetKeyMaxDevices(string id, int count)
    {
        using var c = Db.Open();
        // count is clamped to 1..50: 0 becomes 1 and 100 becomes 50. Devices already over a
        // lowered limit stay bound.
        if (c.Execute("UPDATE activation_keys SET max_devices=@m WHERE id=@i", new { m = Math.Clamp(count, 1, 50), i = id }) == 0)
            throw new ApiException(404, "not_found", "Ключ не найден.");
        Audit(c, null, null, "cli", "activation_key.set_devices", $"{id} ≤{Math.Clamp(count, 1, 50)}");
    }

    // --- внутреннее ---

    /// <summary>Ключ этого сервера: устройства из activation_devices, лимит max_devices, срок expires_at (с первой активации).</summary>
    private LeaseResponse ActivateIssuedKey(string key, string device, IPAddress ip, bool dryRun) => Db.Tx((c, t) =>
    {
        var ak = c.QueryFirstOrDefault<ActivationKeyRow>("SELECT * FROM activation_keys WHERE key_hash=@h", new { h = Sec.Hash(NormKey(key)) }, t)
            ?? throw new ApiException(404, "bad_key", "Ключ не найден. Проверьте, что он введён без ошибок.");
        if (ak.State == "revoked") throw new ApiException(403, "key_revoked", "Ключ отозван владельцем.");
        DateTime now = Now();
        // On first activation expires_at is null, so the term is now + days. The UPDATE below
        // stores it, and later activations reuse that date. The term therefore counts from first
        // activation.
        DateTime expires = ak.ExpiresAt ?? now.AddDays(ak.Days);
        // Activation is still allowed up to SubscriptionGraceDays after expiry. With 7 grace days,
        // a key that expired 5 days ago still activates.
        if (now > expires.AddDays(Opt.SubscriptionGraceDays))
            throw new ApiException(403, "key_expired", $"Подписка закончилась {expires:dd.MM.yyyy}. Продлите её у владельца.");
        var devices = c.Query<string>("SELECT device FROM activation_devices WHERE key_id=@k", new { k = ak.Id }, t).ToList();
        bool known = devices.Contains(device, StringComparer.OrdinalIgnoreCase);
        // A known device passes even when the count is at or above max_devices, for example after
        // the limit was lowered.
        if (!known && devices.Count >= ak.MaxDevices)
            throw new ApiException(409, "device_limit", DeviceLimitText(devices.Count, ak.MaxDevices));
        // dryRun returns before any write: no device is added and expires_at is not set, so a
        // check does not start the term.
        if (dryRun)
            return new LeaseResponse
            {
                Ok = true, Code = "ok", CanActivate = true,
                Message = known ? "Ключ действителен, активация получится." : "Ключ действителен и ещё не активирован на этом устройстве.",
                ServerTime = now, SubscriptionEnd = expires, DevicesUsed = devices.Count, DevicesMax = ak.MaxDevices, Plan = ak.Plan, Licensee = ak.Licensee,
            };
        if (!known)
        {
            c.Execute("INSERT INTO activation_devices(key_id,device,first_at,last_at) VALUES(@k,@d,@n,@n)", new { k = ak.Id, d = device, n = now }, t);
            devices.Add(device);
            Audit(c, null, null, "activation", "lease.device_add", $"{ak.Id} → {ShortDevice(device)} ({devices.Count}/{ak.MaxDevices})", t);
        }
        else c.Execute("UPDATE activation_devices SET last_at=@n WHERE key_id=@k AND device=@d", new { n = now, k = ak.Id, d = device }, t);
        // COALESCE keeps the first used_at. expires_at is rewritten with the same value after the
        // first activation.
        c.Execute("UPDATE activation_keys SET state='used', used_at=COALESCE(used_at,@n), expires_at=@e WHERE id=@i", new { n = now, e = expires, i = ak.Id }, t);
        DateTime leaseEnd = now.AddDays(Opt.LeaseDays);
        // A lease never outlives the subscription plus grace. With LeaseDays 30 and 10 days of
        // subscription and grace left, the lease ends in 10 days.
        if (leaseEnd > expires.AddDays(Opt.SubscriptionGraceDays)) leaseEnd = expires.AddDays(Opt.SubscriptionGraceDays);
        var limits = Plans.ForPlan(ak.Plan);
        using var signer = Signer();
        // NotBefore is 5 minutes before issue, so a client clock up to 5 minutes behind still
        // accepts the license.
        var payload = new LicensePayload
        {
            Kind = ak.Kind, Plan = ak.Plan, Licensee = ak.Licensee, OrderRef = "activation:" + ak.Id,
            IssuedAt = now, NotBefore = now.AddMinutes(-5), ExpiresAt = expires,
            GraceDays = Opt.SubscriptionGraceDays, Limits = limits, MachineId = device,
        };
        // devices.Count already includes a device added by this call.
        var lease = BuildLease(ak.Id, device, ak.Plan, false, expires, leaseEnd, limits,
            LicenseCodec.Sign(payload, signer), ak.Licensee, devices.Count, ak.MaxDevices, now);
        Audit(c, null, null, "activation", "lease.ok", $"{ak.Id} {ShortDevice(device)} до {leaseEnd:yyyy-MM-dd} ip={ip}", t);
        return lease;
    });

    /// <summary>Общее для запросов аренды: сервер выдаёт аренды, устройство указано, отказы с адреса считаются.</summary>
    private T Guarded<T>(string? device, IPAddress ip, Func<T> f)
    {
        // Rejections thrown before the try are not passed to LeaseFail.
        if (!LicenseAuthorityEnabled) throw new ApiException(501, "no_authority", "Этот сервер не выдаёт лицензии (не настроен ключ подписи).");
        // An address is blocked after 30 recorded failures within LeaseWindow (10 minutes).
        if (Limiter.IsBlocked("leasefail:" + ip, 30, LeaseWindow, out var w))
            throw new ApiException(429, "rate_limited", "Слишком много неудачных попыток. Подождите.", w);
        // A null device (module download) skips this check. A blank device or one longer than 128
        // characters is rejected.
        if (device is not null && (string.IsNullOrWhiteSpace(device) || device.Length > 128))
            throw new ApiException(400, "bad_device", "Не указан идентификатор устройства.");
        // Only client errors (status below 500) are recorded against the address. The exception is
        // rethrown unchanged.
        try { return f(); }
        catch (ApiException e) when (e.Status < 500)
        {
            LeaseFail(e.Code, device is null ? "module" : ShortDevice(device), ip);
            throw;
        }
    }

    private ECDsa Signer()
    {
        var k = ECDsa.Create();
        k.ImportFromPem(File.ReadAllText(Opt.LicenseSigningKeyFile!));
        return k;
    }

    /// <summary>Id ключа в activation_devices: для ключа бота — от его вида TGR1-XXXX-…, для своего — строка activation_keys.</summary>
    private string KeyIdOf(string key)
    {
        string norm = NormKey(key);
        // norm is "TGR1" plus 32 characters. They are regrouped into eight hyphenated blocks of 4
        // ("TGR1ABCDEFGH…" becomes "TGR1-ABCD-EFGH-…"), hashed, and the first 16 characters of the
        // hash are prefixed with "bot-". No database lookup is made.
        if (BotKeyRx.IsMatch(norm))
            return "bot-" + Sec.Hash("TGR1-" + string.Join("-", Enumerable.Range(0, 8).Select(i => norm.Substring(4 + i * 4, 4))))[..16];
        using var c = Db.Open();
        return c.ExecuteScalar<string?>("SELECT id FROM activation_keys WHERE key_hash=@h", new { h = Sec.Hash(norm) })
            ?? throw new ApiException(404, "bad_key", "Ключ не найден. Проверьте, что он введён без ошибок.");
    }

    /// <summary>Снять устройство с ключа; machine_id тоже, иначе миграция Db вернёт его при следующем запуске.</summary>
    private static void DropDevice(SqliteConnection c, SqliteTransaction t, string keyId, string device)
    {
        c.Execute("DELETE FROM activation_devices WHERE key_id=@k AND device=@d", new { k = keyId, d = device }, t);
        // COLLATE NOCASE clears a machine_id stored in a different case, matching the
        // case-insensitive device comparisons elsewhere.
        c.Execute("UPDATE activation_keys SET machine_id=NULL WHERE id=@k AND machine_id=@d COLLATE NOCASE", new { k = keyId, d = device }, t);
    }
}
