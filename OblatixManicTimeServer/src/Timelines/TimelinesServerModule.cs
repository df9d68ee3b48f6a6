/*
 * Registers the timeline access and loading helpers, the legacy publisher and the error helper
 * once per lifetime scope, so each scope gets its own instances.
 */
using Autofac;
using Oblatix.ManicTime.Server.LegacyTimelines;

namespace Oblatix.ManicTime.Server.Timelines;

public class TimelinesServerModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TimelineServiceHelper>().InstancePerLifetimeScope();
		builder.RegisterType<TimelineHandlerHelper>().InstancePerLifetimeScope();
		builder.RegisterType<LegacyTimelinePublisher>().InstancePerLifetimeScope();
		builder.RegisterType<ErrorHelper>().InstancePerLifetimeScope();
	}
}
