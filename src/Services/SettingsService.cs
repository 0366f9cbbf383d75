/*
 * Loads the app settings from the JSON settings file, fills in defaults for missing values, and
 * writes settings back. A missing file, or one that has no vault path, gives fresh settings with a
 * suggested vault path. When those settings have no hash, EnsurePasswordHash saves them to disk.
 * An unreadable file gives defaults that are not saved. ApplyFactoryAccountDefaults changes only
 * the object in memory, so the caller must call Save to keep the change.
 */
using System.IO;
using System.Text.Json;
using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Services;

public static class SettingsService
{
    /// <summary>
    /// The camelCase policy is why LoadOrCreate looks for the raw keys "showFileExtensions" and
    /// "isActivated". Changing the policy makes those checks miss.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private const string DefaultLoginUsername = "admin";

    /// <summary>Password awal saat settings.json belum ada atau kosong.</summary>
    private const string DefaultLoginPassword = "admin";

    public static AppSettings LoadOrCreate()
    {
        var path = VaultPathHelper.GetSettingsFilePath();
        if (!File.Exists(path))
        {
            var s = new AppSettings
            {
                VaultRootPath = VaultPathHelper.GetSuggestedVaultPath(),
                VaultConfigured = false,
                IsActivated = false
            };
            EnsurePasswordHash(s);
            return s;
        }

        try
        {
            var json = File.ReadAllText(path);
            var loaded = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
            // Settings without a vault path are replaced by a fresh object. If that object has no
            // password hash, EnsurePasswordHash saves it over the existing file.
            if (loaded is null || string.IsNullOrWhiteSpace(loaded.VaultRootPath))
            {
                var fallback = new AppSettings
                {
                    VaultRootPath = VaultPathHelper.GetSuggestedVaultPath(),
                    VaultConfigured = false,
                    IsActivated = false
                };
                EnsurePasswordHash(fallback);
                return fallback;
            }

            if (string.IsNullOrWhiteSpace(loaded.UiLanguage))
            {
                loaded.UiLanguage = "id";
            }

            // The key is searched for in the raw JSON because a deserialized false cannot be told
            // apart from the property's default. Files without the key get extensions shown.
            if (!json.Contains("\"showFileExtensions\"", StringComparison.OrdinalIgnoreCase))
            {
                loaded.ShowFileExtensions = true;
            }

            EnsureUsername(loaded);
            // A file with no isActivated key but with an activation timestamp is treated as
            // activated. An explicit isActivated value, even false, is kept.
            if (!json.Contains("\"isActivated\"", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(loaded.ActivatedAtUtc))
            {
                loaded.IsActivated = true;
            }

            // This runs last, so if it saves, the defaults filled in above are written too.
            EnsurePasswordHash(loaded);
            return loaded;
        }
        catch
        {
            // The unreadable file is not saved over here, so cancelling the setup that follows
            // keeps its vault path, account and activation.
            var fallback = new AppSettings
            {
                VaultRootPath = VaultPathHelper.GetSuggestedVaultPath(),
                VaultConfigured = false,
                IsActivated = false,
                PasswordHash = PasswordHasher.HashPassword(DefaultLoginPassword)
            };
            return fallback;
        }
    }

    private static void EnsureUsername(AppSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.Username))
        {
            s.Username = DefaultLoginUsername;
        }
    }

    /// <summary>
    /// It saves only when it fills in a hash, so loading a file that already has one never rewrites
    /// it.
    /// </summary>
    private static void EnsurePasswordHash(AppSettings s)
    {
        if (!string.IsNullOrWhiteSpace(s.PasswordHash))
        {
            return;
        }

        s.PasswordHash = PasswordHasher.HashPassword(DefaultLoginPassword);
        Save(s);
    }

    /// <summary>Username/password standar (pemulihan setelah "Lupa Kata Sandi" seperti aktivasi pertama).</summary>
    public static void ApplyFactoryAccountDefaults(AppSettings settings)
    {
        // This also clears activation, so checks on IsActivated fail until the machine is
        // activated again. Nothing is saved here.
        settings.Username = DefaultLoginUsername;
        settings.PasswordHash = PasswordHasher.HashPassword(DefaultLoginPassword);
        settings.IsActivated = false;
        settings.ActivatedAtUtc = null;
    }

    public static void Save(AppSettings settings)
    {
        // The directory is created first so that the first Save on a new machine can write the
        // file. WriteAllText replaces the whole file.
        var dir = System.IO.Path.GetDirectoryName(VaultPathHelper.GetSettingsFilePath());
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(VaultPathHelper.GetSettingsFilePath(), json);
    }
}
