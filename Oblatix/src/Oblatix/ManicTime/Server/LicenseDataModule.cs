/*
 * Registers the license data cache and provider with Autofac, each as one container-wide shared
 * instance.
 */
using Autofac;
using Autofac.Core;

namespace Oblatix.ManicTime.Server;

internal class LicenseDataModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<LicenseDataCache>().SingleInstance();
		// Resolvable only as LicenseDataProvider, since As replaces registration under the
		// concrete type.
		builder.RegisterType<DefaultLicenseDataProvider>().As<LicenseDataProvider>().SingleInstance();
	}
}
