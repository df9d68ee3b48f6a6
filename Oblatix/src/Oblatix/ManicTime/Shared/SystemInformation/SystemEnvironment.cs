using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.SystemInformation;

/// <summary>
/// The system a timeline is created on: its environment (the home of the timeline) and operating system.
/// </summary>
public record SystemEnvironment(string EnvironmentId, string OperatingSystem)
{
	public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, TimelineEnvironment environment) =>
		new(environment.EnvironmentId, systemInfo.OperatingSystem);
}
