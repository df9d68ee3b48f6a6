using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Hosting.StaticWebAssets;
using Microsoft.AspNetCore.Mvc.Infrastructure;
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
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddHttpContextAccessor();
		services.AddControllers(options =>
		{
			options.Filters.Add<ActionProfilerFilter>();
			options.Filters.Add<ExceptionFilter>();
		}).AddNewtonsoftJson();
		services.AddSingleton<PluginActionDescriptorChangeProvider>();
		services.AddSingleton<IActionDescriptorChangeProvider>(s => s.GetRequiredService<PluginActionDescriptorChangeProvider>());
		services.AddAuthentication(ManicTimeAuthenticationHandler.SchemeName)
			.AddScheme<AuthenticationSchemeOptions, ManicTimeAuthenticationHandler>(ManicTimeAuthenticationHandler.SchemeName, null);
		services.AddAuthorization();
		services.AddRazorComponents().AddInteractiveServerComponents();
	}

	public void Configure(IApplicationBuilder app, IWebHostEnvironment environment, ServerStartupArguments startupArguments)
	{
		if (startupArguments.PathBase != null)
			app.UsePathBase(startupArguments.PathBase);
		app.UseMiddleware<RequestProfilerMiddleware>();
		// The framework's _framework/blazor.web.js, served from the build's static web assets outside publish too.
		StaticWebAssetsLoader.UseStaticWebAssets(environment, app.ApplicationServices.GetRequiredService<IConfiguration>());
		var fileProvider = new IndexFileProvider(environment.WebRootFileProvider, app.ApplicationServices.GetRequiredService<IHttpContextAccessor>());
		app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = fileProvider });
		app.UseStaticFiles(new StaticFileOptions { FileProvider = fileProvider });
		app.UseRouting();
		app.UseAuthentication();
		// The signed-in user is the tenant whose data the request's code works on.
		app.Use(async (context, next) =>
		{
			using (TenantAccessor.Set(new Tenant((context.Items[typeof(ServerUser)] as ServerUser)?.UserId)))
				await next(context);
		});
		app.UseAuthorization();
		app.UseAntiforgery();
		app.UseEndpoints(endpoints =>
		{
			endpoints.MapControllers();
			endpoints.MapRazorComponents<App>().AddInteractiveServerRenderMode();
		});
	}
}
