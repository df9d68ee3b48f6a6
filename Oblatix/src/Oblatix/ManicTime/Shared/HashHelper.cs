using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
	private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

	/// <summary>
	/// The SHA-256 hash of the UTF-8 text in base32 (RFC 4648, without padding); the same in every
	/// process, so it may be stored as a key.
	/// </summary>
	public static string GetHashAsBase32String(string text)
	{
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
		var result = new StringBuilder((hash.Length * 8 + 4) / 5);
		int buffer = 0, bits = 0;
		foreach (var b in hash)
		{
			buffer = (buffer << 8) | b;
			bits += 8;
			for (; bits >= 5; bits -= 5)
				result.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
		}
		if (bits > 0)
			result.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
		return result.ToString();
	}
}
