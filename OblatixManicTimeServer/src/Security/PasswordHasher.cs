/*
 * Hashes passwords with salted PBKDF2-SHA256 and checks a password against a stored hash. The
 * iteration count is read back from the stored string, so hashes made with another count still
 * verify. TokenGenerator gives random tokens of 64 lowercase hex characters.
 */
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// One-way password hashes: PBKDF2 with SHA-256 and a random salt, stored as "iterations.salt.hash".
/// </summary>
public class PasswordHasher
{
	private const int Iterations = 100_000;

	public string HashPassword(string password)
	{
		var salt = RandomNumberGenerator.GetBytes(16);
		var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
		return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
	}

	public bool VerifyPassword(string? passwordHash, string password)
	{
		var parts = passwordHash?.Split('.');
		// A null hash, one that does not have exactly three dot-separated parts, or a non-numeric
		// count gives false rather than an exception.
		if (parts is not { Length: 3 } || !int.TryParse(parts[0], out var iterations))
			return false;
		var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[1]), iterations, HashAlgorithmName.SHA256, 32);
		return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[2]));
	}
}

public class TokenGenerator
{
	public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}
