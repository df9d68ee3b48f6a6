using Microsoft.AspNetCore.Mvc.ActionConstraints;

namespace Oblatix.ManicTime.Server.Controllers.Api;

/// <summary>
/// Selects the action for requests of that API version: those whose Accept or Content-Type names
/// its media type (e.g. application/vnd.manictime.v3+json), and those that name no versioned
/// media type at all.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class ApiVersionAttribute : Attribute, IActionConstraint
{
	private const string MediaTypePrefix = "application/vnd.manictime.v";

	public ApiVersionAttribute(int version)
	{
		MediaType = MediaTypePrefix + version + "+json";
	}

	public string MediaType { get; }

	public int Order => 0;

	public bool Accept(ActionConstraintContext context)
	{
		var request = context.RouteContext.HttpContext.Request;
		var versioned = request.Headers.Accept.Append(request.ContentType)
			.SelectMany(h => h?.Split(',') ?? Array.Empty<string>())
			.Select(m => m.Split(';')[0].Trim())
			.Where(m => m.StartsWith(MediaTypePrefix, StringComparison.OrdinalIgnoreCase))
			.ToArray();

		return versioned.Length == 0 || versioned.Contains(MediaType, StringComparer.OrdinalIgnoreCase);
	}
}
