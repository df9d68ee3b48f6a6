namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// A request whose handler answers with a <typeparamref name="TResponse"/>.
/// </summary>
public interface IRequest<out TResponse>
{
}

/// <summary>
/// Handles one kind of request; handlers are registered by <see cref="MediatorModule"/>.
/// </summary>
public interface IRequestHandler<in TRequest, TResponse> where TRequest : IRequest<TResponse>
{
	Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}
