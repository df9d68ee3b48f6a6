using Autofac;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Writes warnings and errors logged through ILogger to the application log. The web host's own
/// loggers live in its child scope; this one serves the singletons of the root container, whose
/// dependencies cannot come from that scope.
/// </summary>
public sealed class ApplicationLogLoggerProvider : ILoggerProvider, ILogger
{
	public ILogger CreateLogger(string categoryName) => this;

	public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

	public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

	public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
	{
		var text = formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception);
		if (logLevel >= LogLevel.Error)
			ApplicationLog.WriteError(text);
		else if (IsEnabled(logLevel))
			ApplicationLog.WriteWarning(text);
	}

	public void Dispose()
	{
	}
}

public class ApplicationLogLoggingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.Register(_ => new LoggerFactory(new[] { new ApplicationLogLoggerProvider() })).As<ILoggerFactory>().SingleInstance();
		builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
	}
}
