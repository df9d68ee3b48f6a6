/*
 * Lets MVC reload its actions on demand: NotifyChanged cancels the current token, and each
 * GetChangeToken call replaces the source with a fresh one.
 */
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.Plugins;

public class PluginActionDescriptorChangeProvider : IActionDescriptorChangeProvider
{
	private CancellationTokenSource _tokenSource = new();

	public void NotifyChanged()
	{
		_tokenSource.Cancel();
	}

	public IChangeToken GetChangeToken()
	{
		_tokenSource?.Dispose();
		_tokenSource = new CancellationTokenSource();
		return new CancellationChangeToken(_tokenSource.Token);
	}
}
