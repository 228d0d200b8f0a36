/*
 * Keeps the launcher account as JSON encrypted with Windows DPAPI for the current user, stored in
 * a per-user local application data file unless the caller passes another path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PlayHub;

public static class AccountStore
{
    static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaVia", "PlayHub", "account.bin");

    /// <summary>
    /// Returns null when no file exists and throws if the decrypted JSON deserializes to null;
    /// DPAPI and JSON errors propagate unchanged.
    /// </summary>
    public static LauncherAccountInfo? Load(string? filePath = null)
    {
        var path = filePath ?? DefaultPath;
        return File.Exists(path)
            ? JsonSerializer.Deserialize<LauncherAccountInfo>(ProtectedData.Unprotect(File.ReadAllBytes(path), null,
                DataProtectionScope.CurrentUser)) ?? throw new InvalidDataException("Invalid saved account.")
            : null;
    }
    public static void Save(LauncherAccountInfo account, string? filePath = null)
    {
        var path = filePath ?? DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(account), null, DataProtectionScope.CurrentUser);
        // The data goes to a uniquely named sibling file that is then renamed over the target, so
        // a failure while writing leaves the previous file untouched.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, encrypted);
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Only the default path is cleared, regardless of any custom path given to Save or Load.
    /// </summary>
    public static void Clear() => File.Delete(DefaultPath);
}
