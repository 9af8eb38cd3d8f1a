using System.Security.Cryptography;
using System.Text;

namespace SqlClusterMonitor.Core;

/// <summary>Secrets (access token, passwords) in config.json.</summary>
public static class Secret
{
    /// <summary>
    /// Only values with this prefix are decrypted; anything else is taken as plain text.
    /// </summary>
    private const string Prefix = "dpapi:";

    // Fixed entropy. Protection against other programs of the same Windows user –
    // config.json is not portable (by design) and cannot protect against the same user.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NAF SQL Cluster Monitor/config.json/v1");

    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> ProblemList = new();

    /// <summary>Configuration items that could not be decrypted (label → reason).</summary>
    public static Dictionary<string, string> Problems { get { lock (Gate) return new Dictionary<string, string>(ProblemList); } }

    public static bool PlainTextFound { get; internal set; }

    public static bool IsProtected(string? value) => value?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    public static string Protect(string plain)
    {
        // Empty stays empty and is not encrypted; Unprotect returns it unchanged.
        if (plain.Length == 0) return "";
        // With CurrentUser scope only the same Windows user can decrypt, and only with the same
        // Entropy bytes.
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(cipher);
    }

    /// <summary>Decrypt; unencrypted text (manually entered) is returned as is.</summary>
    public static string Unprotect(string? stored)
    {
        // Null comes back as null despite the non-null return type.
        if (!IsProtected(stored)) return stored!;
        var b = Convert.FromBase64String(stored![Prefix.Length..]);
        // A malformed Base64 tail throws FormatException. Data from another user or with other
        // entropy throws CryptographicException.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(b, Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>Records an item that could not be decrypted.</summary>
    public static void Problem(string name, string reason) { lock (Gate) ProblemList[name] = reason; }

    /// <summary>Back to normal after the next save (read errors are only reported once).</summary>
    public static void Clear(string name) { lock (Gate) ProblemList.Remove(name); }
}
