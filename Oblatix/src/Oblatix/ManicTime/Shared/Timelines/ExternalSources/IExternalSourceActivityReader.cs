using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>
/// Reads a timeline's activities live from a third-party source (e.g. a calendar), by the
/// settings of the timeline's Source. Registered implementations are found by SourceName.
/// </summary>
public interface IExternalSourceActivityReader
{
	string SourceName { get; }

	Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, CancellationToken cancellationToken = default);
}

/// <summary>An activity of an external source; GroupId is the source's own group id.</summary>
public record ExternalSourceActivity(string Name, string? Notes, DateTimeOffset StartTime, DateTimeOffset EndTime, string GroupId);

public record ExternalSourceGroup(string GroupId, string Name, string? Color);

/// <summary>The activities and groups of one read, by the source's own ids.</summary>
public record ExternalSourceActivityReaderResult(IReadOnlyDictionary<string, ExternalSourceActivity> Activities, IReadOnlyDictionary<string, ExternalSourceGroup> Groups);
