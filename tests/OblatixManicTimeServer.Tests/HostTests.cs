namespace OblatixManicTimeServer.Tests;

public class HostTests
{
	[Fact]
	public async Task StartedServerServesIndexUnderItsPathBaseAndLogsTheStart()
	{
		string folder;
		using (var server = new ServerHost(pathBase: "/mt"))
		{
			folder = server.Folder;
			var index = await server.Client.GetStringAsync("");
			Assert.Contains("<base href=\"/mt/\"", index);
			Assert.True(Directory.Exists(Path.Combine(folder, "Data")));
		}

		var log = File.ReadAllText(Path.Combine(folder, "Logs", "ServerLog.txt"));
		Assert.Contains("Application started.", log);
		Assert.Contains("Application stopped.", log);
	}
}
