/*
 * Registers the timeline services with Autofac, each as a single instance. TimelineService,
 * TimelineEnvironmentDatabase and ActivityReportDatabase are also exposed as IDocumentDatabase, so
 * resolving all document databases includes them.
 */
using Autofac;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Shared.Timelines;

public class TimelinesModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TimelineService>().As<ITimelineService>().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<TimelineEnvironmentDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<ActivityReportDatabase>().As<IActivityReportDatabase>().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<ReportActivityReader>().As<IActivityReader>().SingleInstance();
		// A single shared instance is needed because the per-key locks live in the instance; two
		// instances would not exclude each other.
		builder.RegisterType<TimelineLockService>().SingleInstance();
		builder.RegisterType<TimelineSourceRegistry>().SingleInstance();
	}
}
