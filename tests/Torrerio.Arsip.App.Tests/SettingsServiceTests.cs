/*
 * Checks settings loading and account defaults with XDG_DATA_HOME pointed at a temp folder. The
 * constructor sets the variable and each test reads or writes settings.json beneath it. Dispose
 * then restores the earlier value and removes the folder.
 */
using System.Security.Cryptography;
using Torrerio.Arsip.App.Models;
using Torrerio.Arsip.App.Services;

namespace Torrerio.Arsip.App.Tests;

/// <summary>XDG_DATA_HOME points at a temp folder, so no real settings file is touched.</summary>
public sealed class SettingsServiceTests : IDisposable
{
    readonly string _dataHome = Directory.CreateTempSubdirectory("arsip-xdg-").FullName;
    /// <summary>
    /// The earlier value is captured by the field initialiser, which runs before the constructor
    /// changes it.
    /// </summary>
    readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public SettingsServiceTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(_dataHome, true);
    }

    [Fact]
    public void FirstStartGivesAdminAdminAndKeepsIt()
    {
        var s = SettingsService.LoadOrCreate();

        Assert.Equal("admin", s.Username);
        Assert.True(PasswordHasher.Verify("admin", s.PasswordHash!));
        Assert.False(PasswordHasher.Verify("salah", s.PasswordHash!));
        Assert.False(s.IsActivated);
        Assert.True(File.Exists(Path.Combine(_dataHome, "Torrerio.Arsip", "settings.json")));
        // A second load reads the saved file instead of creating a new account, so the hash is
        // unchanged.
        Assert.Equal(s.PasswordHash, SettingsService.LoadOrCreate().PasswordHash);
        // Salted: the same password hashes differently each time; the older unsalted form still verifies.
        Assert.NotEqual(s.PasswordHash, PasswordHasher.HashPassword("admin"));
        // The older form is the uppercase hex SHA-256 of the password, with no salt.
        Assert.True(PasswordHasher.Verify("admin", Convert.ToHexString(SHA256.HashData("admin"u8))));
    }

    [Fact]
    public void UnreadableSettingsFileIsNotSavedOver()
    {
        var path = Path.Combine(_dataHome, "Torrerio.Arsip", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The JSON is cut off mid-value, so it cannot be parsed.
        File.WriteAllText(path, "{\"vaultRootPath\": \"D:/Arsip\", \"isActivated\": tr");

        // A file that cannot be parsed yields settings with no vault configured. The next line
        // shows the file is left exactly as it was.
        Assert.False(SettingsService.LoadOrCreate().VaultConfigured);
        Assert.Equal("{\"vaultRootPath\": \"D:/Arsip\", \"isActivated\": tr", File.ReadAllText(path));
    }

    [Fact]
    public void FactoryDefaultsResetAccountAndActivation()
    {
        var s = new AppSettings
        {
            Username = "siti",
            PasswordHash = PasswordHasher.HashPassword("rahasia"),
            IsActivated = true,
            ActivatedAtUtc = "2025-01-01T00:00:00Z",
        };

        // The reset changes the passed object in place, so the same instance is checked.
        SettingsService.ApplyFactoryAccountDefaults(s);

        Assert.Equal("admin", s.Username);
        Assert.True(PasswordHasher.Verify("admin", s.PasswordHash!));
        Assert.False(s.IsActivated);
        Assert.Null(s.ActivatedAtUtc);
    }
}
