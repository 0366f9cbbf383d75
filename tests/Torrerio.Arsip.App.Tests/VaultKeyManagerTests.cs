/*
 * Checks the vault key manager in a temp root. InitializeNewVault creates a key that becomes both
 * ActiveMEKBase64 and AppDatabase.VaultDatabasePassword. Unlocking with the password or a saved
 * recovery key must put that same key back. The tests clear the database password first, so only a
 * successful unlock can set it again.
 */
using Torrerio.Arsip.App.Services;
using Torrerio.Arsip.Vault.Services;

namespace Torrerio.Arsip.App.Tests;

[Collection(VaultCollection.Name)]
public sealed class VaultKeyManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root, deleted in
    /// Dispose.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("arsip-kunci-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void CreateThenUnlockOnlyWithItsPassword()
    {
        VaultKeyManager.InitializeNewVault(_root, "rahasia", "MESIN-1");
        var key = VaultKeyManager.ActiveMEKBase64;
        Assert.True(VaultKeyManager.IsVaultProtected(_root));
        Assert.Equal(key, AppDatabase.VaultDatabasePassword);

        AppDatabase.VaultDatabasePassword = null;
        Assert.False(VaultKeyManager.TryUnlockVault(_root, "salah"));
        // A failed unlock leaves the database password unset.
        Assert.Null(AppDatabase.VaultDatabasePassword);
        Assert.True(VaultKeyManager.TryUnlockVault(_root, "rahasia"));
        Assert.Equal(key, AppDatabase.VaultDatabasePassword);
    }

    [Fact]
    public void RecoveryKeyUnlocksTheSameKey()
    {
        VaultKeyManager.InitializeNewVault(_root, "rahasia", "MESIN-1");
        var key = VaultKeyManager.ActiveMEKBase64;
        // Before a recovery key is saved, any recovery key fails.
        Assert.False(VaultKeyManager.TryUnlockWithRecoveryKey(_root, "ABCD-1234"));

        VaultKeyManager.SaveRecoveryKeyMapping(_root, "ABCD-1234");
        Assert.True(VaultKeyManager.HasRecoveryKeyConfigured(_root));
        AppDatabase.VaultDatabasePassword = null;
        Assert.False(VaultKeyManager.TryUnlockWithRecoveryKey(_root, "ABCD-9999"));
        Assert.True(VaultKeyManager.TryUnlockWithRecoveryKey(_root, "ABCD-1234"));
        Assert.Equal(key, AppDatabase.VaultDatabasePassword);
    }

    [Fact]
    public void ChangedPasswordReplacesTheOldOne()
    {
        VaultKeyManager.InitializeNewVault(_root, "lama", "MESIN-1");
        VaultKeyManager.SaveRecoveryKeyMapping(_root, "ABCD-1234");
        var key = VaultKeyManager.ActiveMEKBase64;

        // After the change, only the new password unlocks, while the key and the recovery mapping
        // stay the same.
        VaultKeyManager.ChangeUserPassword(_root, "baru");

        Assert.True(VaultKeyManager.VerifyCurrentVaultPassword(_root, "baru"));
        Assert.False(VaultKeyManager.VerifyCurrentVaultPassword(_root, "lama"));
        Assert.False(VaultKeyManager.TryUnlockVault(_root, "lama"));
        Assert.True(VaultKeyManager.TryUnlockVault(_root, "baru"));
        // The key itself stays, so the recovery key still opens the vault.
        Assert.True(VaultKeyManager.TryUnlockWithRecoveryKey(_root, "ABCD-1234"));
        Assert.Equal(key, VaultKeyManager.ActiveMEKBase64);
    }
}
