/*
 * Builds EntityValues for folders, groups, group lists and activities from legacy resources. Group
 * and activity values start from the fields in their legacy text data, and display fields are
 * appended after them. References to other entities are turned into entity ids through
 * dictionaries of Change keyed by legacy id. Every pair, including those with null values, is
 * passed to CreateNonNullValues.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory {
    public static EntityValues CreateFolder(FolderResource folder) {
        return EntityValues.CreateNonNullValues(
            new("name", folder.DisplayName),
            new("color", folder.Color),
            new("key", folder.DisplayKey)
        );
    }

    public static EntityValues? CreateGroup(GroupResource group, Dictionary<string, Change> folders) {
        IEnumerable<KeyValuePair<string, object?>> values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();

        // The display name is added only when the text data gives no non-null "name".
        if (values.All(a => a.Key != "name" || a.Value is null))
            values = values.Append(new("name", group.DisplayName));

        values = values
            .Append(new("color", group.Color))
            .Append(new("skipColor", group.SkipColor))
            .Append(new("icon16", group.Icon16))
            .Append(new("icon32", group.Icon32));
            
        return EntityValues.CreateNonNullValues(
            values
                .Append(new("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : null))
                .Append(new("key", group.DisplayKey))
                .ToArray()
        );
    }

    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups) {
        return EntityValues.CreateNonNullValues(
            new("color", groupList.Color),
            new("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray())
        );
    }

    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists) {
        // When start and end do not form a valid interval, the activity gets no values and null is
        // returned.
        ActivityTimeInterval? timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval == null) {
            return null;
        }

        return EntityValues.CreateNonNullValues(
            LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                .Append(new("name", setName ? activity.DisplayName : null))
                .Append(new("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : null))
                .Append(new("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null))
                .Append(new("isActive", activity.IsActive))
                .Append(timeInterval.CreateFieldValue())
                .ToArray()
        );
    }
}
