using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Helpers;

/// <summary>
/// A colour that looks random but is the same for the same key: the first three bytes of the
/// key's SHA-256 hash as hex "RRGGBB".
/// </summary>
public static class RandomColorGenerator
{
	public static string GetRandomColor(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 3);
}
