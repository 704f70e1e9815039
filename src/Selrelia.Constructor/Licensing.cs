/*
 * Keeps the constructor's current license in static properties. A token from the license file is
 * evaluated against the public key and this machine's id; the result is then replaced with an
 * Expired trial state when activation is not Active, and with an Invalid trial state when the
 * payload kind is "hosting". InstallToken and Install write the license file only when evaluation
 * is not Invalid, then call Load, so State always reflects what was stored. CheckCreate reads
 * State and returns an error message, or null when export and publishing are allowed.
 */
using System;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Selrelia.Client;
using Selrelia.Core;
using Selrelia.Core.Licensing;
using Selrelia.Core.Model;
using Selrelia.Server;
using Selrelia.UI;

namespace Selrelia.Constructor;

/// <summary>Лицензирование конструктора: установка и проверка файла лицензии (.tmlic).</summary>
public static class Licensing
{
    /// <summary>Фиксированный идентификатор устройства: привязанная лицензия не переносится на другие ПК.</summary>
    public static string MachineId { get; } = ComputeMachineId();

    /// <summary>
    /// Hashes the registry MachineGuid, or the machine name if that value is missing or the read
    /// throws, with a fixed prefix, and keeps the first 32 hex characters, so the id is stable
    /// across runs on one PC.
    /// </summary>
    static string ComputeMachineId()
    {
        try
        {
            var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid") as string;
            return Ids.Sha256Hex("testograf:" + (guid ?? System.Environment.MachineName))[..32];
        }
        catch { return Ids.Sha256Hex("testograf:" + System.Environment.MachineName)[..32]; }
    }

    public static string? Token { get; private set; }
    /// <summary>
    /// Until Load runs, State is the evaluation of no token, key or machine id.
    /// </summary>
    public static LicenseState State { get; private set; } = LicenseCodec.Evaluate(null, null, null);

    /// <summary>Открытый ключ проверки лицензий.</summary>
    public static string PublicKeyPem { get; set; } = LicenseCodec.EmbeddedPublicPem();

    public static (bool ok, string message) InstallToken(string token)
    {
        // Only an Invalid status blocks writing, so a token with another status, such as expired,
        // is still stored and then reloaded.
        var check = LicenseCodec.Evaluate(token, PublicKeyPem, machineId: MachineId);
        if (check.Status == LicenseStatus.Invalid) return (false, check.Message);
        System.IO.File.WriteAllText(Paths.File("license.tmlic"), token);
        Load();
        return (true, State.Message);
    }

    public static void Load()
    {
        var path = Paths.File("license.tmlic");
        Token = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
        State = LicenseCodec.Evaluate(Token, PublicKeyPem, machineId: MachineId);
        // Выданный сервером activation-код может отказать: лицензия теряет активную силу, экспорт и
        // публикация отключаются, данные остаются доступны — как при истечении подписки.
        if (State.Payload != null && Activation.C != null)
        {
            var act = Activation.C.Status();
            // Any mode other than Active keeps the payload but drops the limits to Trial; a Denied
            // result also passes on the server's message.
            if (act.Mode != ActMode.Active)
                State = new LicenseState {
                    Status = LicenseStatus.Expired, Payload = State.Payload,
                    Message = act.Mode == ActMode.Denied ? Activation.Reason(act.Code, act.Message) : Activation.Reason(act.Code),
                    Effective = Plans.Trial,
                };
        }
        // Функции активируются по лицензии: на хостинг (ASP.NET) ставится лицензия kind=hosting, а не
        // конструкторская; на конструкторе лицензия хостинга недействительна — это не лицензия конструктора.
        if (State.Payload != null && State.Payload.Kind == "hosting")
            State = new LicenseState { Status = LicenseStatus.Invalid,
                Message = Loc.S("Это лицензия хостинга для сервера, а не лицензия конструктора."),
                Effective = Plans.Trial };
    }

    public static (bool ok, string message) Install(string path)
    {
        var text = System.IO.File.ReadAllText(path);
        // Evaluated without a machine id; the stored file is evaluated again with it by Load, and
        // the returned message is whatever Load produced.
        var check = LicenseCodec.Evaluate(text, PublicKeyPem);
        if (check.Status == LicenseStatus.Invalid) return (false, check.Message);
        // A hosting license is refused here before writing, while Load also turns one already on
        // disk into Invalid.
        if (check.Payload?.Kind == "hosting")
            return (false, Loc.S("Это лицензия хостинга: её устанавливает администратор на сервере (команда admin org-license)."));
        System.IO.File.WriteAllText(Paths.File("license.tmlic"), text);
        Load();
        return (true, State.Message);
    }

    /// <summary>
    /// Returns null when creation is allowed, otherwise the first failing reason. For example, with
    /// MaxQuestions 10 and a project of 12 questions, the question-count message is returned even
    /// if exe is false.
    /// </summary>
    public static string? CheckCreate(Project p, bool exe = false, bool server = false)
    {
        if (!State.CanCreate)
            return State.Message + Loc.S(" Экспорт и публикация отключены до продления; проекты и результаты по-прежнему доступны.");
        var limits = State.Effective;
        if (limits.MaxQuestions is { } mq && p.Questions.Count > mq)
            return Loc.F("Ознакомительный режим допускает до {0} вопросов в тесте (в проекте {1}). Установите лицензию на вкладке «Лицензия».", mq, p.Questions.Count);
        if (exe && !limits.ExeExport) return Loc.S("Экспорт EXE недоступен по текущей лицензии.");
        return null;
    }

}
