using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Selrelia.Core.Model;

namespace Selrelia.Core.Licensing;

/// <summary>Вид (объём) лицензии Тестмейкера: авторское ПО, хостинг тестов, сервер организации.</summary>
public static class LicenseKinds
{
    /// <summary>
    /// Kinds are plain strings, not an enum, so values other than these three are not covered by
    /// this type.
    /// </summary>
    public const string Author = "author";
    public const string Hosting = "hosting";
    public const string OrgServer = "org-server";
}

/// <summary>
/// Numbered from zero in declared order, so reordering changes their numeric values.
/// </summary>
public enum LicenseStatus { Valid, Grace, Expired, NotYetValid, Invalid, Missing }
