/*
 * Autofac module that registers the analytics report helpers with one instance per lifetime scope,
 * so each scope reuses its own instances.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.ArchivedUsers;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

public class AnalyticsModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		// The provider reads CurrentCulture each time Create is called, so the week start follows
		// the culture current at that call.
		builder.RegisterType<RangeServiceProvider>().InstancePerLifetimeScope();
		builder.RegisterType<ControllerTimelineFilterFactory>().InstancePerLifetimeScope();
		builder.RegisterType<TimelinesViewHelper>().InstancePerLifetimeScope();
		builder.RegisterType<GroupDayWorkSummaryReport>().InstancePerLifetimeScope();
		builder.RegisterType<ArchivedUserReader>().InstancePerLifetimeScope();
	}
}
