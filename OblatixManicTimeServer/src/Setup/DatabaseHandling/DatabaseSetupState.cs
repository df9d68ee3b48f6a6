namespace Oblatix.ManicTime.Server.Setup.DatabaseHandling;

/// <summary>
/// What the administrator chose so far in the setup pages of one session.
/// </summary>
public class DatabaseSetupState
{
	public string? DatabaseProvider { get; set; }

	public void Clear()
	{
		DatabaseProvider = null;
	}
}
