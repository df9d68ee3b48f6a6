using System.Diagnostics;
using System.ServiceProcess;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Server.Shell;

namespace Oblatix.ManicTime.Server;

public static class Program
{
	public static int Main(string[] args)
	{
		var startupArguments = ServerStartupArguments.Parse(args);
		var controller = Create(startupArguments);
		if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
		{
			controller.Initialize<Startup>(startupArguments, Array.Empty<System.Reflection.Assembly>(), null, start: false);
			ServiceBase.Run(new WebHostService(controller));
			controller.Shutdown();
			return 0;
		}

		using var stopped = new ManualResetEventSlim();
		Console.CancelKeyPress += (_, e) =>
		{
			e.Cancel = true;
			stopped.Set();
		};
		// The host's console lifetime cancels SIGTERM, so the process would not exit without this.
		using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, _ => stopped.Set());

		var url = Start(controller, startupArguments);
		if (url != null)
			stopped.Wait();
		controller.Stop();
		controller.Shutdown();
		return url != null ? 0 : 1;
	}

	/// <summary>
	/// Reads the settings file, sets up the console and the log, and creates the controller.
	/// </summary>
	public static WebHostController Create(ServerStartupArguments startupArguments)
	{
		if (startupArguments.JsonConsole)
			ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
		var appSettings = new GlobalAppSettings(startupArguments.SettingsFile);
		ApplicationLog.Initialize(appSettings.GetSnapshot().LogsDir());
		ProfilerController.Start();
		var appTime = Stopwatch.StartNew();
		return new WebHostController(appSettings, () => appTime.Elapsed);
	}

	/// <summary>
	/// Starts the host; the URL it listens on, or null when it did not start.
	/// </summary>
	public static string? Start(WebHostController controller, ServerStartupArguments startupArguments)
	{
		try
		{
			return controller.Initialize<Startup>(startupArguments, Array.Empty<System.Reflection.Assembly>(), null, start: true);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
			ConsoleWriter.Error(ex.Message);
			return null;
		}
	}
}
