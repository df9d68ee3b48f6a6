/*
 * Renders the setup page where the user picks a database provider (SQLite, PostgreSql or MsSql)
 * and, for a server database, whether to create a new database or use existing ones. The select
 * writes SelectedDatabaseProvider and the radios write _createNewDatabase through OnChange. OnOk,
 * which SettingsLayout calls back, reads both: it validates, stores the provider in the shared
 * DatabaseSetupState and navigates to the URL DatabaseConnectionHandler returns. Texts come from
 * an English Translation loaded once on initialization. The footer buttons depend on whether the
 * setup database service is initialized or a Core connection string is already saved.
 */
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Database;

[Route("/databaseProviders")]
public class DatabaseProviders : ComponentBase
{
	/// <summary>
	/// Scope attribute added to every element, so this component's isolated CSS selectors match
	/// only its own markup.
	/// </summary>
	private const string CssScope = "b-c00cfi2lfk";

	/// <summary>
	/// True means create a new database. The radios set it through OnChange, and RenderChildContent
	/// forces it back to true whenever the radios are not rendered.
	/// </summary>
	private bool _createNewDatabase = true;

	public Translation Translation;

	[Inject]
	public NavigationManager NavigationManager { get; set; }

	[Inject]
	public ILogger<DatabaseProviders> Logger { get; set; }

	[Inject]
	public TranslationService TranslationService { get; set; }

