/*
 * Starts real server instances to test hosting itself. One checks that a path base reaches the
 * rewritten index page, that the data folder is created, and that the log records both start and
 * stop. The other checks that, with the JSON console option, a failed start is reported as one
 * JSON line on standard output.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.ConsoleWriting;

namespace OblatixManicTimeServer.Tests;

public class HostTests
{
	[Fact]
	public async Task StartedServerServesIndexUnderItsPathBaseAndLogsTheStart()
	{
		string folder;
		using (var server = new ServerHost(pathBase: "/mt"))
		{
			// The folder is kept so the log can be read after the server is disposed, once the
			// stop has been logged.
			folder = server.Folder;
			var index = await server.Client.GetStringAsync("");
			Assert.Contains("<base href=\"/mt/\"", index);
			Assert.True(Directory.Exists(Path.Combine(folder, "Data")));
		}

		var log = File.ReadAllText(Path.Combine(folder, "Logs", "ServerLog.txt"));
		Assert.Contains("Application started.", log);
		Assert.Contains("Application stopped.", log);
	}

	[Fact]
	public void WithJsonConsoleAStartErrorIsOneJsonLineOnStandardOutput()
	{
		// Binding port 0 picks a free port, which the server is then told to use, so its start
		// fails with the address in use.
		using var taken = new TcpListener(IPAddress.Loopback, 0);
		taken.Start();
		var folder = Directory.CreateTempSubdirectory("server-test").FullName;
		File.WriteAllText(Path.Combine(folder, "ServerSettings.json"), new JObject { ["DataDir"] = Path.Combine(folder, "Data"), ["LogsDir"] = Path.Combine(folder, "Logs") }.ToString());
		var arguments = ServerStartupArguments.Parse(new[] { "--settings", Path.Combine(folder, "ServerSettings.json"), "--urls", $"http://127.0.0.1:{((IPEndPoint)taken.LocalEndpoint).Port}", "--json-console" });
		var output = new StringWriter();
		var standardOutput = Console.Out;
		Console.SetOut(output);
		try
		{
			var controller = Program.Create(arguments);
			// Start returns null here because the host failed to start.
			Assert.Null(Program.Start(controller, arguments));
			controller.Stop();
		}
		finally
		{
			// Standard output and the console writer are restored in finally, so later tests write
			// plain output to the real console.
			Console.SetOut(standardOutput);
			ConsoleWriter.Output = new PlainConsoleWriterOutput();
		}

		var error = output.ToString().Split(Environment.NewLine).Where(l => l.StartsWith("{")).Select(JObject.Parse).Single();
		Assert.Equal("Error", error.Value<string>("type"));
		Assert.Contains("address already in use", error.Value<string>("message"));
	}
}
