/*
 * Wraps each MVC action, plus the filters after it, in a profiler task named after the action's
 * display name.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Oblatix.ManicTime.Server.Profiling;

public class ActionProfilerFilter : IAsyncActionFilter
{
	public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
	{
		using (Profiler.Task(context.ActionDescriptor.DisplayName, taskType: null))
		{
			await next();
		}
	}
}
