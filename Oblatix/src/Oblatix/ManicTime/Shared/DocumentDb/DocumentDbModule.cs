/*
 * Registers the document database factory, the settings scope database and the storage startup
 * service as single instances, so every consumer shares one factory and one cache.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentDbModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<DocumentDatabaseWithCachingFactory>().SingleInstance();
		builder.RegisterType<SettingsScopeDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
	}
}
