namespace Oblatix.ManicTime.Shared.AppSettings;

public record SettingsScope(string Type, string? Id)
{
	public static readonly SettingsScope Global = new(GlobalAppSettings.GlobalScope, null);

	/// <summary>
	/// With Id "5", a scope's key is its type, then "/5"; with no Id, the key is the type alone, as
	/// for Global.
	/// </summary>
	public string Key => Id == null ? Type : $"{Type}/{Id}";
}
