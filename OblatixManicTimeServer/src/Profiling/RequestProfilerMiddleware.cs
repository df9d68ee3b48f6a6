/*
 * Opens one profiler task per HTTP request and records its method, encoded URL and final status
 * code inside it.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Microsoft.AspNetCore.Http.Extensions;

namespace Oblatix.ManicTime.Server.Profiling;

public class RequestProfilerMiddleware
{
	private readonly RequestDelegate _next;

	public RequestProfilerMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		using (Profiler.NewTask("HttpRequest"))
		{
			try
			{
				Profiler.Info("Method", context.Request.Method);
				Profiler.Info("Url", context.Request.GetEncodedUrl());
				await _next(context);
				// Only reached when the rest of the pipeline returns without throwing.
				Profiler.Info("StatusCode", context.Response.StatusCode.ToString());
			}
			catch (Exception e)
			{
				// The exception goes to the profiler and is rethrown unchanged.
				Profiler.Error(e, "Error");
				throw;
			}
		}
	}
}
