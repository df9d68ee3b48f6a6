using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings the server hands to trackers; Global is the part every client shares.
/// </summary>
public record ClientSettingsDto(JObject? Global);

/// <summary>
/// The licensing section of the client settings: the licence text (ValueRange.Format).
/// </summary>
public class ClientSettingsLicensingDto
{
	public string? License { get; set; }
}

public static class ClientSettingsExtensions
{
	private const string ClientSettingsKey = "ClientSettings";

	public static ClientSettingsDto GetClientSettings(this IGlobalAppSettingsSnapshot snapshot)
	{
		return snapshot.Get<ClientSettingsDto>(ClientSettingsKey) ?? new ClientSettingsDto(null);
	}

	public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettingsDto clientSettings)
	{
		updater.Set(ClientSettingsKey, clientSettings);
	}
}
