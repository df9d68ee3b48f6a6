/*
 * Typed readers for the outgoing mail settings: each reads one fixed key from a settings snapshot,
 * so the key strings here must match the keys used when these settings are stored.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Global.Settings;

/// <summary>
/// The outgoing mail (SMTP) settings; no host name means mailing is off.
/// </summary>
public static class EmailSettingsExtensions
{
	public static string? GetEmailFromDisplayName(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("EmailFromDisplayName");

	public static string? GetEmailFromAddress(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("EmailFromAddress");

	public static int GetEmailSmtpProviderId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int>("EmailSmtpProviderId");

	/// <summary>
	/// Nullable, so an unset port stays distinguishable from any number.
	/// </summary>
	public static int? GetEmailPort(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int?>("EmailPort");

	public static string? GetEmailHostName(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("EmailHostName");

	public static bool GetEmailSslEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("EmailSslEnabled");

	public static string? GetEmailUsername(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("EmailUsername");

	/// <summary>
	/// Returned exactly as stored in the snapshot.
	/// </summary>
	public static string? GetEmailPassword(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("EmailPassword");
}
