namespace Oblatix.ManicTime.Server;

public static partial class Urls
{
	/// <summary>
	/// The index page, relative to the base address.
	/// </summary>
	public static string Index() => "./";

	/// <summary>
	/// The setup step that takes the connection strings of the provider's two databases; an empty
	/// provider means the one in the settings file.
	/// </summary>
	public static string ConnectionStrings(string provider) => "connectionStrings?provider=" + Uri.EscapeDataString(provider);
}
