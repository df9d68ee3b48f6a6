using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// A timeline with the entities of one read or edit. Timestamp is the change log position the
/// entities are up to date with; a client sends it back as updatedAfterTimestamp to get only
/// later changes. LastChangeId is what it sends as expectedLastChangeId with an edit.
/// </summary>
public class V3TimelineResource
{
	public string TimelineKey { get; init; } = "";
	public string PublishKey { get; init; } = "";
	public OwnerResource Owner { get; init; } = null!;
	public SchemaResource Schema { get; init; } = null!;
	public TimelineEnvironment? HomeEnvironment { get; init; }
	public string DeviceDisplayName { get; init; } = "";
	public string? LastChangeId { get; init; }
	public string? Timestamp { get; init; }
	public string? UpdateState { get; init; }
	public bool IsServerTagTimeline { get; init; }
	public bool HasEditContentAccess { get; init; }
	public V3TimelinePropertyResource[] Properties { get; init; } = Array.Empty<V3TimelinePropertyResource>();
	public LinkResource[] Links { get; init; } = Array.Empty<LinkResource>();
	public V3EntityResource[] Entities { get; init; } = Array.Empty<V3EntityResource>();

	public record OwnerResource(string? Username, string DisplayName);

	public record SchemaResource(string Name, string Version, string? BaseSchema);

	public record LinkResource(string Rel, string Href);

	public static V3TimelineResource Create(IUris uris, int currentUserId, ServerUser owner, Timeline timeline, TimelineEnvironment? timelineEnvironment, string? updateState,
		Func<TimelineProperty, V3TimelinePropertyResource?> createProperty, V3EntityResource[]? entities, DateTime? fromTime, DateTime? toTime,
		RandomSequence? reportSubscriptionPosition, bool isServerTagTimeline, bool hasEditContentAccess)
	{
		var links = new List<LinkResource> { new("manictime/activities", uris.Activities(timeline.TimelineKey)) };
		if (fromTime != null && toTime != null && reportSubscriptionPosition != null)
		{
			links.Add(new("manictime/updatedactivities", uris.UpdatedActivities(timeline.TimelineKey, fromTime.Value, toTime.Value, reportSubscriptionPosition)));
		}

		return new V3TimelineResource
		{
			TimelineKey = timeline.TimelineKey,
			PublishKey = timeline.PublishKey,
			Owner = new(owner.Username, owner.DisplayName),
			Schema = new(timeline.Schema.Type.Name, timeline.Schema.Type.Version, timeline.Schema.BaseType?.Name),
			HomeEnvironment = timelineEnvironment,
			DeviceDisplayName = timeline.GetDeviceDisplayName(timelineEnvironment),
			LastChangeId = timeline.GetLastChangeId()?.Format(),
			Timestamp = reportSubscriptionPosition?.Format(),
			UpdateState = updateState,
			IsServerTagTimeline = isServerTagTimeline,
			HasEditContentAccess = hasEditContentAccess,
			Properties = timeline.Properties.Values.Select(createProperty).OfType<V3TimelinePropertyResource>().ToArray(),
			Links = links.ToArray(),
			Entities = entities ?? Array.Empty<V3EntityResource>()
		};
	}
}
