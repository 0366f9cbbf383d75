/*
 * Keeps a random 32-byte master key for a vault in a vault.key JSON file under the vault root,
 * wrapped under the user password and, optionally, also under a recovery key, each with its own
 * 16-byte salt. Creating a vault or unlocking it puts the plain key into the static ActiveMEK and
 * passes its Base64 form to App.Services.AppDatabase.VaultDatabasePassword. SaveRecoveryKeyMapping
 * and ChangeUserPassword need ActiveMEK to be set already, because they rewrap that key instead of
 * reading it back from the file. Every wrap and unwrap goes through EncryptMEK/DecryptMEK, so
 * existing files depend on their settings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace Torrerio.Arsip.Vault.Services;

/// <summary>
/// JSON shape of vault.key: the wrapped keys and the salts are Base64 strings, and a null recovery
/// pair means no recovery key has been saved yet.
/// </summary>
public class VaultKeyStore
{
    public string? MachineId { get; set; }
    public string? MEK_EncryptedByUserPassword { get; set; }
    public string? UserPasswordSalt { get; set; }
    public string? MEK_EncryptedByRecoveryKey { get; set; }
    public string? RecoveryKeySalt { get; set; }
}

public static class VaultKeyManager
{
    /// <summary>
    /// PBKDF2 round count shared by wrapping and unwrapping; changing it makes entries wrapped
    /// under the old count undecryptable.
    /// </summary>
    private const int Iterations = 600_000;
    
    /// <summary>
    /// Plain master key for the session, null until InitializeNewVault or one of the unlock methods
    /// succeeds.
    /// </summary>
    public static byte[]? ActiveMEK { get; private set; }
    /// <summary>
    /// Yields an empty string while no key is active.
    /// </summary>
    public static string ActiveMEKBase64 => ActiveMEK != null ? Convert.ToBase64String(ActiveMEK) : "";

    private static string GetKeyStorePath(string vaultRoot) => Path.Combine(vaultRoot, "vault.key");

    /// <summary>
    /// Only checks that vault.key exists; its contents are not read.
    /// </summary>
    public static bool IsVaultProtected(string vaultRoot)
    {
        return File.Exists(GetKeyStorePath(vaultRoot));
    }

    public static bool HasRecoveryKeyConfigured(string vaultRoot)
    {
        string keyStorePath = GetKeyStorePath(vaultRoot);
        if (!File.Exists(keyStorePath)) return false;

        try
        {
            // Any read or parse failure is reported as "not configured".
            var store = JsonSerializer.Deserialize<VaultKeyStore>(File.ReadAllText(keyStorePath));
            return store?.MEK_EncryptedByRecoveryKey != null && store.RecoveryKeySalt != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes a fresh store that replaces any existing vault.key, so a recovery entry from an
    /// earlier file is dropped; machineId is stored as given.
    /// </summary>
    public static void InitializeNewVault(string vaultRoot, string userPassword, string machineId)
    {
        // Generate random 256-bit Master Encryption Key (MEK)
        byte[] mek = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(mek);
        }

        // Generate user password encryption salt
        byte[] saltUser = new byte[16];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(saltUser);
        }

        // Encrypt MEK with User Password
        byte[] encMEKWithPw = EncryptMEK(mek, userPassword, saltUser);

        var store = new VaultKeyStore
        {
            MachineId = machineId,
            MEK_EncryptedByUserPassword = Convert.ToBase64String(encMEKWithPw),
            UserPasswordSalt = Convert.ToBase64String(saltUser)
        };

        // The file is written before ActiveMEK is set, so a failed write throws and leaves no key
        // active.
        File.WriteAllText(GetKeyStorePath(vaultRoot), JsonSerializer.Serialize(store));
        ActiveMEK = mek;

        // Set the vault database password to the Master Encryption Key (MEK)
        App.Services.AppDatabase.VaultDatabasePassword = ActiveMEKBase64;
    }

    public static bool TryUnlockVault(string vaultRoot, string userPassword)
    {
        string keyStorePath = GetKeyStorePath(vaultRoot);
        if (!File.Exists(keyStorePath)) return false;

        string json = File.ReadAllText(keyStorePath);
        if (string.IsNullOrEmpty(json)) return false;

        var store = JsonSerializer.Deserialize<VaultKeyStore>(json);
        if (store?.MEK_EncryptedByUserPassword == null || store.UserPasswordSalt == null) return false;

        byte[] encMEK = Convert.FromBase64String(store.MEK_EncryptedByUserPassword);
        byte[] saltUser = Convert.FromBase64String(store.UserPasswordSalt);

        try
        {
            // A wrong password normally fails the padding check and throws into the catch below;
            // the length check rejects output that happens to pass padding but has the wrong size.
            byte[] decrypted = DecryptMEK(encMEK, userPassword, saltUser);
            if (decrypted.Length != 32) return false;
            ActiveMEK = decrypted;

            // Set the vault database password to the decrypted Master Encryption Key (MEK)
            App.Services.AppDatabase.VaultDatabasePassword = ActiveMEKBase64;
            return true;
        }
        catch
        {
            return false; // Wrong key / padding error
        }
    }

    /// <summary>
    /// Same steps as TryUnlockVault, but unwraps the recovery-key copy of the master key instead of
    /// the password copy.
    /// </summary>
    public static bool TryUnlockWithRecoveryKey(string vaultRoot, string recoveryKey)
    {
        string keyStorePath = GetKeyStorePath(vaultRoot);
        if (!File.Exists(keyStorePath)) return false;

        var store = JsonSerializer.Deserialize<VaultKeyStore>(File.ReadAllText(keyStorePath));
        if (store?.MEK_EncryptedByRecoveryKey == null || store.RecoveryKeySalt == null) return false;

        byte[] encMEK = Convert.FromBase64String(store.MEK_EncryptedByRecoveryKey);
        byte[] saltRec = Convert.FromBase64String(store.RecoveryKeySalt);

        try
        {
            byte[] decrypted = DecryptMEK(encMEK, recoveryKey, saltRec);
            if (decrypted.Length != 32) return false;
            ActiveMEK = decrypted;

            // Set the vault database password to the decrypted Master Encryption Key (MEK)
            App.Services.AppDatabase.VaultDatabasePassword = ActiveMEKBase64;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rewraps ActiveMEK under recoveryKey with a new random salt, replacing any earlier recovery
    /// entry while keeping the password entry as read from the file.
    /// </summary>
    public static void SaveRecoveryKeyMapping(string vaultRoot, string recoveryKey)
    {
        if (ActiveMEK == null) throw new InvalidOperationException("Vault must be unlocked first.");

        string keyStorePath = GetKeyStorePath(vaultRoot);
        // If the file holds JSON null, the store starts empty.
        var store = JsonSerializer.Deserialize<VaultKeyStore>(File.ReadAllText(keyStorePath)) ?? new VaultKeyStore();

        byte[] saltRec = new byte[16];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(saltRec);
        }

        byte[] encMEKWithRec = EncryptMEK(ActiveMEK, recoveryKey, saltRec);

        store.MEK_EncryptedByRecoveryKey = Convert.ToBase64String(encMEKWithRec);
        store.RecoveryKeySalt = Convert.ToBase64String(saltRec);

        File.WriteAllText(keyStorePath, JsonSerializer.Serialize(store));
    }

    /// <summary>
    /// Rewraps ActiveMEK under newPassword with a new salt, so the old password stops working while
    /// the recovery entry stays as it was; the old password is not checked here.
    /// </summary>
    public static void ChangeUserPassword(string vaultRoot, string newPassword)
    {
        if (ActiveMEK == null) throw new InvalidOperationException("Vault must be unlocked first.");

        string keyStorePath = GetKeyStorePath(vaultRoot);
        var store = JsonSerializer.Deserialize<VaultKeyStore>(File.ReadAllText(keyStorePath)) ?? new VaultKeyStore();

        byte[] newSaltUser = new byte[16];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(newSaltUser);
        }

        byte[] newEncMEKWithPw = EncryptMEK(ActiveMEK, newPassword, newSaltUser);

        store.MEK_EncryptedByUserPassword = Convert.ToBase64String(newEncMEKWithPw);
        store.UserPasswordSalt = Convert.ToBase64String(newSaltUser);

        File.WriteAllText(keyStorePath, JsonSerializer.Serialize(store));
    }

    /// <summary>
    /// Tests a password by unwrapping the password entry and comparing the result with ActiveMEK;
    /// returns false when the vault is locked, the file is missing or anything fails.
    /// </summary>
    public static bool VerifyCurrentVaultPassword(string vaultRoot, string password)
    {
        if (ActiveMEK == null) return false;
        string keyStorePath = GetKeyStorePath(vaultRoot);
        if (!File.Exists(keyStorePath)) return false;

        string json;
        try { json = File.ReadAllText(keyStorePath); }
        catch { return false; }

        var store = JsonSerializer.Deserialize<VaultKeyStore>(json);
        if (store?.MEK_EncryptedByUserPassword == null || store.UserPasswordSalt == null) return false;

        try
        {
            byte[] encMEK = Convert.FromBase64String(store.MEK_EncryptedByUserPassword);
            byte[] saltUser = Convert.FromBase64String(store.UserPasswordSalt);
            byte[] decrypted = DecryptMEK(encMEK, password, saltUser);
            // The comparison takes the same time wherever the bytes differ, and it also returns
            // false on a length mismatch.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(decrypted, ActiveMEK);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A per-user identifier in HKCU is created on the first call and reused afterwards; the "N"
    /// format gives 32 hex digits with no hyphens, upper-cased.
    /// </summary>
    public static string GetMachineId()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Torrerio\Arsip\Vault"))
        {
            string? id = key.GetValue("MachineId") as string;
            if (!string.IsNullOrEmpty(id))
            {
                return id;
            }

            id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            key.SetValue("MachineId", id);
            return id;
        }
    }

    // --- Internal Crypto Helpers ---
    private static byte[] EncryptMEK(byte[] mek, string password, byte[] salt)
    {
        // The key and the IV come from consecutive GetBytes calls on one derivation (the first 32
        // bytes, then the next 16), so DecryptMEK must read them in the same order.
        using var deriveBytes = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
        using var aes = Aes.Create();
        aes.Key = deriveBytes.GetBytes(32);
        aes.IV = deriveBytes.GetBytes(16);

        using var ms = new System.IO.MemoryStream();
        // Disposing the CryptoStream writes the final padded block, which must happen before
        // ms.ToArray.
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            cs.Write(mek, 0, mek.Length);
        }
        return ms.ToArray();
    }

    private static byte[] DecryptMEK(byte[] encryptedMek, string password, byte[] salt)
    {
        using var deriveBytes = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
        using var aes = Aes.Create();
        aes.Key = deriveBytes.GetBytes(32);
        aes.IV = deriveBytes.GetBytes(16);

        using var ms = new System.IO.MemoryStream();
        // The padding is checked when this stream is disposed, which is where a wrong password
        // throws.
        using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
        {
            cs.Write(encryptedMek, 0, encryptedMek.Length);
        }
        return ms.ToArray();
    }
}
