namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// The setup page's form: DataFolderOption "custom" uses DataFolder.
/// </summary>
public class SetupPostViewModel
{
	public string? DataFolderOption { get; set; }
	public string? DataFolder { get; set; }
	public string? ServerUrl { get; set; }
	public string? ClientUsername { get; set; }
	public string? ClientPassword { get; set; }
	public bool UpdateClientPassword { get; set; }
}
