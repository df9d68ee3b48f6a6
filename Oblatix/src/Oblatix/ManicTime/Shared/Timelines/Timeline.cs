using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A stored timeline: its keys, owner, home environment and schema, and either a public change log
/// (local timelines, whose report is kept under PublishKey) or an external Source. Immutable; the
/// service returns a new instance after every change.
/// </summary>
public sealed record Timeline
{
	/// <summary>The document id.</summary>
	public int Id { get; init; }

	public string TimelineKey { get; init; } = "";

	/// <summary>The key of the timeline's report in the Reports database.</summary>
	public string PublishKey { get; init; } = "";

	public int OwnerId { get; init; }

	/// <summary>The home environment (device), TimelineEnvironment.ServerEnvironmentId for server-home timelines.</summary>
	public string? EnvironmentId { get; init; }

	public required ChangeLogSchema Schema { get; init; }

	/// <summary>Set for a timeline read live from an external source; such a timeline has no change log.</summary>
	public TimelineSource? Source { get; init; }

	public ChangeLog? PublicChangeLog { get; init; }

	public IReadOnlyDictionary<string, TimelineProperty> Properties { get; init; } = new Dictionary<string, TimelineProperty>();

	/// <summary>The document timestamp; it changes with every save of the timeline.</summary>
	[JsonIgnore]
	public RandomSequence Timestamp { get; init; } = new(0, 0);

	/// <summary>The text form of Timestamp, which the document store reads and sets.</summary>
	[JsonIgnore]
	public string TimestampText
	{
		get => Timestamp.Format();
		init => Timestamp = RandomSequence.Parse(value) ?? new(0, 0);
	}

	public DateTime UpdatedUtcTime { get; init; }

	[JsonIgnore]
	public TimelineAssignedAccess AssignedAccess => new(OwnerId);

	/// <summary>The id of the last change of the public change log; null when it has none.</summary>
	public RandomSequence? GetLastChangeId() => PublicChangeLog?.LastChangeId;

	public string GetDeviceDisplayName(TimelineEnvironment? environment = null)
	{
		return environment?.DeviceName ?? (EnvironmentId == TimelineEnvironment.Server.EnvironmentId ? TimelineEnvironment.Server.DeviceName : EnvironmentId ?? "");
	}
}

/// <summary>The user a timeline is assigned to, its owner.</summary>
public record TimelineAssignedAccess(int UserId);

/// <summary>The external source a timeline is read from, by registered source name.</summary>
public record TimelineSource(string Name);

public record TimelineProperty(string Name, string? Value);

/// <summary>Properties to set (by name) and property names to delete.</summary>
public record TimelinePropertyUpdates(TimelineProperty[] Sets, string[]? Deletes = null);

/// <summary>The device a timeline comes from (its home), or the server.</summary>
public record TimelineEnvironment(string EnvironmentId, string DeviceName)
{
	/// <summary>The document id.</summary>
	public int Id { get; init; }

	public static TimelineEnvironment Server { get; } = new("server", "Server");
}
