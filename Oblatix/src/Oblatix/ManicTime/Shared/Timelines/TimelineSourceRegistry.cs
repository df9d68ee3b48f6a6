/*
 * Builds the source-name map once from every injected reader, ignoring case. Two readers whose
 * names differ only in case make ToDictionary throw when the registry is constructed.
 */
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The registered external source readers, by source name (case-insensitive).</summary>
public class TimelineSourceRegistry
{
	private readonly Dictionary<string, IExternalSourceActivityReader> _readers;

	public TimelineSourceRegistry(IEnumerable<IExternalSourceActivityReader> readers)
	{
		_readers = readers.ToDictionary(r => r.SourceName, StringComparer.OrdinalIgnoreCase);
	}

	public IExternalSourceActivityReader? GetExternalSourceActivityReader(string sourceName)
	{
		// Null when no reader has that name.
		return _readers.GetValueOrDefault(sourceName);
	}
}
