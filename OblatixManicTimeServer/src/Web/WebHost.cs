/*
 * Builds and runs the generic host that serves the web app. Initialize must come first, since it
 * builds the host; Start then starts it synchronously and records the bound address in Url, and
 * Stop and Dispose act only when a host was built. Services resolve from a child scope of the
 * given Autofac scope, logging providers are cleared, and the extra assemblies are added as MVC
 * application parts so their controllers are found.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The ASP.NET Core host on Kestrel; its services live in a child scope of the Autofac container.
/// </summary>
public class WebHost : IWebHost
{
	private readonly ILifetimeScope _lifetimeScope;
	private readonly GlobalAppSettings _appSettings;
	private readonly ServerStartupArguments _startupArguments;
	private IHost? _host;

	public WebHost(ILifetimeScope lifetimeScope, GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
	{
		_lifetimeScope = lifetimeScope;
		_appSettings = appSettings;
		_startupArguments = startupArguments;
	}

	public string Url { get; private set; } = "";

	public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, IEnumerable<string>? configurationFiles) where TStartup : class
	{
		// Command-line URLs win over the Urls setting, which wins over the loopback default on
		// port 8080.
		var urls = _startupArguments.Urls ?? _appSettings.GetSnapshot().Get<string>("Urls") ?? "http://127.0.0.1:8080";
		_host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
			.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_lifetimeScope))
			.ConfigureAppConfiguration(configuration =>
			{
				// Each listed JSON file is required, so a missing file makes Build throw.
				foreach (var file in configurationFiles ?? Array.Empty<string>())
					configuration.AddJsonFile(file, optional: false);
			})
			.ConfigureLogging(logging => logging.ClearProviders())
			.ConfigureWebHostDefaults(web => web
				.UseStartup<TStartup>()
				.UseSetting("AuthenticationType", _appSettings.GetSnapshot().AuthenticationType())
				.UseUrls(urls)
				.UseContentRoot(AppContext.BaseDirectory)
				.UseWebRoot(FileServer.WebRootPath))
			.ConfigureServices(services =>
			{
				var partManager = services.AddMvcCore().PartManager;
				foreach (var assembly in additionalControllerAssemblies)
					partManager.ApplicationParts.Add(new AssemblyPart(assembly));
			})
			.Build();
	}

	public bool Start()
	{
		// Start failures, such as a port already in use, are logged and written to the console,
		// and Start returns false instead of throwing.
		try
		{
			_host!.StartAsync().GetAwaiter().GetResult();
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
			ConsoleWriter.Error(ex.Message);
			return false;
		}

		// Only the first bound address is kept, and the path base is appended to it: an address
		// ending in :8080 with path base /mt gives that address followed by /mt.
		var address = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
		Url = address + (_startupArguments.PathBase ?? "");
		return true;
	}

	public void Stop()
	{
		_host?.StopAsync().GetAwaiter().GetResult();
	}

	public void Dispose()
	{
		_host?.Dispose();
	}
}
