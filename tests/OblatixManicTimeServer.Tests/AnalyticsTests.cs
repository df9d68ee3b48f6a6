using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Dtos.Work;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace OblatixManicTimeServer.Tests;

public class AnalyticsTests
{
	private static TimeOnlySeconds T(string time) => new((int)TimeSpan.Parse(time).TotalSeconds);
	private static TimeOnlyInterval I(string start, string end) => new(T(start), T(end));
	private static DayStartShift Shift(int hours) => new(hours * 3600);
	private static DateTimeSeconds D(string dateTime) => DateTime.Parse(dateTime);

	/// <summary>
	/// Times compare as offsets from the shifted day start, so with shift 6 the interval
	/// 23:00-02:00 stays inside one day and 05:00-06:00 is its last hour. A start equal to its end
	/// spans a whole day, so 06:00-06:00 meets 08:00-17:00 in 08:00-17:00. Intervals that only
	/// touch, like 08-09 and 09-10, give null.
	/// </summary>
	[Theory]
	[InlineData(0, "08:00", "12:00", "10:00", "17:00", "10:00", "12:00")]
	[InlineData(6, "23:00", "02:00", "01:00", "05:00", "01:00", "02:00")]
	[InlineData(6, "05:00", "06:00", "22:00", "06:00", "05:00", "06:00")]
	[InlineData(6, "06:00", "06:00", "08:00", "17:00", "08:00", "17:00")]
	[InlineData(6, "23:00", "02:00", "00:00", "00:00", "23:00", "02:00")]
	[InlineData(0, "08:00", "09:00", "09:00", "10:00", null, null)]
	[InlineData(6, "02:00", "03:00", "23:00", "01:00", null, null)]
	public void IntersectComparesOffsetsFromTheDayStart(int shift, string s1, string e1, string s2, string e2, string? start, string? end)
		=> Assert.Equal(start == null ? null : I(start, end!), I(s1, e1).Intersect(I(s2, e2), Shift(shift)));

	[Fact]
	public void PeriodsAreSplitAtEachShiftedDayStart()
	{
		// With shift 6, a day runs 06:00 to 06:00 and is keyed by the date it starts on. The first
		// period splits into 22:00-06:00 on Jan 1 and 06:00-08:00 on Jan 2. The second is exactly
		// one shifted day, kept as 06:00-06:00 on Jan 3.
		var days = new[] { Interval.Create(D("2024-01-01 22:00"), D("2024-01-02 08:00")), Interval.Create(D("2024-01-03 06:00"), D("2024-01-04 06:00")) }
			.GetTimeIntervalsByShiftedDay(Shift(6)).ToArray();

		Assert.Equal(new[] { new DateOnly(2024, 1, 1), new(2024, 1, 2), new(2024, 1, 3) }, days.Select(d => d.Key));
		Assert.Equal(new[] { I("22:00", "06:00") }, days[0].Value);
		Assert.Equal(new[] { I("06:00", "08:00") }, days[1].Value);
		Assert.Equal(new[] { I("06:00", "06:00") }, days[2].Value);
		// An end exactly at the 06:00 boundary belongs to the day before.
		Assert.Equal(new DateOnly(2024, 1, 1), D("2024-01-02 06:00").ShiftedEndDate(Shift(6)));
	}

	[Theory]
	// Monday, work = active: 8.5 h active, 1 h away, 9.5 h computer span of which 2.5 h tagged.
	[InlineData("2024-01-08", true, false, true, 30600, 3600, 28800, 25200, 34200)]
	// Screen time: work is the whole span.
	[InlineData("2024-01-08", false, false, true, 34200, 3600, 28800, 25200, 34200)]
	// No work expected on a Saturday, on leave, or before the first activity.
	[InlineData("2024-01-13", true, false, true, 30600, 3600, 0, 25200, 34200)]
	[InlineData("2024-01-08", true, true, true, 30600, 3600, 0, 25200, 34200)]
	[InlineData("2024-01-08", true, false, false, 30600, 3600, 0, 25200, 34200)]
	public void DaySummaryCountsWorkAwayExpectedAndUntaggedTime(string date, bool workIsActive, bool onLeave, bool afterFirst,
		long work, long away, long expected, long untagged, long span)
	{
		// Active time is 4 h + 4.5 h = 30600 over a span of 34200. The tags 09-10 and 16-18,
		// clipped to 17:30, cover 9000, leaving 25200 untagged. Away 3600 equals the 12-13 gap,
		// and overtime is work minus expected, for example 30600 - 28800 = 1800.
		var active = new[] { I("08:00", "12:00"), I("13:00", "17:30") };
		var summary = DayWorkSummary.Create(DateOnly.Parse(date), null, onLeave ? new LeaveType() : null, afterFirst, true, false,
			new TimeSpanSeconds(28800), workIsActive, Shift(0), active, new[] { I("09:00", "10:00"), I("16:00", "18:00") }, active);

		Assert.Equal((work, away, expected, untagged, span, work - expected),
			(summary.WorkTime.Seconds, summary.AwayTime.Seconds, summary.ExpectedWorkTime.Seconds, summary.UntaggedTime.Seconds,
				summary.ComputerUsageDayDuration.Seconds, summary.Overtime.Seconds));
		Assert.Equal((T("08:00"), T("17:30"), 30600L), (summary.ActiveStart, summary.ActiveEnd, summary.ActiveTime.Seconds));
	}

