/*
 * Builds the application's root Autofac container from the global settings and startup arguments
 * and hands it back as an IServiceProvider.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Only passes both arguments on to a new configurator.
/// </summary>
public static class AutofacConfiguratorFactory
{
	public static AutofacConfigurator Create(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
	{
		return new AutofacConfigurator(appSettings, startupArguments);
	}
}

/// <summary>
/// Builds the root container: the settings, every Autofac module of the assembly and the web host.
/// </summary>
public class AutofacConfigurator
{
	private readonly GlobalAppSettings _appSettings;
	private readonly ServerStartupArguments _startupArguments;

	public AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
	{
		_appSettings = appSettings;
		_startupArguments = startupArguments;
	}

	public IServiceProvider Configure()
	{
		var builder = new ContainerBuilder();
		// Registered as ready-made instances, so components from any module can take the settings
		// and arguments as constructor parameters.
		builder.RegisterInstance(_appSettings);
		builder.RegisterInstance(_startupArguments);
		// Loads every Autofac Module subclass in this assembly, such as CategoriesModule and
		// MyTimelinesControllerModule.
		builder.RegisterAssemblyModules(typeof(AutofacConfigurator).Assembly);
		builder.RegisterType<WebHost>().As<Web.IWebHost>().SingleInstance();
		builder.RegisterType<StartupServiceController>().SingleInstance();
		// Each call builds a separate container.
		return new AutofacServiceProvider(builder.Build());
	}
}
