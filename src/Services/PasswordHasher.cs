/*
 * Turns passwords into stored hex strings and checks candidates against them. HashPassword and the
 * two-part branch of Verify both go through Derive, so the iteration count and the 32-byte output
 * length agree on both sides.
 */
using System.Security.Cryptography;
using System.Text;

namespace Torrerio.Arsip.App.Services;

public static class PasswordHasher
{
    /// <summary>
    /// The count is not stored with the hash, so changing it makes every existing salted hash fail
    /// Verify.
    /// </summary>
    private const int Iterations = 600_000;

    /// <summary>Salted PBKDF2-SHA256, stored as "salt:hash" in hex.</summary>
    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(salt) + ":" + Convert.ToHexString(Derive(password, salt));
    }

    public static bool Verify(string password, string storedHashHex)
    {
        if (string.IsNullOrEmpty(storedHashHex))
        {
            return false;
        }

        try
        {
            var parts = storedHashHex.Split(':');
            // A hash without a salt part is the older unsalted SHA-256 form of earlier settings files.
            var h = parts.Length == 2
                ? Derive(password, Convert.FromHexString(parts[0]))
                : SHA256.HashData(Encoding.UTF8.GetBytes(password ?? ""));
            // parts[^1] is the hash part in both forms. FixedTimeEquals returns false when the
            // lengths differ. Bad hex in either part throws FormatException, which is caught
            // below.
            return CryptographicOperations.FixedTimeEquals(h, Convert.FromHexString(parts[^1]));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, Iterations, HashAlgorithmName.SHA256, 32);
}
