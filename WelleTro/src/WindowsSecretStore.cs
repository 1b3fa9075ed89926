using System.Security.Cryptography;
using System.Text;

namespace WelleTro;

/// <summary>
/// Small named secrets (the tunnel runtime key) kept for the current user only: on Windows as a
/// DPAPI (CurrentUser) blob, elsewhere in a file that only the owner may read or write. Nothing is
/// written to the settings file.
/// </summary>
public static class WindowsSecretStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WelleTro secret store v1");

    private static string SecretPath(string name) =>
        Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "secrets", name + ".bin");

    public static void Save(string name, string value)
    {
        var path = SecretPath(name);
        var directory = Path.GetDirectoryName(path)!;
        var plain = Encoding.UTF8.GetBytes(value);
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(path, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            return;
        }
        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.Delete(path);
        using var file = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
        });
        file.Write(plain);
    }

    /// <summary>Null when nothing is stored or the stored secret can no longer be read.</summary>
    public static string? Load(string name)
    {
        try
        {
            var path = SecretPath(name);
            if (!File.Exists(path))
                return null;
            var stored = File.ReadAllBytes(path);
            return Encoding.UTF8.GetString(OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser)
                : stored);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    public static void Delete(string name)
    {
        var path = SecretPath(name);
        if (File.Exists(path))
            File.Delete(path);
    }
}
