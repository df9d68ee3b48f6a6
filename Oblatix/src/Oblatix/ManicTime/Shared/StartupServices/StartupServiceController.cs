using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

public interface IStartupService
{
	Task StartAsync(CancellationToken cancellationToken);

	Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Starts the registered startup services in registration order, the storage first, so that the
/// others find the databases configured; stops them in reverse.
/// </summary>
public class StartupServiceController
{
	private readonly IStartupService[] _services;

	public StartupServiceController(IEnumerable<IStartupService> services)
	{
		// The storage comes first: every other startup service reads its databases.
		_services = services.OrderBy(s => s is StorageConfigurationStartupService ? 0 : 1).ToArray();
	}

	public async Task StartAllServicesAsync(CancellationToken cancellationToken)
	{
		foreach (var service in _services)
			await service.StartAsync(cancellationToken).ConfigureAwait(false);
	}

	public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeoutSource.CancelAfter(timeout);
		foreach (var service in _services.Reverse())
		{
			try
			{
				await service.StopAsync(timeoutSource.Token).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}
	}
}
