namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// The body of a tag activity edit; ExpectedLastChangeId, when given, must be the timeline's last
/// change id. Duration is in seconds.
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

	public class TimeIntervalResource
	{
		public DateTimeOffset? Start { get; set; }

		public double Duration { get; set; }
	}
}