	[Inject]
	public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; }

	[Inject]
	public DatabaseSetupState DatabaseSetupState { get; set; }

	[Inject]
	public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

	[Inject]
	public SettingsFileUpdater SettingsFileUpdater { get; set; }

	/// <summary>
	/// Null until the user picks an option; the placeholder option is disabled and cannot be
	/// picked.
	/// </summary>
	public string SelectedDatabaseProvider;

	public bool IsLoading;

	/// <summary>
	/// Set on the first OK attempt and never reset, so from then on an empty selection is drawn
	/// with a red border.
	/// </summary>
	public bool WasFormValidated;

	protected override async Task OnInitializedAsync()
	{
		// StateHasChanged is invoked so the loading state renders before the translation await
		// completes.
		IsLoading = true;
		await InvokeAsync(StateHasChanged);
		Translation = await TranslationService.GetTranslationWithoutInvoice("en");
		IsLoading = false;
		await base.OnInitializedAsync();
	}

	private async Task OnOk()
	{
		// IsFormValid has already set WasFormValidated by now, so after this early return the
		// empty select shows red.
		if (!IsFormValid())
		{
			return;
		}
		IsLoading = true;
		try
		{
			// Clear runs before the assignment, so the new provider, not earlier state, decides
			// DatabaseProvider.
			DatabaseSetupState.Clear();
			DatabaseSetupState.DatabaseProvider = SelectedDatabaseProvider;
			// The handler picks the next page from the provider and the create-or-existing choice;
			// navigation happens only if it returns without throwing.
			string navigationUrl = await DatabaseConnectionHandler.HandleDatabaseProviderSelectedAndGetNavigationUrlAsync(SelectedDatabaseProvider, _createNewDatabase);
			NavigationManager.NavigateTo(navigationUrl);
		}
		catch (Exception e)
		{
			// On a failure the user stays on this page, and IsLoading is still reset below so the
			// form becomes usable again.
			Logger.LogError(e, null);
		}
		IsLoading = false;
	}

	private void OnChange(ChangeEventArgs args)
	{
		if (args.Value != null)
		{
			// Only "new" means create. Any other value, such as "old" from the second radio,
			// selects an existing database, and a null value leaves the choice unchanged.
			_createNewDatabase = args.Value.ToString() == "new";
		}
	}

	private bool IsFormValid()
	{
		WasFormValidated = true;
		// The form is valid once any option is picked; the provider name itself is not checked.
		return SelectedDatabaseProvider != null;
	}

	private string Translate(string key)
	{
		// Returns null both before the translation loads and for a missing key, so the element
		// renders with no text instead of failing.
		return Translation?.Mapper.GetValueOrDefault(key);
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Sequence numbers run from 0 to 148 across this method and both render fragments, and
		// none repeats. The footer fragment's 138 follows the last number used by the child
		// content, 137.
		builder.OpenComponent<SettingsLayout>(0);
		builder.AddAttribute(1, "Title", Translate("setup.databaseTitle"));
		builder.AddAttribute(2, "OnOk", new Func<Task>(OnOk));
		builder.AddAttribute(3, "ShowOkCancelButtons", false);
		builder.AddAttribute(4, "HideBackButton", true);
		// Only SQLite gets a finish button, because it is the one provider with no further options
		// on this page.
		builder.AddAttribute(5, "ShowFinishButton", SelectedDatabaseProvider == "SQLite");
		builder.AddAttribute(6, "OffsetAdditionalButtons", false);
		builder.AddAttribute(7, "AllowOnEnter", false);
		builder.AddAttribute(8, "IsLoading", IsLoading);
		// Lets the layout write IsLoading back, so the flag stays in step in both directions.
		builder.AddAttribute(9, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
		builder.AddAttribute(10, "ChildContent", new RenderFragment(RenderChildContent));
		builder.AddAttribute(138, "AdditionalFooterButtons", new RenderFragment(RenderAdditionalFooterButtons));
		builder.CloseComponent();
	}

	private void RenderChildContent(RenderTreeBuilder builder)
	{
		builder.OpenElement(11, "div");
		builder.AddAttribute(12, "class", "d-flex justify-content-lg-between");
		builder.AddAttribute(13, CssScope);
		builder.OpenElement(14, "pre");
		builder.AddAttribute(15, "style", "font: inherit;");
		builder.AddAttribute(16, CssScope);
		builder.AddContent(17, Translate("setup.selectDatabaseDescription"));
		builder.CloseElement();
		builder.AddMarkupContent(18, "\r\n            ");
		builder.OpenElement(19, "a");
		builder.AddAttribute(20, "href", "https://docs.example/server/setup/before-installing#which-database-to-choose");
		builder.AddAttribute(21, "target", "_blank");
		builder.AddAttribute(22, CssScope);
		builder.AddContent(23, Translate("setup.helpMeChoose"));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(24, "\r\n        ");
		builder.OpenElement(25, "select");
		builder.AddAttribute(26, "class", "setup-select settings-select ps-1 form-control");
		// For example, after OK is pressed with no selection, WasFormValidated is true and the
		// provider is null, so the border turns red.
		builder.AddAttribute(27, "style", WasFormValidated && SelectedDatabaseProvider == null ? "border-color: red;" : "");
		builder.AddAttribute(28, "value", BindConverter.FormatValue(SelectedDatabaseProvider));
		// The binder assigns the selected option's string on change. SetUpdatesAttributeName tells
		// the renderer that this event updates the value attribute, which keeps the DOM value and
		// the field in sync.
		builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string>(value => SelectedDatabaseProvider = value), SelectedDatabaseProvider));
		builder.SetUpdatesAttributeName("value");
		builder.AddAttribute(30, CssScope);
		builder.OpenElement(31, "option");
		// This placeholder is selected on first render but is also disabled and hidden, so it
		// shows the prompt and cannot be chosen again.
		builder.AddAttribute(32, "selected", "selected");
		builder.AddAttribute(33, "disabled", "disabled");
		builder.AddAttribute(34, "hidden", "hidden");
		builder.AddAttribute(35, "value");
		builder.AddAttribute(36, CssScope);
		builder.AddContent(37, Translate("setup.selectDatabaseProvider"));
		builder.CloseElement();
		builder.AddMarkupContent(38, "\r\n            ");
		// These options have no value attribute, so the browser uses their text as the value. The
		// field therefore becomes exactly "SQLite", "PostgreSql" or "MsSql", which matches the
		// "SQLite" comparisons.
		builder.OpenElement(39, "option");
		builder.AddAttribute(40, CssScope);
		builder.AddContent(41, "SQLite");
		builder.CloseElement();
		builder.AddMarkupContent(42, "\r\n            ");
		builder.OpenElement(43, "option");
		builder.AddAttribute(44, CssScope);
		builder.AddContent(45, "PostgreSql");
		builder.CloseElement();
		builder.AddMarkupContent(46, "\r\n            ");
		builder.OpenElement(47, "option");
		builder.AddAttribute(48, CssScope);
		builder.AddContent(49, "MsSql");
		builder.CloseElement();
		builder.CloseElement();
		// SQLite needs no database server, so nothing below the select is rendered for it or
		// before any provider is chosen; the create/existing choice goes back to "new", as the
		// radios are rendered anew with "new" checked.
		if (SelectedDatabaseProvider == null || SelectedDatabaseProvider == "SQLite")
		{
			_createNewDatabase = true;
			return;
		}
		builder.OpenElement(50, "p");
		builder.AddAttribute(51, "class", "mt-3");
		builder.AddAttribute(52, CssScope);
		// The {database} placeholder is replaced by the chosen name, e.g. "PostgreSql". With no
		// translation loaded, the null-conditional yields null and no text renders.
		builder.AddContent(53, Translation?.Mapper["setup.mustHaveDatabaseInstalled"].Replace("{database}", SelectedDatabaseProvider));
		builder.CloseElement();
		builder.AddMarkupContent(54, "\r\n            ");
		builder.OpenElement(55, "div");
		builder.AddAttribute(56, CssScope);
		builder.OpenElement(57, "div");
		builder.AddAttribute(58, "style", "max-width: fit-content;");
		builder.AddAttribute(59, CssScope);
		builder.OpenElement(60, "label");
		builder.AddAttribute(61, "class", "float-end");
		builder.AddAttribute(62, "for", "createNew");
		builder.AddAttribute(63, CssScope);
		builder.AddContent(64, Translate("setup.createNewDatabase"));
		builder.CloseElement();
		builder.AddMarkupContent(65, "\r\n                    ");
		builder.OpenElement(66, "input");
		builder.AddAttribute(67, "type", "radio");
		builder.AddAttribute(68, "id", "createNew");
		builder.AddAttribute(69, "class", "me-2");
		builder.AddAttribute(70, "name", "createDatabase");
		builder.AddAttribute(71, "value", "new");
		// Both radios share the name createDatabase, so the browser keeps only one checked. This
		// one starts checked to match the initial true of _createNewDatabase.
		builder.AddAttribute(72, "checked", "checked");
		builder.AddAttribute(73, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
		builder.AddAttribute(74, CssScope);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(75, "\r\n                ");
		builder.OpenElement(76, "p");
		builder.AddAttribute(77, "class", "ms-4");
		builder.AddAttribute(78, CssScope);
		builder.OpenElement(79, "i");
		builder.AddAttribute(80, CssScope);
		builder.AddContent(81, Translate("setup.createNewDatabaseDescription"));
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(82, "\r\n            <br " + CssScope + ">\r\n            ");
		builder.OpenElement(83, "div");
		builder.AddAttribute(84, CssScope);
		builder.OpenElement(85, "div");
		builder.AddAttribute(86, "style", "max-width: fit-content;");
		builder.AddAttribute(87, CssScope);
		builder.OpenElement(88, "label");
		builder.AddAttribute(89, "class", "float-end");
		builder.AddAttribute(90, "for", "databaseCreated");
		builder.AddAttribute(91, CssScope);
		builder.AddContent(92, Translate("setup.databaseAlreadyCreated"));
		builder.CloseElement();
		builder.AddMarkupContent(93, "\r\n                    ");
		builder.OpenElement(94, "input");
		builder.AddAttribute(95, "type", "radio");
		builder.AddAttribute(96, "id", "databaseCreated");
		builder.AddAttribute(97, "class", "me-2");
		builder.AddAttribute(98, "name", "createDatabase");
		// Choosing this radio sends "old", and OnChange turns that into false.
		builder.AddAttribute(99, "value", "old");
		builder.AddAttribute(100, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
		builder.AddAttribute(101, CssScope);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(102, "\r\n                ");
		builder.OpenElement(103, "div");
		builder.AddAttribute(104, "class", "ms-4 mt-2");
		builder.AddAttribute(105, CssScope);
		builder.OpenElement(106, "p");
		builder.AddAttribute(107, CssScope);
		builder.OpenElement(108, "i");
		builder.AddAttribute(109, CssScope);
		builder.AddContent(110, Translate("setup.databaseAlreadyCreatedDescription"));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(111, "\r\n                    ");
		builder.OpenElement(112, "p");
		builder.AddAttribute(113, "class", "mb-0");
		builder.AddAttribute(114, CssScope);
		builder.OpenElement(115, "i");
		builder.AddAttribute(116, CssScope);
		builder.AddContent(117, Translate("setup.createTwoDatabases"));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(118, "\r\n                    ");
		builder.OpenElement(119, "ul");
		builder.AddAttribute(120, CssScope);
		builder.OpenElement(121, "li");
		builder.AddAttribute(122, CssScope);
		builder.OpenElement(123, "i");
		builder.AddAttribute(124, CssScope);
		builder.AddContent(125, DatabaseTypeFullName.CyveTorCore);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(126, "\r\n                        ");
		builder.OpenElement(127, "li");
		builder.AddAttribute(128, CssScope);
		builder.OpenElement(129, "i");
		builder.AddAttribute(130, CssScope);
		builder.AddContent(131, DatabaseTypeFullName.CyveTorReports);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(132, "\r\n                    ");
		builder.OpenElement(133, "p");
		builder.AddAttribute(134, CssScope);
		builder.OpenElement(135, "i");
		builder.AddAttribute(136, CssScope);
		builder.AddContent(137, Translate("setup.dbAdminCreated"));
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	private void RenderAdditionalFooterButtons(RenderTreeBuilder builder)
	{
		// When the setup database service is already initialized, the footer offers only a Cancel
		// button to the index and skips the connection-string check.
		if (SetupDatabaseServiceProvider.IsInitialized)
		{
			builder.OpenElement(139, "button");
			builder.AddAttribute(140, "class", "btn btn-reports me-2");
			builder.AddAttribute(141, "onclick", new Action(() => NavigationManager.NavigateTo(Urls.Index())));
			builder.AddAttribute(142, CssScope);
			builder.AddContent(143, Translate("cancel"));
			builder.CloseElement();
			return;
		}
		// Otherwise a Back button appears only if the settings snapshot already holds a Core
		// connection string. If neither condition holds, the footer gets no extra button.
		if (SettingsFileUpdater.GetSnapshot().GetConnectionInfo(DatabaseTypes.Core).ConnectionString != null)
		{
			builder.OpenElement(144, "button");
			builder.AddAttribute(145, "class", "btn btn-reports me-2");
			builder.AddAttribute(146, "onclick", new Action(() => NavigationManager.NavigateTo(Urls.ConnectionStrings(""))));
			builder.AddAttribute(147, CssScope);
			builder.AddContent(148, Translate("back"));
			builder.CloseElement();
		}
	}
}
