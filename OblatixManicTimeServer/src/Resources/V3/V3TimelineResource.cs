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
public record V3TimelineResource(string TimelineKey, string PublishKey, V3TimelineResource.OwnerResource Owner, V3TimelineResource.SchemaResource Schema,
	TimelineEnvironment? HomeEnvironment, string DeviceDisplayName, string? LastChangeId, string? Timestamp, string? UpdateState, bool IsServerTagTimeline,
	bool HasEditContentAccess, V3TimelinePropertyResource[] Properties, V3TimelineResource.LinkResource[] Links, V3EntityResource[] Entities)
{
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

		return new(timeline.TimelineKey, timeline.PublishKey, new(owner.Username, owner.DisplayName),
			new(timeline.Schema.Type.Name, timeline.Schema.Type.Version, timeline.Schema.BaseType?.Name), timelineEnvironment,
			timeline.GetDeviceDisplayName(timelineEnvironment), timeline.GetLastChangeId()?.Format(), reportSubscriptionPosition?.Format(), updateState,
			isServerTagTimeline, hasEditContentAccess, timeline.Properties.Values.Select(createProperty).OfType<V3TimelinePropertyResource>().ToArray(),
			links.ToArray(), entities ?? Array.Empty<V3EntityResource>());
	}
}
