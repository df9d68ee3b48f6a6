using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Nested timing held in an AsyncLocal: NewTask starts a root, Task nests under the current one,
/// and Info and Error annotate the current task. Totals per task path are kept while running.
/// </summary>
public static class Profiler
{
	private static readonly AsyncLocal<ProfilerTask?> Current = new();
	internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();
	internal static volatile bool Enabled;

	public static IDisposable NewTask(string name) => Start(name, null);

	public static IDisposable Task([CallerMemberName] string? name = null, string? taskType = null) => Start(name ?? "", Current.Value);

	public static void Info(string key, string value) => Current.Value?.Info.Add(key + "=" + value);

	public static void Error(Exception exception, string message)
	{
		Current.Value?.Info.Add(message + ": " + exception.Message);
		ApplicationLog.WriteError(exception);
	}

	private static IDisposable Start(string name, ProfilerTask? parent)
	{
		var task = new ProfilerTask(parent == null ? name : parent.Path + "/" + name, parent);
		Current.Value = task;
		return task;
	}

	private class ProfilerTask : IDisposable
	{
		private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
		private readonly ProfilerTask? _parent;

		public ProfilerTask(string path, ProfilerTask? parent)
		{
			Path = path;
			_parent = parent;
		}

		public string Path { get; }

		public List<string> Info { get; } = new();

		public void Dispose()
		{
			if (Enabled)
				Totals.AddOrUpdate(Path, _ => (1, _stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + _stopwatch.Elapsed));
			Current.Value = _parent;
		}
	}
}

public static class ProfilerController
{
	public static void Start() => Profiler.Enabled = true;

	/// <summary>
	/// Stops collecting and writes the totals per task to the application log.
	/// </summary>
	public static void Stop(Func<TimeSpan> getAppTime)
	{
		Profiler.Enabled = false;
		ApplicationLog.WriteInfo("Profiler totals after {0}:", getAppTime());
		foreach (var (path, (count, total)) in Profiler.Totals.OrderByDescending(t => t.Value.Total))
			ApplicationLog.WriteInfo("  {0}: {1} calls, {2:F0} ms", path, count, total.TotalMilliseconds);
		Profiler.Totals.Clear();
	}
}
