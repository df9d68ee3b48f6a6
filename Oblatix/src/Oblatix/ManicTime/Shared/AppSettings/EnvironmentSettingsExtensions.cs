using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class EnvironmentSettingsExtensions
{
	/// <summary>
	/// The environment of the timelines the server creates for its users: the server itself, the
	/// same for every setting.
	/// </summary>
	public static TimelineEnvironment GetEnvironment(this IGlobalAppSettingsSnapshot snapshot) => TimelineEnvironment.Server;
}
