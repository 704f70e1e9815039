/*
 * ServerProfile holds one deployment server's connection data, and Profiles keeps the list in
 * memory, reading it from and writing it to profiles.json. Protect and Unprotect wrap the API
 * token with DPAPI for the current Windows user and Base64, so a stored token can only be
 * decrypted by that same user.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Selrelia.Core.Model;

namespace Selrelia.Constructor;

/// <summary>Профиль сервера развёртывания. API-токен хранится зашифрованным через DPAPI.</summary>
public class ServerProfile
{
    public string Id { get; set; } = Ids.New();
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>Тип развёртывания (по умолчанию custom).</summary>
    public string Kind { get; set; } = "custom";
    public string Login { get; set; } = "";
    /// <summary>
    /// Written through Profiles.Protect and read through Profiles.Unprotect.
    /// </summary>
    public string? TokenProtected { get; set; }          // DPAPI, base64
    public System.DateTime? TokenUntil { get; set; }
    /// <summary>Организация, которой выдан токен.</summary>
    public string? OrgName { get; set; }
}

public static class Profiles
{
    public static List<ServerProfile> Items { get; private set; } = new();
    private static bool _unread;   // файл профилей есть, но не прочитан — Save не затирает его

    public static void Load()
    {
        try
        {
            // A missing file or a null deserialization result yields an empty list; if reading
            // throws, Items keeps its previous contents.
            Items = System.IO.File.Exists(Paths.File("profiles.json"))
                ? Json.De<List<ServerProfile>>(System.IO.File.ReadAllBytes(Paths.File("profiles.json"))) ?? new() : new();
            _unread = false;
        }
        catch { _unread = true; }
    }

    public static void Save()
    {
        // Throwing here keeps an unreadable file from being replaced by the in-memory list; only a
        // later successful Load clears the flag.
        if (_unread) throw new IOException(Selrelia.Core.Loc.S("Не удалось прочитать файл: ") + Paths.File("profiles.json"));
        System.IO.File.WriteAllBytes(Paths.File("profiles.json"), Json.SerBytes(Items));
    }

    public static string? Protect(string s)
    {
        // Returns null instead of throwing when encryption fails.
        try { return System.Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }

    public static string? Unprotect(string? s)
    {
        // Returns null for null input, bad Base64, or data encrypted by another user or machine.
        try { return s == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(System.Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }
}
