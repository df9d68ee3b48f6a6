/*
 * Checks the database setup UI before any database is configured: the provider page, its Blazor
 * script and the root status text. It also checks what DatabaseConnectionHandler stores in a
 * settings file for each provider, and which page it navigates to next.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;

namespace OblatixManicTimeServer.Tests;

public class SetupPageTests
{
	[Fact]
	public async Task DatabaseProvidersPageIsServedBeforeAnyDatabaseIsConfigured()
	{
		using var server = new ServerHost();
		var html = await server.Client.GetStringAsync("databaseProviders");
		// The b-... attributes are Blazor CSS isolation scope markers. These exact-string
		// assertions break whenever a component's scoped styles are regenerated with new
		// identifiers.
		Assert.Contains("<h1 b-3aos6213il>Database</h1>", html);
		foreach (var provider in new[] { "SQLite", "PostgreSql", "MsSql" })
			Assert.Contains($"<option b-c00cfi2lfk>{provider}</option>", html);
		Assert.Contains("#which-database-to-choose\" target=\"_blank\" b-c00cfi2lfk>Help me choose</a>", html);
		Assert.Contains("<script src=\"_framework/blazor.web.js\"></script>", html);
		Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("_framework/blazor.web.js")).StatusCode);
		// The root path answers with a plain running message even while setup is incomplete.
		Assert.Contains("The server is running.", await server.Client.GetStringAsync(""));
	}

	[Theory]
	[InlineData("SQLite", true, "./")]
	[InlineData("PostgreSql", true, "connectionStrings?provider=PostgreSql")]
	[InlineData("MsSql", false, "connectionStrings?provider=MsSql")]
	public async Task OnlySQLiteIsStoredAtOnceTheOthersGoOnToTheConnectionStrings(string provider, bool createNewDatabase, string expectedUrl)
	{
		var file = Path.Combine(Directory.CreateTempSubdirectory("setup-test").FullName, "ServerSettings.json");
		// The file starts with a DataDir and an old Core connection string, so the test can see
		// which values each provider choice keeps or clears.
		File.WriteAllText(file, "{ \"DataDir\": \"x\", \"ConnectionStrings\": { \"Core\": \"Host=old\" } }");
		var updater = new SettingsFileUpdater(new GlobalAppSettings(file));
		var handler = new DatabaseConnectionHandler(updater);

		var url = await handler.HandleDatabaseProviderSelectedAndGetNavigationUrlAsync(provider, createNewDatabase);

		Assert.Equal(expectedUrl, url);
		// Only SQLite is written at once: DatabaseProvider is set, the old Core connection string
		// is cleared, and the setup provider reports that it is initialized. PostgreSql and MsSql
		// leave the file untouched apart from the navigation, whatever createNewDatabase is.
		// DataDir survives in every case.
		var stored = provider == "SQLite";
		var settings = JObject.Parse(File.ReadAllText(file));
		Assert.Equal(stored ? "SQLite" : null, (string?)settings["DatabaseProvider"]);
		Assert.Equal("x", (string?)settings["DataDir"]);
		Assert.Equal(stored ? null : "Host=old", updater.GetSnapshot().GetConnectionInfo(DatabaseTypes.Core).ConnectionString);
		Assert.Equal(stored, new SetupDatabaseServiceProvider(updater).IsInitialized);
	}
}
