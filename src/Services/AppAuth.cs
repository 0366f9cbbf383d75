namespace Torrerio.Arsip.App.Services;

/// <summary>Login aplikasi (nama pengguna + hash kata sandi di <see cref="App.Settings"/>).</summary>
public static class AppAuth
{
    public static string EffectiveUsername => App.Settings.Username;

    public static bool IsLoginPassword(string password) =>
        PasswordHasher.Verify(password, App.Settings.PasswordHash ?? "");

    public static bool TryLogin(string username, string password) =>
        string.Equals(username.Trim(), EffectiveUsername, StringComparison.OrdinalIgnoreCase)
        && IsLoginPassword(password);

    /// <summary>Kunci layar dashboard dibuka dengan kata sandi login.</summary>
    public static bool TryUnlockScreen(string password) => IsLoginPassword(password);
}
