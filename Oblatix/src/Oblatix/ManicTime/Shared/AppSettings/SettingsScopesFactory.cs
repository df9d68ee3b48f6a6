namespace Oblatix.ManicTime.Shared.AppSettings;

public static class SettingsScopesFactory
{
	/// <summary>
	/// The scopes a user's settings are read from: the user's own, then (in the snapshot) Global.
	/// </summary>
	public static SettingsScope[] Create(int userId) => new[] { new SettingsScope("User", userId.ToString()) };
}
