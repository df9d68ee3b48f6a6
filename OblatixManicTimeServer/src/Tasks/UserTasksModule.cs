using Autofac;
using Oblatix.ManicTime.Server.Scheduling;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Tasks;

/// <summary>
/// The users' upkeep: expired password resets are cleared every hour; deletes that stopped part way
/// are finished and duplicate usernames renamed once a day.
/// </summary>
public class UserTasksModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		Register(builder, TimeSpan.FromHours(1), (userService, ct) => userService.RemoveAllExpiredPasswordResetsAsync(ct));
		Register(builder, TimeSpan.FromDays(1), (userService, ct) => userService.RemoveAllDeletedUserReferencesAsync(ct));
		Register(builder, TimeSpan.FromDays(1), (userService, ct) => userService.RenameDuplicateUsernamesAsync(ct));
	}

	private static void Register(ContainerBuilder builder, TimeSpan period, Func<IUserService, CancellationToken, Task> job)
	{
		builder.Register(c => new ScheduledTask(c.Resolve<ILifetimeScope>(), period, (scope, ct) => job(scope.Resolve<IUserService>(), ct)))
			.As<IStartupService>().SingleInstance();
	}
}
