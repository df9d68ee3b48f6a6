using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Dtos.Work;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

/// <summary>
/// One user's work rules: day start, expected time of a work day, active time source, work-free
/// days and leaves by date.
/// </summary>
public record WorkSettings(
	DayStartShift DayStartShift,
	TimeSpanSeconds ExpectedWorkDayWorkTime,
	WorkActiveTimeSource ActiveTimeSource,
	IEnumerable<WorkFreeDay> WorkFreeDays,
	IReadOnlyDictionary<DateOnly, LeaveType> Leaves)
{
	/// <summary>
	/// Settings for every user of the parameters; users without leaves get none.
	/// </summary>
	public static IReadOnlyDictionary<int, WorkSettings> CreateByUserId(WorkSettingsByUserIdParameters parameters)
		=> parameters.UserIds.Distinct().ToDictionary(
			userId => userId,
			userId => new WorkSettings(
				parameters.DayStartShift,
				parameters.ExpectedWorkDayWorkTime,
				parameters.ActiveTimeSource,
				parameters.WorkFreeDays,
				parameters.LeavesByUserId?.GetValueOrDefault(userId) ?? new Dictionary<DateOnly, LeaveType>()));
}

public record WorkSettingsByUserIdParameters(
	IEnumerable<int> UserIds,
	DayStartShift DayStartShift,
	TimeSpanSeconds ExpectedWorkDayWorkTime,
	WorkActiveTimeSource ActiveTimeSource,
	WorkFreeDay[] WorkFreeDays,
	IReadOnlyDictionary<int, IReadOnlyDictionary<DateOnly, LeaveType>>? LeavesByUserId = null);
