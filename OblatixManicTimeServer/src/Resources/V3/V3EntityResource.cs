/*
 * Builds the wire entities of a timeline: activities, groups, group lists and folders. Report rows
 * pass their values through unchanged, external source items get values assembled here, and
 * deleted entities become tombstones with null values.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using static Oblatix.ManicTime.Shared.Timelines.ChangeLogs.ChangeEntityTypes;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// One entity of a timeline on the wire: {"entityType": "activity", "entityId": 5, "values": {…}}.
/// A deleted entity (tombstone) has null values.
/// </summary>
public record V3EntityResource(string EntityType, int EntityId, EntityValues? Values)
{
	public static V3EntityResource CreateReportActivityEntityResource(ActivityReportActivity activity) => new(Activity, activity.ActivityId, activity.Values);

	/// <summary>
	/// A group id missing from groupIdBySourceId becomes a null groupId rather than an error; when
	/// start and end give no valid interval, default is passed in place of the time field.
	/// </summary>
	public static V3EntityResource CreateReportActivityEntityResource(ExternalSourceActivity activity, int entityId, IReadOnlyDictionary<string, int> groupIdBySourceId)
	{
		return new(Activity, entityId, EntityValues.CreateNonNullValues(
			new("name", activity.Name),
			new("notes", activity.Notes),
			ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime)?.CreateFieldValue() ?? default,
			new("groupId", groupIdBySourceId.TryGetValue(activity.GroupId, out var groupId) ? groupId : null)));
	}

	public static V3EntityResource CreateReportGroupEntityResource(ActivityReportGroup group) => new(Group, group.GroupId, group.Values);

	/// <summary>
	/// The source's own group id goes under key, next to the numeric entityId chosen by the caller.
	/// </summary>
	public static V3EntityResource CreateReportGroupEntityResource(ExternalSourceGroup group, int entityId)
	{
		return new(Group, entityId, EntityValues.CreateNonNullValues(new("name", group.Name), new("color", group.Color), new("key", group.GroupId)));
	}

	public static V3EntityResource CreateReportGroupListEntityResource(ActivityReportGroupList groupList) => new(GroupList, groupList.GroupListId, groupList.Values);

	public static V3EntityResource CreateReportFolderEntityResource(ActivityReportFolder folder) => new(Folder, folder.FolderId, folder.Values);

	/// <summary>
	/// A null Values marks the entity as deleted for the client.
	/// </summary>
	public static V3EntityResource CreateDeletedReportActivityEntityResource(int id) => new(Activity, id, null);

	public static V3EntityResource CreateDeletedReportGroupEntityResource(int id) => new(Group, id, null);

	public static V3EntityResource CreateDeletedReportGroupListEntityResource(int id) => new(GroupList, id, null);

	public static V3EntityResource CreateDeletedFolderEntityResource(int id) => new(Folder, id, null);
}
