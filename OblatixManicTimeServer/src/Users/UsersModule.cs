/*
 * Registers the user database under all its interfaces, along with the role database, hasher and
 * token generator as singletons, and the administrator startup service.
 */
using Autofac;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Users;

public class UsersModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<UserDatabase>().AsImplementedInterfaces().SingleInstance();
		builder.RegisterType<ServerRoleDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<PasswordHasher>().SingleInstance();
		builder.RegisterType<TokenGenerator>().SingleInstance();
		// Within a scope, one RequestUserHelper resolve serves both accessor interfaces.
		builder.Register(c => c.Resolve<RequestUserHelper>()).As<IUserAccessor>().As<IAuthorizationTokenAccessor>().InstancePerLifetimeScope();
		builder.RegisterType<AdministratorStartupService>().As<IStartupService>().SingleInstance();
	}
}
