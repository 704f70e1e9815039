/*
 * Provides SHA-256 hex hashing, random URL-safe tokens, PBKDF2 password storage and a
 * sliding-window rate limiter. Passwords are stored as "pbkdf2$iterations$salt$hash", and
 * VerifyPassword reads the iteration count back from the stored string. RateLimiter keeps one
 * timestamp queue per key. Allow records hits, IsBlocked only inspects them, and Sweep removes
 * idle queues; Allow notices a removed queue and retries with a fresh one.
 */
namespace Selrelia.Server;

using System.Security.Cryptography;
using System.Collections.Concurrent;
using Selrelia.Core.Model;

public static class Sec
{
    public static string Hash(string s)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>
    /// URL-safe base64 without padding: the default 32 bytes give 43 characters.
    /// </summary>
    public static string RandomToken(int bytes = 32)
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var pbkdf2 = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, HashAlgorithmName.SHA256, 32);
        return "pbkdf2$210000$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(pbkdf2);
    }

    public static bool VerifyPassword(string password, string stored)
    {
        var p = stored.Split('$');
        // A stored value that does not split into four $-separated parts starting with pbkdf2
        // returns false instead of throwing.
        if (p.Length != 4 || p[0] != "pbkdf2") return false;
        var pbkdf2 = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(p[2]),
            int.Parse(p[1]), HashAlgorithmName.SHA256, 32);
        // The comparison takes the same time wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(pbkdf2, Convert.FromBase64String(p[3]));
    }

    /// <summary>Trim and collapse a name. Wording on a 422 is the entry's.</summary>
    public static (bool ok, string value, string error) CleanName(string? raw, bool required, string what = "Имя")
        => NameRules.Clean(raw, required, what);
}

public class RateLimiter
{
    private readonly ConcurrentDictionary<string, Queue<DateTime>> _hits = new();
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>true = allowed; otherwise after how many seconds to try again.</summary>
    public bool Allow(string key, int limit, TimeSpan window, out int retryAfterSec)
    {
        var now = Now();
        retryAfterSec = 0;
        var q = _hits.GetOrAdd(key, _ => new Queue<DateTime>());
        // Each key's queue is its own lock, so different keys never wait on each other.
        lock (q)
        {
            if (!_hits.TryGetValue(key, out var cur) || cur != q) return Allow(key, limit, window, out retryAfterSec);   // очередь снята Sweep — берём новую
            while (q.Count > 0 && now - q.Peek() > window) q.Dequeue();
            if (q.Count >= limit)
            {
                retryAfterSec = Math.Max(1, (int)Math.Ceiling((window - (now - q.Peek())).TotalSeconds));
                return false;
            }
            q.Enqueue(now);
            return true;
        }
    }

    /// <summary>Whether an allowed action would exceed the limit, without recording it.</summary>
    public bool IsBlocked(string key, int limit, TimeSpan window, out int retryAfterSec)
    {
        var now = Now();
        retryAfterSec = 0;
        // An unknown key has no hits and is never blocked; no queue is created for it.
        if (!_hits.TryGetValue(key, out var q)) return false;
        lock (q)
        {
            while (q.Count > 0 && now - q.Peek() > window) q.Dequeue();
            if (q.Count < limit) return false;
            retryAfterSec = Math.Max(1, (int)Math.Ceiling((window - (now - q.Peek())).TotalSeconds));
            return true;
        }
    }

    /// <summary>Drops stale buckets (a limiter would otherwise leak memory).</summary>
    public void Sweep()
    {
        var now = Now();
        foreach (var key in _hits.Keys)
            if (_hits.TryGetValue(key, out var q))
                lock (q)
                    if (q.Count == 0 || now - q.Peek() > TimeSpan.FromHours(1)) _hits.TryRemove(key, out _);
    }
}
