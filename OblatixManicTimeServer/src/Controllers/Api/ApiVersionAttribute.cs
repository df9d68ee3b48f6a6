using Microsoft.AspNetCore.Mvc.ActionConstraints;

namespace Oblatix.ManicTime.Server.Controllers.Api;

/// <summary>
/// Selects the action for requests whose Accept or Content-Type names its media type (e.g.
/// application/vnd.manictime.v3+json) or no versioned media type.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class ApiVersionAttribute : Attribute, IActionConstraint
{
	private const string MediaTypePrefix = "application/vnd.manictime.v";

	private readonly string _mediaType;

	public ApiVersionAttribute(int version)
	{
		_mediaType = MediaTypePrefix + version + "+json";
	}

	public int Order => 0;

	public bool Accept(ActionConstraintContext context)
	{
		var request = context.RouteContext.HttpContext.Request;
		var versioned = request.Headers.Accept.Append(request.ContentType)
			.SelectMany(h => h?.Split(',') ?? Array.Empty<string>())
			.Select(m => m.Split(';')[0].Trim())
			.Where(m => m.StartsWith(MediaTypePrefix, StringComparison.OrdinalIgnoreCase))
			.ToArray();

		return versioned.Length == 0 || versioned.Contains(_mediaType, StringComparer.OrdinalIgnoreCase);
	}
}
