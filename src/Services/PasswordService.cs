/*
 * Hashes passwords with PBKDF2-SHA256 at 100,000 iterations and a random 16-byte salt, storing
 * "salt:key" in Base64. Verification re-derives the key using the stored salt.
 */
using System.Security.Cryptography;
using System.Text;

namespace ESP32_Controller.Services;

public static class PasswordService
{
    public static string HashPassword(string password)
    {
        // Generate 16-byte salt
        byte[] salt = RandomNumberGenerator.GetBytes(16);

        // Derive key (PBKDF2)
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            100000,
            HashAlgorithmName.SHA256,
            32);

        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(key);
    }

    /// <summary>
    /// Blank values and values that don't split into exactly two parts fail. The derived length
    /// follows the stored key, and FixedTimeEquals compares without stopping at the first differing
    /// byte.
    /// </summary>
    public static bool VerifyPassword(string password, string storedHash)
    {
        if (string.IsNullOrWhiteSpace(storedHash))
            return false;

        var parts = storedHash.Split(':');
        if (parts.Length != 2)
            return false;

        var salt = Convert.FromBase64String(parts[0]);
        var key = Convert.FromBase64String(parts[1]);

        var testKey = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            salt,
            100000,
            HashAlgorithmName.SHA256,
            key.Length);

        return CryptographicOperations.FixedTimeEquals(testKey, key);
    }
}
