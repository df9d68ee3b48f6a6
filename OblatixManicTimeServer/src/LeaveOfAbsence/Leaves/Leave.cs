namespace Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;

/// <summary>
/// A leave of one user.
/// </summary>
public record Leave
{
	public int Id { get; init; }
	public int UserId { get; init; }
}
