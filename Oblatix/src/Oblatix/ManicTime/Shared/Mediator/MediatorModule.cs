using Autofac;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// Registers every request handler of the assembly.
/// </summary>
public class MediatorModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterAssemblyTypes(ThisAssembly)
			.AsClosedTypesOf(typeof(IRequestHandler<,>))
			.InstancePerLifetimeScope();
	}
}
