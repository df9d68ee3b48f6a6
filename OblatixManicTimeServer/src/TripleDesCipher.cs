using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Reversible encryption of stored secrets (lock and reset secrets, tokens). The key is the
/// settings file's "SecretKey", generated into the file on first start.
/// </summary>
public static class TripleDesCipher
{
	private const string SecretKeySetting = "SecretKey";
	private static byte[]? _key;

	public static void Initialize(GlobalAppSettings appSettings)
	{
		var settings = appSettings.ReadSettingsFile();
		var key = settings.Value<string>(SecretKeySetting);
		if (key == null)
		{
			key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
			settings[SecretKeySetting] = key;
			appSettings.WriteSettingsFile(settings);
		}

		_key = Convert.FromBase64String(key);
	}

	public static string Encrypt(string text)
	{
		using var des = Create();
		var encrypted = des.EncryptCbc(Encoding.UTF8.GetBytes(text), des.IV);
		return Convert.ToBase64String(des.IV.Concat(encrypted).ToArray());
	}

	/// <summary>
	/// Null when the text was not encrypted with this server's key.
	/// </summary>
	public static string? Decrypt(string text)
	{
		try
		{
			using var des = Create();
			var bytes = Convert.FromBase64String(text);
			return Encoding.UTF8.GetString(des.DecryptCbc(bytes.AsSpan(8), bytes.AsSpan(0, 8)));
		}
		catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
		{
			return null;
		}
	}

	private static TripleDES Create()
	{
		var des = TripleDES.Create();
		des.Key = _key ?? throw new InvalidOperationException("The cipher key is not initialized.");
		return des;
	}
}
