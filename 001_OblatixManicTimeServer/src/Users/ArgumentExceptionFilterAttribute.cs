using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The user service refuses missing or invalid arguments with an ArgumentException: a bad request.
/// </summary>
public class ArgumentExceptionFilterAttribute : ExceptionFilterAttribute
{
	public override void OnException(ExceptionContext context)
	{
		if (context.Exception is not ArgumentException)
			return;
		context.Result = new BadRequestObjectResult(new { error = context.Exception.Message });
		context.ExceptionHandled = true;
	}
}
