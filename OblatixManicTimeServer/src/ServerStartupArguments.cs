/*
 * Reads the server's command-line options into an object whose properties are set only at
 * creation.
 */
namespace Oblatix.ManicTime.Server;

/// <summary>
/// The command-line options: --settings FILE, --urls URLS, --pathbase PATH and --json-console.
/// </summary>
public class ServerStartupArguments
{
	public string SettingsFile { get; init; } = Path.Combine(AppContext.BaseDirectory, "ServerSettings.json");

	public string? Urls { get; init; }

	public string? PathBase { get; init; }

	public bool JsonConsole { get; init; }

	public static ServerStartupArguments Parse(string[] args)
	{
		string? Value(string name)
		{
			var index = Array.IndexOf(args, name);
			// A flag given last, with no value after it, counts as missing. If a flag is repeated,
			// its first occurrence wins.
			return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
		}

		var settingsFile = Value("--settings");
		// A relative --settings path is resolved against the current directory. Without the flag,
		// the file next to the program is used.
		return new ServerStartupArguments
		{
			SettingsFile = settingsFile != null ? Path.GetFullPath(settingsFile) : new ServerStartupArguments().SettingsFile,
			Urls = Value("--urls"),
			PathBase = Value("--pathbase"),
			JsonConsole = args.Contains("--json-console")
		};
	}
}
