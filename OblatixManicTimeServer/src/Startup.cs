/*
 * Sets up the web host in two phases: ConfigureServices registers controllers with the profiling
 * and exception filters, Newtonsoft JSON, the plugin action change provider, authentication and
 * Razor components, and Configure builds the request pipeline from them. The "AuthenticationType"
 * setting read in the constructor picks the default authentication scheme. In the pipeline, the
 * signed-in user is turned into the tenant that the authorization, antiforgery and endpoint steps
 * run under.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Hosting.StaticWebAssets;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Oblatix.ManicTime.Server.Authentication.Ldap;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Profiling;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Setup.Pages;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

public class Startup
{
	private const string WindowsSchemeName = "Windows";
	private readonly bool _windowsAuthentication;

	public Startup(IConfiguration configuration)
	{
		// The comparison is exact and case-sensitive, so "windows", any other value or a missing
		// key leaves the ManicTime handler as the default scheme.
		_windowsAuthentication = configuration["AuthenticationType"] == "Windows";
	}

	public void ConfigureServices(IServiceCollection services)
	{
		services.AddHttpContextAccessor();
		services.AddControllers(options =>
		{
			options.Filters.Add<ActionProfilerFilter>();
			options.Filters.Add<ExceptionFilter>();
		}).AddNewtonsoftJson();
		services.AddSingleton<PluginActionDescriptorChangeProvider>();
		// The interface resolves to the same singleton as the concrete type, so code that signals
		// changes through PluginActionDescriptorChangeProvider reaches the instance the framework
		// watches; registering the type twice would create two unconnected instances.
		services.AddSingleton<IActionDescriptorChangeProvider>(s => s.GetRequiredService<PluginActionDescriptorChangeProvider>());
		// The ManicTime scheme is registered in both modes. Under Windows, "Basic abc" or "BEARER
		// abc" goes to ManicTime, while a missing or unparsable header, or "Negotiate abc", goes
		// to Negotiate.
		var authentication = services.AddAuthentication(_windowsAuthentication ? WindowsSchemeName : ManicTimeAuthenticationHandler.SchemeName)
			.AddScheme<AuthenticationSchemeOptions, ManicTimeAuthenticationHandler>(ManicTimeAuthenticationHandler.SchemeName, null);
		// Under the Windows type, Basic and Bearer still sign in ManicTime users; Negotiate takes the rest.
		if (_windowsAuthentication)
			authentication.AddNegotiate(options => options.Events = new NegotiateEvents { OnAuthenticated = WindowsUserSignIn.OnNegotiateAuthenticatedAsync })
				.AddPolicyScheme(WindowsSchemeName, null, options => options.ForwardDefaultSelector = context =>
					AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var header) && header.Scheme.ToLowerInvariant() is "basic" or "bearer"
						? ManicTimeAuthenticationHandler.SchemeName : NegotiateDefaults.AuthenticationScheme);
		services.AddAuthorization();
		services.AddRazorComponents().AddInteractiveServerComponents();
	}

	public void Configure(IApplicationBuilder app, IWebHostEnvironment environment, ServerStartupArguments startupArguments)
	{
		// PathBase is applied first, so every later step, routing included, sees the path with the
		// base already removed.
		if (startupArguments.PathBase != null)
			app.UsePathBase(startupArguments.PathBase);
		// The profiler sits ahead of static files, so it also wraps requests for files.
		app.UseMiddleware<RequestProfilerMiddleware>();
		// The framework's _framework/blazor.web.js, served from the build's static web assets outside publish too.
		StaticWebAssetsLoader.UseStaticWebAssets(environment, app.ApplicationServices.GetRequiredService<IConfiguration>());
		// A single provider instance serves both steps below, so the default file that is chosen
		// is also the one that is served.
		var fileProvider = new IndexFileProvider(environment.WebRootFileProvider, app.ApplicationServices.GetRequiredService<IHttpContextAccessor>());
		// This must come before UseStaticFiles: it only rewrites a directory request to its
		// default file, which the static files step then serves.
		app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
		app.UseStaticFiles(new StaticFileOptions { FileProvider = fileProvider });
		app.UseRouting();
		// This runs before the tenant step, which reads a ServerUser from HttpContext.Items. When
		// no ServerUser is there, the tenant gets a null user id.
		app.UseAuthentication();
		// The signed-in user is the tenant whose data the request's code works on.
		app.Use(async (context, next) =>
		{
			// The tenant is disposed only after the rest of the pipeline has finished, so every
			// later step runs under it.
			using (TenantAccessor.Set(new Tenant((context.Items[typeof(ServerUser)] as ServerUser)?.UserId)))
				await next(context);
		});
		// Authorization comes after the tenant step, so policies and endpoints both see the tenant
		// that has been set.
		app.UseAuthorization();
		// Antiforgery is placed after authentication and authorization and before the endpoints
		// that check it.
		app.UseAntiforgery();
		app.UseEndpoints(endpoints =>
		{
			endpoints.MapControllers();
			// App is the root component; server interactivity keeps the UI state on the server for
			// each circuit.
			endpoints.MapRazorComponents<App>().AddInteractiveServerRenderMode();
		});
	}
}
