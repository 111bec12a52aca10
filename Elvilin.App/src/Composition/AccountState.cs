/*
 * Stores the signed-in account in a per-user file encrypted with Windows DPAPI and moves an older
 * plain JSON file into that encrypted form. Load and Save share one static lock. Load never throws
 * and returns an empty snapshot when nothing can be read. ApplyTo and From copy the same eleven
 * fields between a snapshot and AppData in opposite directions.
 */
using System;
using System.IO;
using Elvilin.Core.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elvilin.Core;

namespace Elvilin.App.Composition;

/// <summary>
/// The active member account.
/// </summary>
internal sealed record AccountStateSnapshot(
    string VipName,
    string Password,
    string BookRight,
    string MovieRight,
    string FuncRight,
    string BindDevice,
    string DevelopRight,
    string AccessToken = "",
    string RefreshToken = "",
    DateTimeOffset? AccessTokenExpiresAt = null,
    DateTimeOffset? RefreshTokenExpiresAt = null);

internal static class AccountState
{
    /// <summary>
    /// Serializes Load and Save within the process, so a legacy migration and a normal write cannot
    /// overlap on the same files.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Elvilin");
    private static readonly string LegacyJsonPath = Path.Combine(DirectoryPath, "account.json");
    private static readonly string ProtectedPath = Path.Combine(DirectoryPath, "account.dat");

    public static AccountStateSnapshot Load()
    {
        lock (Gate)
        {
            try
            {
                // A missing file, a failed decryption, bad JSON or a null result all fall through
                // to the legacy JSON file below.
                if (File.Exists(ProtectedPath))
                {
                    var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(ProtectedPath), null, DataProtectionScope.CurrentUser);
                    var account = JsonSerializer.Deserialize<AccountStateSnapshot>(Encoding.UTF8.GetString(decrypted));
                    if (account is not null) return account;
                }
            }
            catch { }
            try
            {
                if (File.Exists(LegacyJsonPath))
                {
                    // When a legacy file is read, it is saved again in encrypted form before being
                    // deleted. A failed delete is ignored and the account is still returned,
                    // because the next Load finds the encrypted file first.
                    var account = JsonSerializer.Deserialize<AccountStateSnapshot>(File.ReadAllText(LegacyJsonPath));
                    if (account is not null)
                    {
                        SaveLocked(account);
                        try { File.Delete(LegacyJsonPath); } catch { }
                        return account;
                    }
                }
            }
            catch { }
            // Reached when neither file gives an account. All string fields are then empty and
            // both expiry times are null.
            return Empty();
        }
    }

    public static void Save(AccountStateSnapshot state)
    {
        lock (Gate)
        {
            SaveLocked(state);
            // Save also removes any legacy plaintext copy left behind, so after a save the account
            // exists only in encrypted form.
            try { if (File.Exists(LegacyJsonPath)) File.Delete(LegacyJsonPath); } catch { }
            AppLog.Info("账号缓存", $"本地账号缓存已保存：vipName={state.VipName}，路径={ProtectedPath}，修改时间={File.GetLastWriteTime(ProtectedPath):yyyy-MM-dd HH:mm:ss}");
        }
    }

    /// <summary>
    /// Expects the caller to hold Gate. It creates the directory when needed, because the first
    /// save may happen before the folder exists.
    /// </summary>
    private static void SaveLocked(AccountStateSnapshot state)
    {
        Directory.CreateDirectory(DirectoryPath);
        var plaintext = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state));
        var encrypted = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
        // The ciphertext goes to a .tmp file that then replaces account.dat. A crash during the
        // write therefore leaves the previous account.dat intact.
        var temporaryPath = ProtectedPath + ".tmp";
        File.WriteAllBytes(temporaryPath, encrypted);
        File.Move(temporaryPath, ProtectedPath, true);
    }

    public static void ApplyTo(AppData appData, AccountStateSnapshot state)
    {
        appData.VipName = state.VipName;
        appData.Password = state.Password;
        appData.BookRight = state.BookRight;
        appData.MovieRight = state.MovieRight;
        appData.FuncRight = state.FuncRight;
        appData.BindDevice = state.BindDevice;
        appData.DevelopRight = state.DevelopRight;
        appData.AccessToken = state.AccessToken;
        appData.RefreshToken = state.RefreshToken;
        appData.AccessTokenExpiresAt = state.AccessTokenExpiresAt;
        appData.RefreshTokenExpiresAt = state.RefreshTokenExpiresAt;
    }

    public static AccountStateSnapshot From(AppData appData) => new(
        appData.VipName,
        appData.Password,
        appData.BookRight,
        appData.MovieRight,
        appData.FuncRight,
        appData.BindDevice,
        appData.DevelopRight,
        appData.AccessToken,
        appData.RefreshToken,
        appData.AccessTokenExpiresAt,
        appData.RefreshTokenExpiresAt);

    public static AccountStateSnapshot Empty() => new("", "", "", "", "", "", "", "", "", null, null);
}
