/*
 * Checks license keys offline against an embedded public key and saves accepted keys to
 * preferences. A key is stripped of whitespace and must start with a fixed prefix. It is then
 * split into a base64url payload and signature, and the signature is verified with ECDSA over
 * SHA-256 before the payload JSON is read. HasValidKey runs the full check again on the saved key
 * each time it is read.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace Until.Services;

/// <summary>Offline verification of signed web-purchase license
/// keys.</summary>
public static class WebLicense
{
    public const string Product = "until";
    public const string BuyUrl =
        "https://shop.example/windows/until-countdown/";
    public const string Price = "$9.99";
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUZMVltTKs0PibxuQNuAgqy/hzU7BTxFIsiokBnbZhdwK/zUbFD795C13xCu64c7oy5k/Mi1lGsutz/Vt95iiTA==";
    private const string PrefKey = "bp_license_key";

    public static string SavedKey =>
        Preferences.Default.Get<string>(PrefKey, "");

    public static bool HasValidKey => IsValid(SavedKey);

    private static string Clean(string key) => new string(
        (key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    public static bool IsValid(string key)
    {
        try
        {
            var k = Clean(key);
            if (!k.StartsWith("BPL1-", StringComparison.Ordinal))
                return false;
            // Exactly one dot must follow the prefix, so "a.b.c" gives three parts and is
            // rejected.
            var parts = k[5..].Split('.');
            if (parts.Length != 2) return false;
            var payload = B64(parts[0]);
            var sig = B64(parts[1]);
            if (sig.Length != 64) return false;
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(PublicKey), out _);
            if (!ec.VerifyData(payload, sig, HashAlgorithmName.SHA256))
                return false;
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // If "p" or "k" is not a string, GetString throws, and the catch turns that into
            // false.
            return root.TryGetProperty("p", out var p)
                && p.GetString() == Product
                && root.TryGetProperty("k", out var kind)
                && kind.GetString() == "pro";
        }
        catch
        {
            return false;
        }
    }

    public static bool Activate(string key)
    {
        var k = Clean(key);
        if (!IsValid(k)) return false;
        // The cleaned form is stored, so SavedKey never holds whitespace.
        Preferences.Default.Set(PrefKey, k);
        return true;
    }

    private static byte[] B64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Converts base64url to standard base64 and restores padding: a length of 10 gets (4 - 2)
        // % 4 = 2 '=' characters, and a length of 8 gets none.
        return Convert.FromBase64String(
            s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
