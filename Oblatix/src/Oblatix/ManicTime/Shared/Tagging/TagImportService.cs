/*
 * Copies a timeline's live activities onto another timeline through TagService: the source's
 * report entities are read, each activity becomes a tag activity with its name, notes and time
 * interval, unnamed ones are dropped, and all are saved under the given tag mode.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// Copies the tag activities of one timeline onto another (a user's server tag timeline).
/// </summary>
public class TagImportService
{
	private readonly IActivityReportDatabase _activityReportDatabase;
	private readonly TagService _tagService;

	public TagImportService(IActivityReportDatabase activityReportDatabase, TagService tagService)
	{
		_activityReportDatabase = activityReportDatabase;
		_tagService = tagService;
	}

	public async Task ImportFromTimelineAsync(Timeline targetTimeline, Timeline sourceTimeline, TagMode tagMode, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("TagImportService.ImportFromTimeline");
		var entities = await _activityReportDatabase.EntityReportDatabase.GetEntitiesAsync(sourceTimeline.PublishKey, cancellationToken).ConfigureAwait(false);
		// Values is non-null because GetLive leaves out deleted entities; a null ActivityId makes
		// each a new activity on the target, and a null time interval from FromValues makes
		// SaveAsync skip it.
		var activities = entities.GetLive(ChangeEntityTypes.Activity)
			.Select(a => new TagActivityToSave(null, a.Values!.Get<string>("name") ?? "", a.Values.Get<string>("notes"), ActivityTimeInterval.FromValues(a.Values)))
			.Where(a => a.Name.Length > 0)
			.ToArray();
		await _tagService.SaveAsync(targetTimeline, activities, tagMode, null, cancellationToken).ConfigureAwait(false);
	}
}

public class TagImportModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TagImportService>().InstancePerLifetimeScope();
	}
}
