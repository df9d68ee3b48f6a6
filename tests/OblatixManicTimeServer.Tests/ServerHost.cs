/*
 * Each ServerHost writes a settings file into its folder unless one is already there, turns the
 * constructor arguments into command-line style startup arguments, and starts the program through
 * WebHostController. It then exposes an HttpClient aimed at the started URL and the program's root
 * service container. Disposing the host stops and then shuts down the controller. Test
 * parallelization is turned off for the whole assembly, so hosts from different tests never run at
 * the same time.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Server.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OblatixManicTimeServer.Tests;

/// <summary>
/// Starts the server the way Program does, on a free loopback port, with a settings file and data
/// folder of its own.
/// </summary>
public sealed class ServerHost : IDisposable
{
	private readonly WebHostController _controller;

	public ServerHost(JObject? settings = null, string? folder = null, string? pathBase = null)
	{
		// Passing the folder of an earlier host reuses its settings and data, which is how the
		// restart tests see stored state.
		Folder = folder ?? Directory.CreateTempSubdirectory("server-test").FullName;
		var settingsFile = Path.Combine(Folder, "ServerSettings.json");
		// Settings are written only when the file is missing. When a folder is reused, the
		// settings argument is ignored.
		if (!File.Exists(settingsFile))
		{
			settings ??= new JObject();
			// The ??= assignments keep a DataDir or LogsDir the caller supplied and only fill in
			// defaults under the host folder.
			settings["DataDir"] ??= Path.Combine(Folder, "Data");
			settings["LogsDir"] ??= Path.Combine(Folder, "Logs");
			File.WriteAllText(settingsFile, settings.ToString());
		}

		var arguments = new List<string> { "--settings", settingsFile, "--urls", $"http://127.0.0.1:{FreePort()}" };
		if (pathBase != null)
			arguments.AddRange(new[] { "--pathbase", pathBase });
		var startupArguments = ServerStartupArguments.Parse(arguments.ToArray());
		_controller = Program.Create(startupArguments);
		// Start returns null when the server fails to start; the constructor turns that into an
		// exception.
		Url = Program.Start(_controller, startupArguments) ?? throw new InvalidOperationException("The server did not start.");
		// The trailing slash makes relative paths such as "api/..." resolve beneath the base,
		// including any path base. Without it, the last segment of the base would be replaced.
		Client = new HttpClient { BaseAddress = new Uri(Url.TrimEnd('/') + "/") };
	}

	public string Folder { get; }

	public string Url { get; }

	public HttpClient Client { get; }

	/// <summary>The program's root container.</summary>
	public IServiceProvider Services => (IServiceProvider)typeof(WebHostController).GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_controller)!;

	/// <summary>
	/// Binding to port 0 lets the operating system choose a free loopback port. The listener
	/// releases the port when it is disposed, before the server binds it.
	/// </summary>
	public static int FreePort()
	{
		using var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	public void Dispose()
	{
		Client.Dispose();
		_controller.Stop();
		_controller.Shutdown();
	}
}
