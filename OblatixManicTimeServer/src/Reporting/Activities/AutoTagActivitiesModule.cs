/*
 * Registers the two auto tag activity readers with Autofac.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

/// <summary>The auto tag readers.</summary>
public class AutoTagActivitiesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		// Per lifetime scope, so each scope gets its own reader.
		builder.RegisterType<AutoTagActivityReader>().InstancePerLifetimeScope();
		builder.RegisterType<AutoTagDependedTimelineActivityReader>().InstancePerLifetimeScope();
	}
}
