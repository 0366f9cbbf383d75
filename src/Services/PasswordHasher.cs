using System.Security.Cryptography;
using System.Text;

namespace Torrerio.Arsip.App.Services;

public static class PasswordHasher
{
    public static string HashPassword(string password)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(password ?? ""));
        return Convert.ToHexString(bytes);
    }

    public static bool Verify(string password, string storedHashHex)
    {
        if (string.IsNullOrEmpty(storedHashHex))
        {
            return false;
        }

        var h = HashPassword(password);
        return string.Equals(h, storedHashHex, StringComparison.OrdinalIgnoreCase);
    }
}
