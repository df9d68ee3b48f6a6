namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;

/// <summary>
/// The setup page's check of a tracker user: Locked means the user exists but is locked (invited).
/// </summary>
public enum ClientValidStatus
{
	Success,
	Invalid,
	Locked
}
