/*
 * Registers one shared TenantAccessor; its tenant is still per async flow.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public class TenantAccessorModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TenantAccessor>().As<ITenantAccessor>().SingleInstance();
	}
}
