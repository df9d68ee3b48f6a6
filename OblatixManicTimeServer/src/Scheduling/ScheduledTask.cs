using Autofac;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Scheduling;

/// <summary>
/// Runs a job in the background a minute after the start and then every period, each run in a
/// lifetime scope of its own; a failed run is logged and the next one comes as planned.
/// </summary>
public class ScheduledTask : IStartupService
{
	private readonly ILifetimeScope _lifetimeScope;
	private readonly TimeSpan _period;
	private readonly Func<ILifetimeScope, CancellationToken, Task> _job;
	private readonly CancellationTokenSource _stopping = new();
	private Timer? _timer;

	public ScheduledTask(ILifetimeScope lifetimeScope, TimeSpan period, Func<ILifetimeScope, CancellationToken, Task> job)
	{
		_lifetimeScope = lifetimeScope;
		_period = period;
		_job = job;
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		_timer = new Timer(_ => _ = RunAsync(_stopping.Token), null, TimeSpan.FromMinutes(1), _period);
		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		_stopping.Cancel();
		_timer?.Dispose();
		return Task.CompletedTask;
	}

	public async Task RunAsync(CancellationToken cancellationToken)
	{
		try
		{
			await using var scope = _lifetimeScope.BeginLifetimeScope();
			await _job(scope, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
		}
	}
}