	[Fact]
	public void AWholeShiftedDayCountsFullDay()
	{
		var summary = DayWorkSummary.Create(new DateOnly(2024, 1, 8), null, null, true, true, false, TimeSpanSeconds.Zero, true, Shift(6),
			new[] { I("06:00", "06:00") }, Array.Empty<TimeOnlyInterval>(), new[] { I("06:00", "06:00") });

		// With shift 6, 06:00-06:00 is a full shifted day, so each figure is 86400 rather than
		// zero.
		Assert.Equal((86400L, 86400L, 86400L), (summary.ActiveTime.Seconds, summary.WorkTime.Seconds, summary.ComputerUsageDayDuration.Seconds));
	}

	[Fact]
	public void GroupedSummariesMoveLateNightToThePreviousDayAndCountTagsAwayFromTheComputer()
	{
		// Activities default to the active group key unless a key is given.
		ActivityTime A(string start, string end, string? key = WorkTimeline.ActiveGroupKey) => new(D(start), D(end), key);
		var timelines = new[]
		{
			new ActivityTimeTimeline(1, WorkTimeline.ComputerUsageSchema, new[] { A("2024-01-08 09:00", "2024-01-08 12:00"),
				A("2024-01-08 12:00", "2024-01-08 13:00", "ManicTime/Away"), A("2024-01-09 02:00", "2024-01-09 03:00") },
				D("2024-01-01 09:00"), D("2024-01-09 03:00")),
			new ActivityTimeTimeline(1, WorkTimeline.TagsSchema, new[] { A("2024-01-08 11:00", "2024-01-08 14:00", "Meeting") }, null, null),
			new ActivityTimeTimeline(2, WorkTimeline.ComputerUsageSchema, new[] { A("2024-01-09 10:00", "2024-01-09 11:00") },
				D("2024-01-09 10:00"), D("2024-01-09 11:00")),
		};
		// Counting tags as work makes the Meeting tag 11-14 join Monday's active 09-12 into
		// 09:00-14:00, covering the 12-13 away hour.
		var settings = new WorkTimeActiveTimeSettings(WorkActiveTimeSource.ComputerUsageAndTags);

		var result = DayWorkSummary.CreateGrouped(new DayWorkSummaryCreateGroupedParameters<int>(
			new WorkSettingsByUserIdParameters(new[] { 1, 2 }, Shift(6), new TimeSpanSeconds(28800), settings.Source, Array.Empty<Oblatix.ManicTime.Server.WorkFreeDays.WorkFreeDay>()),
			timelines, settings, new WorkTimelineGrouping<int>(t => t.OwnerId, u => u), new DateOnly(2024, 1, 8), new DateOnly(2024, 1, 9),
			new HashSet<int>(), null));

		// With shift 6, user 1's 02-03 on Jan 9 counts on Monday. Work is 5 h + 1 h = 21600, and
		// away 43200 is the 18 h span from 09:00 to 03:00 less that work. Tagged time is the 3 h
		// Meeting, 10800. User 2 starts on Tuesday, so Monday expects 0, while user 1's empty
		// Tuesday still expects 28800.
		var monday = result[1][0];
		Assert.Equal(new[] { I("09:00", "14:00"), I("02:00", "03:00") }, monday.ActiveTimes);
		Assert.Equal((21600L, 43200L, 10800L, T("09:00"), T("03:00")),
			(monday.WorkTime.Seconds, monday.AwayTime.Seconds, monday.ComputerUsageDayDuration.Seconds - monday.UntaggedTime.Seconds, monday.ActiveStart, monday.ActiveEnd));
		Assert.Equal((0L, 28800L), (result[1][1].ActiveTime.Seconds, result[1][1].ExpectedWorkTime.Seconds));
		Assert.Equal((0L, 3600L, 28800L), (result[2][0].ExpectedWorkTime.Seconds, result[2][1].WorkTime.Seconds, result[2][1].ExpectedWorkTime.Seconds));
	}
}
