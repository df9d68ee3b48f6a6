namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// The body of a tag activity create, update or delete: {"expectedLastChangeId": "…", "values":
/// {"name": "a, b", "notes": "…", "timeInterval": {"start": "…+02:00", "duration": 3600}}}.
/// ExpectedLastChangeId, when given, must be the timeline's last change id.
/// </summary>
public class V3TagActivitySaveResource
{
	public string? ExpectedLastChangeId { get; set; }

	public ValuesResource? Values { get; set; }

	public class ValuesResource
	{
		public string? Name { get; set; }

		public string? Notes { get; set; }

		public TimeIntervalResource? TimeInterval { get; set; }
	}

	/// <summary>Duration in seconds.</summary>
	public class TimeIntervalResource
	{
		public DateTimeOffset? Start { get; set; }

		public double Duration { get; set; }
	}
}
