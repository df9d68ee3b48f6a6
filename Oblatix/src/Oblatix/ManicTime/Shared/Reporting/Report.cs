namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// The report of a timeline's change log, under its publish key: the position up to which changes
/// are applied and the time span of its activities; its entities are ReportEntity documents.
/// </summary>
public sealed record Report
{
	/// <summary>The document id.</summary>
	public int Id { get; init; }

	public string PublishKey { get; init; } = "";

	/// <summary>The id of the last applied change; sequence 0 before any.</summary>
	public RandomSequence SubscriptionPosition { get; init; } = new(0, 0);

	/// <summary>The local start of the earliest activity; null without activities.</summary>
	public DateTime? FirstActivityStartTime { get; init; }

	/// <summary>The local end of the latest activity; null without activities.</summary>
	public DateTime? LastActivityEndTime { get; init; }
}
