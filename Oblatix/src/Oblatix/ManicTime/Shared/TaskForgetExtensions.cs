using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared;

public static class TaskForgetExtensions
{
	/// <summary>
	/// Lets the task run on unobserved; a fault is written to the application log.
	/// </summary>
	public static void Forget(this Task task)
	{
		task.ContinueWith(t => ApplicationLog.WriteError(t.Exception!), TaskContinuationOptions.OnlyOnFaulted);
	}
}
