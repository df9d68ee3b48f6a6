using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;

namespace Oblatix.ManicTime.Server.Setup.Pages;

/// <summary>
/// The HTML document of the setup pages; the pages run interactively on the server.
/// </summary>
public class App : ComponentBase
{
	[Inject]
	public NavigationManager NavigationManager { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.AddMarkupContent(0, "<!DOCTYPE html>");
		builder.OpenElement(1, "html");
		builder.OpenElement(2, "head");
		builder.OpenElement(3, "base");
		builder.AddAttribute(4, "href", NavigationManager.BaseUri);
		builder.CloseElement();
		builder.AddMarkupContent(5, "<meta charset=\"utf-8\" /><title>Setup</title><link rel=\"stylesheet\" href=\"setup.css\" />");
		builder.CloseElement();
		builder.OpenElement(6, "body");
		builder.OpenComponent<Routes>(7);
		builder.AddComponentRenderMode(RenderMode.InteractiveServer);
		builder.CloseComponent();
		builder.AddMarkupContent(8, "<script src=\"_framework/blazor.web.js\"></script>");
		builder.CloseElement();
		builder.CloseElement();
	}
}

/// <summary>
/// Routes to the pages of this assembly inside the bare setup layout.
/// </summary>
public class Routes : ComponentBase
{
	[Inject]
	public NavigationManager NavigationManager { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<Router>(0);
		builder.AddAttribute(1, "AppAssembly", typeof(Routes).Assembly);
		builder.AddAttribute(2, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => page =>
		{
			page.OpenComponent<RouteView>(0);
			page.AddAttribute(1, "RouteData", routeData);
			page.AddAttribute(2, "DefaultLayout", typeof(ExitLayout));
			page.CloseComponent();
		}));
		// Other addresses (the index) are not components: the server serves them.
		builder.AddAttribute(3, "NotFound", (RenderFragment)(_ => NavigationManager.NavigateTo(NavigationManager.Uri, forceLoad: true)));
		builder.CloseComponent();
	}
}
