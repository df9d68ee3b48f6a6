/*
 * Registers the notification components with Autofac. The database and the saved-event service are
 * single instances, the notification service is created per lifetime scope, and the task runner is
 * a singleton.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Notifications
{
    public class NotificationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Also exposed as IDocumentDatabase, the interface that declares Configure.
            builder.RegisterType<NotificationDatabase>()
                .AsSelf()
                .As<Shared.DocumentDb.IDocumentDatabase>()
                .SingleInstance();

            builder.RegisterType<NotificationService>()
                .InstancePerLifetimeScope();

            builder.RegisterType<NotificationsSavedService>().AsSelf().AsImplementedInterfaces()
                .SingleInstance();

            builder.RegisterType<LongRunningTaskRunner>()
                .SingleInstance();
        }
    }
}
