using Autofac;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

/// <summary>The activity readers; single instances, so the caching readers share their cache.</summary>
public class ActivitiesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<LocalActivityReader>().SingleInstance();
		builder.RegisterType<LocalActivityReaderWithCaching>().SingleInstance();
		builder.RegisterType<ExternalSourceActivityReader>().SingleInstance();
		builder.RegisterType<ExternalSourceActivityReaderWithCaching>().SingleInstance();
	}
}
