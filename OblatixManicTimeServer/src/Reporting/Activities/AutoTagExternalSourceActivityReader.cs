/*
 * Adapts external source activities to the auto-tag reader interface. Name, notes and times come
 * straight from the activity, while group key, group display name and color are looked up by
 * GroupId in the dictionary given at construction. Remote client address, desktop and folder name
 * are always null, billable is always false, and the timeline key is the one passed in.
 */
using Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

public class AutoTagExternalSourceActivityReader : IAutoTagActivityReader<ExternalSourceActivity>
{
	private readonly string _timelineKey;
	private readonly IReadOnlyDictionary<string, ExternalSourceGroup> _groupById;

	public AutoTagExternalSourceActivityReader(string timelineKey, IReadOnlyDictionary<string, ExternalSourceGroup> groupById)
	{
		_timelineKey = timelineKey;
		_groupById = groupById;
	}

	public string DisplayName(ExternalSourceActivity activity)
	{
		return activity.Name;
	}

	public string? Notes(ExternalSourceActivity activity)
	{
		return activity.Notes;
	}

	public string? RemoteClientAddress(ExternalSourceActivity activity)
	{
		return null;
	}

	public string? Desktop(ExternalSourceActivity activity)
	{
		return null;
	}

	public DateTimeOffset StartTime(ExternalSourceActivity activity)
	{
		return activity.StartTime;
	}

	public DateTimeOffset EndTime(ExternalSourceActivity activity)
	{
		return activity.EndTime;
	}

	public TimeSpan Duration(ExternalSourceActivity activity)
	{
		// For example, 9:00 to 9:45 gives 45 minutes.
		return activity.EndTime - activity.StartTime;
	}

	public string? FolderName(ExternalSourceActivity activity)
	{
		return null;
	}

	public string GroupKey(ExternalSourceActivity activity)
	{
		// The dictionary indexer throws KeyNotFoundException if GroupId is absent; both group key
		// and display name use the group's Name.
		return _groupById[activity.GroupId].Name;
	}

	public string GroupDisplayName(ExternalSourceActivity activity)
	{
		return _groupById[activity.GroupId].Name;
	}

	public bool IsBillable(ExternalSourceActivity activity)
	{
		return false;
	}

	public string? Color(ExternalSourceActivity activity)
	{
		return _groupById[activity.GroupId].Color;
	}

	public string TimelineKey(ExternalSourceActivity activity)
	{
		return _timelineKey;
	}
}
