namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A kind of leave (holiday, sick leave...); a day with a leave expects no work.
/// </summary>
public class LeaveType
{
	public int Id { get; set; }

	public string Name { get; set; } = "";
}
