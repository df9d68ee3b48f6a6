using System.Reflection;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost : IDisposable
{
	void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, IEnumerable<string>? configurationFiles) where TStartup : class;

	/// <summary>
	/// False when the host could not start, for example when its port is taken.
	/// </summary>
	bool Start();

	void Stop();

	string Url { get; }
}
