/*
 * Renders the connection strings step as a setup page inside SettingsLayout, prefilled from the
 * settings file. Both fields are text inputs bound on change. Pressing finish validates them; if
 * both are filled, it writes the provider and the strings and goes to the index. The provider
 * comes from the query, or else from the stored core connection info.
 */
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Databases.Sql;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Database;

/// <summary>
/// The setup step after a database server was chosen: takes the connection strings of the two
/// databases and stores them with the provider in the settings file, used from the next start on.
/// </summary>
[Route("/connectionStrings")]
public class ConnectionStrings : ComponentBase
{
	public Translation Translation;

	public string CoreConnectionString;

	public string ReportsConnectionString;

	/// <summary>
	/// This stays false until finish is first pressed, so the fields start without error styling.
	/// </summary>
	public bool WasFormValidated;

	/// <summary>
	/// Empty when coming back from a later step: then the provider stored in the settings file.
	/// </summary>
	[SupplyParameterFromQuery]
	public string Provider { get; set; }

	[Inject]
	public NavigationManager NavigationManager { get; set; }

	[Inject]
	public TranslationService TranslationService { get; set; }

	[Inject]
	public SettingsFileUpdater SettingsFileUpdater { get; set; }

	protected override async Task OnInitializedAsync()
	{
		var snapshot = SettingsFileUpdater.GetSnapshot();
		if (string.IsNullOrEmpty(Provider))
			Provider = snapshot.GetConnectionInfo(DatabaseTypes.Core).Provider;
		// Both strings are prefilled from the file, so returning to this step shows what was
		// stored.
		CoreConnectionString = snapshot.GetConnectionInfo(DatabaseTypes.Core).ConnectionString;
		ReportsConnectionString = snapshot.GetConnectionInfo(DatabaseTypes.Reports).ConnectionString;
		// A render can happen before the translation arrives. Translate then returns null, and the
		// title and description render empty.
		Translation = await TranslationService.GetTranslationWithoutInvoice("en");
	}

	private Task OnOk()
	{
		// Both databases are needed; an empty field gets a red border.
		WasFormValidated = true;
		// Whitespace-only text counts as empty, and nothing is stored until both fields are given.
		if (string.IsNullOrWhiteSpace(CoreConnectionString) || string.IsNullOrWhiteSpace(ReportsConnectionString))
			return Task.CompletedTask;
		// Any earlier connection strings in the file are replaced by these two.
		SettingsFileUpdater.SetDatabase(Provider, CoreConnectionString, ReportsConnectionString);
		NavigationManager.NavigateTo(Urls.Index());
		return Task.CompletedTask;
	}

	private string Translate(string key)
	{
		return Translation?.Mapper.GetValueOrDefault(key);
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<SettingsLayout>(0);
		builder.AddAttribute(1, "Title", Translate("setup.connectionStringsTitle"));
		builder.AddAttribute(2, "OnOk", new Func<Task>(OnOk));
		builder.AddAttribute(3, "ShowOkCancelButtons", false);
		builder.AddAttribute(4, "ShowFinishButton", true);
		// Back leads to the provider list, a relative address resolved against the base href.
		builder.AddAttribute(5, "BackUrl", "databaseProviders");
		builder.AddAttribute(6, "ChildContent", new RenderFragment(RenderChildContent));
		builder.CloseComponent();
	}

	private void RenderChildContent(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "p");
		builder.AddContent(1, Translate("setup.connectionStringsDescription")?.Replace("{database}", Provider));
		builder.CloseElement();
		// Regions give each input its own sequence numbers, because RenderInput starts counting at
		// zero each time.
		builder.OpenRegion(2);
		RenderInput(builder, DatabaseTypeFullName.CyveTorCore, CoreConnectionString, value => CoreConnectionString = value);
		builder.CloseRegion();
		builder.OpenRegion(3);
		RenderInput(builder, DatabaseTypeFullName.CyveTorReports, ReportsConnectionString, value => ReportsConnectionString = value);
		builder.CloseRegion();
	}

	private void RenderInput(RenderTreeBuilder builder, string label, string value, Action<string> setValue)
	{
		builder.OpenElement(0, "label");
		builder.AddAttribute(1, "for", label);
		builder.AddContent(2, label);
		builder.CloseElement();
		builder.OpenElement(3, "input");
		builder.AddAttribute(4, "id", label);
		builder.AddAttribute(5, "class", "form-control mb-3");
		builder.AddAttribute(6, "style", WasFormValidated && string.IsNullOrWhiteSpace(value) ? "width: 100%; border-color: red;" : "width: 100%;");
		builder.AddAttribute(7, "value", value);
		// The binder writes the typed text through setValue on the input's change event, which
		// fires when the edit is committed, not on every key.
		builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
		// Tells the renderer that the binder updates the value attribute, so typed text is not
		// overwritten on re-render.
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
	}
}
