using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// A named section of the client settings and the type it holds.
/// </summary>
public record SettingFact<T>(string Key);

/// <summary>
/// The client-settings sections the server reads and writes.
/// </summary>
public static class SettingFacts
{
	public static readonly SettingFact<ClientSettingsLicensingDto> Licensing = new("licensing");
}
