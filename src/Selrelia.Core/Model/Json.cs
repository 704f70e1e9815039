/*
 * Holds one set of System.Text.Json settings that the serialize, deserialize and clone helpers
 * here share, so model objects are written and read the same way. Also creates random lowercase
 * hex identifiers from the cryptographic random generator and SHA-256 hex digests of bytes or
 * UTF-8 text.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selrelia.Core.Model;

/// <summary>Shared JSON options: camelCase, enums as camelCase strings, case-insensitive reading.</summary>
public static class Json
{
    /// <summary>
    /// On write, null properties are omitted. Enums are written as camelCase strings but can also
    /// be read from integers. NaN and Infinity are accepted as named literals. Non-ASCII text such
    /// as Cyrillic is written unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Built from Opts with the copy constructor, so it differs only in indentation.
    /// </summary>
    public static readonly JsonSerializerOptions Pretty = new(Opts) { WriteIndented = true };

    public static string Ser<T>(T v, bool pretty = false) => JsonSerializer.Serialize(v, pretty ? Pretty : Opts);
    public static byte[] SerBytes<T>(T v) => JsonSerializer.SerializeToUtf8Bytes(v, Opts);
    public static T? De<T>(string s) => JsonSerializer.Deserialize<T>(s, Opts);
    public static T? De<T>(ReadOnlySpan<byte> b) => JsonSerializer.Deserialize<T>(b, Opts);
    /// <summary>
    /// Makes a deep copy by round-tripping through UTF-8 JSON. Only serializable properties carry
    /// over, and a property that was null comes back with its initializer value.
    /// </summary>
    public static T Clone<T>(T v) => De<T>(SerBytes(v))!;
}

/// <summary>Short random identifiers for objects inside the project.</summary>
public static class Ids
{
    /// <summary>
    /// New gives 12 hex characters from 6 bytes and Long gives 32 from 16. Sha256Hex always returns
    /// 64.
    /// </summary>
    public static string New() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
    public static string Long() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public static string Sha256Hex(byte[] b) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b)).ToLowerInvariant();
    public static string Sha256Hex(string s) => Sha256Hex(System.Text.Encoding.UTF8.GetBytes(s));
}
