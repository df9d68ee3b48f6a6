/*
 * Maps a fixed set of exception types thrown during MVC actions to HTTP status codes, with a JSON
 * body holding only the exception message under "error". Any other exception is left unhandled, so
 * the rest of the pipeline still sees it.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Turns the exceptions that carry a meaning for the client into their status codes.
/// </summary>
public class ExceptionFilter : IExceptionFilter
{
	public void OnException(ExceptionContext context)
	{
		// The arms match by type in order, so a subclass of ArgumentException, such as
		// ArgumentNullException, also gives 400.
		int? statusCode = context.Exception switch
		{
			NotFoundException => StatusCodes.Status404NotFound,
			ValidationException or OperationValidationException or ArgumentException => StatusCodes.Status400BadRequest,
			ConcurrencyException => StatusCodes.Status409Conflict,
			UnauthorizedAccessException => StatusCodes.Status403Forbidden,
			TimeoutException => StatusCodes.Status503ServiceUnavailable,
			_ => null
		};
		if (statusCode == null)
			return;
		context.Result = new ObjectResult(new { error = context.Exception.Message }) { StatusCode = statusCode };
		context.ExceptionHandled = true;
	}
}
