using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Authentication.Ldap;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The user service and the databases and services it works with. The service provider it takes
/// is given outside the web host's scope too, for the scheduled tasks.
/// </summary>
public class UserServiceModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<UserService>().AsSelf().As<IUserService>().InstancePerLifetimeScope();
		builder.Register(c => new AutofacServiceProvider(c.Resolve<ILifetimeScope>())).As<IServiceProvider>().ExternallyOwned();
		builder.RegisterType<WindowsUserSignIn>().InstancePerLifetimeScope();
		builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
		builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
		builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
		builder.RegisterTypes(typeof(TeamDatabase), typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase),
			typeof(TagCombinationListDatabase)).AsSelf().As<IDocumentDatabase>().SingleInstance();
	}
}
