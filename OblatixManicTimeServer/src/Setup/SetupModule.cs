using System.Reactive.Subjects;
using Autofac;
using Oblatix.ManicTime.Backup;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Setup;

/// <summary>
/// The services of the setup pages.
/// </summary>
public class SetupModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TranslationService>().SingleInstance();
		builder.RegisterType<SettingsFileUpdater>().SingleInstance();
		builder.RegisterType<SetupDatabaseServiceProvider>().As<ISetupDatabaseServiceProvider>().SingleInstance();
		builder.RegisterType<DatabaseConnectionHandler>().InstancePerLifetimeScope();
		// Per scope: each browser session (circuit) walks through setup with its own choices.
		builder.RegisterType<DatabaseSetupState>().InstancePerLifetimeScope();
		// Long operations report their progress to the observer; the setup layout shows it.
		builder.RegisterInstance(new Subject<LoadingContextChanged>())
			.As<IObservable<LoadingContextChanged>>()
			.As<IObserver<LoadingContextChanged>>();
	}
}
