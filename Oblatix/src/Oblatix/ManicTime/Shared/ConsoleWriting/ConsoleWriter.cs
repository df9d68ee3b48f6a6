namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
	Info,
	Warning,
	Error
}

public enum ConsoleLineEnding
{
	Line,
	None
}

public interface IConsoleWriterOutput
{
	void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

/// <summary>
/// Plain console text: info to standard output, warnings and errors to standard error.
/// </summary>
public class PlainConsoleWriterOutput : IConsoleWriterOutput
{
	public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
	{
		var writer = entryType == ConsoleWriterEntryType.Info ? Console.Out : Console.Error;
		writer.Write(lineEnding == ConsoleLineEnding.Line ? entry + Environment.NewLine : entry);
	}
}

/// <summary>
/// The console front end: every entry goes to the configured output.
/// </summary>
public static class ConsoleWriter
{
	public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

	public static void Info(string text) => Output.Write(ConsoleWriterEntryType.Info, text, ConsoleLineEnding.Line);

	public static void Error(string text) => Output.Write(ConsoleWriterEntryType.Error, text, ConsoleLineEnding.Line);
}
