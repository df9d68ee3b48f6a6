using System.Reflection;

namespace Oblatix.ManicTime.Shared;

public static class MainAssembly
{
	/// <summary>
	/// The server's own assembly, also when a test host is the entry assembly.
	/// </summary>
	public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}

public enum HostEnvironmentType
{
	Console,
	WindowsService,
	Container
}

public static class HostEnvironment
{
	public static HostEnvironmentType Type { get; } =
		Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true" ? HostEnvironmentType.Container
		: OperatingSystem.IsWindows() && !Environment.UserInteractive ? HostEnvironmentType.WindowsService
		: HostEnvironmentType.Console;
}
