using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers;

/// <summary>
/// The one endpoint of the web app's UI requests: reads the [UiRequest] record named in the route
/// from the JSON body, checks its access, sends it to its handler and returns the result as JSON.
/// </summary>
[Route("ui-api/requests")]
public class UiRequestsController : Controller
{
	private static readonly Dictionary<string, (Type Request, Type Response, UiRequestAccess Access)> RequestTypes = MainAssembly.Current.GetTypes()
		.Where(t => t.GetCustomAttribute<UiRequestAttribute>() != null)
		.ToDictionary(t => t.Name, t => (t,
			t.GetInterfaces().Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>)).GetGenericArguments()[0],
			t.GetCustomAttribute<UiRequestAttribute>()!.Access), StringComparer.OrdinalIgnoreCase);

	[HttpPost("{name}")]
	public async Task<IActionResult> Send(string name, [FromBody] JObject? body, CancellationToken cancellationToken)
	{
		if (!RequestTypes.TryGetValue(name, out var requestType))
			return NotFound();
		if (requestType.Access == UiRequestAccess.User && User.Identity?.IsAuthenticated != true)
			return Challenge();

		var request = body?.ToObject(requestType.Request) ?? throw new ValidationException($"The body of {name} is missing.");
		var handlerType = typeof(IRequestHandler<,>).MakeGenericType(requestType.Request, requestType.Response);
		var handler = HttpContext.RequestServices.GetRequiredService(handlerType);
		var task = (Task)handlerType.GetMethod(nameof(IRequestHandler<IRequest<object>, object>.Handle))!.Invoke(handler, new[] { request, cancellationToken })!;
		await task.ConfigureAwait(false);
		return Ok(task.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(task));
	}
}
