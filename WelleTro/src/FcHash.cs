using System.Security.Cryptography;
using System.Text;

namespace WelleTro;

public static class FcHash
{
    /// <summary>
    /// The first <paramref name="length"/> lowercase hex digits of the text's SHA-256: a stable key
    /// for cache folders and file names.
    /// </summary>
    public static string Short(string text, int length = 16)
    {
        var hex = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")));
        return hex[..Math.Clamp(length, 1, hex.Length)];
    }

    /// <summary>
    /// Characters that Windows or Unix refuse in a file name become '_', so ids and titles can be
    /// used as names on every platform; an empty result becomes "item".
    /// </summary>
    public static string SafeFileName(string? text)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var safe = new string((text ?? "").Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(safe) ? "item" : (safe.Length <= 120 ? safe : safe[..120]);
    }
}
