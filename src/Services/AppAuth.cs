namespace Torrerio.Arsip.App.Services;

/// <summary>Login aplikasi (nama pengguna + hash kata sandi di <see cref="App.Settings"/>).</summary>
public static class AppAuth
{
    public static string EffectiveUsername => App.Settings.Username;

    public static bool TryLogin(string username, string password) =>
        string.Equals(username.Trim(), EffectiveUsername, StringComparison.OrdinalIgnoreCase)
        && PasswordHasher.Verify(password, App.Settings.PasswordHash ?? "");

    /// <summary>Kunci layar dashboard dibuka dengan kata sandi login.</summary>
    public static bool TryUnlockScreen(string password) =>
        PasswordHasher.Verify(password, App.Settings.PasswordHash ?? "");
}
