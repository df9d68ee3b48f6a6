/*
 * Runs the server's web host from setup to teardown. Initialize builds the dependency container
 * and web host once and can call Start, which starts the startup services and then the host. Stop
 * stops and tears these down, and Shutdown only logs the stop entry. The service provider, web
 * host and startup service controller are kept in fields between calls, so Start needs Initialize
 * to have run first, while Stop tolerates any of them being absent.
 */
using System.Reflection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

using System.Runtime.InteropServices;

using System.ServiceProcess;
using System.Globalization;
using IWebHost = Oblatix.ManicTime.Server.Web.IWebHost;

namespace Server.Shell
{
    public class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly Func<TimeSpan> _getAppTime;

        private IServiceProvider? _serviceProvider;
        private IWebHost? _webHost;
        private StartupServiceController? _startupServiceController;

        public WebHostController(GlobalAppSettings appSettings, Func<TimeSpan> getAppTime)
        {
            _appSettings = appSettings;
            _getAppTime = getAppTime;
        }

        public void Stop()
        {
            try
            {
                using (Profiler.NewTask("WebHostController.Stop"))
                {
                    // Each teardown step runs through ExecuteAndLogError, so a failure is logged
                    // and the later steps still run.
                    ExecuteAndLogError(() => _webHost?.Stop());
                    ExecuteAndLogError(() =>
                    {
                        // Only a disposable host is disposed and cleared; otherwise the field
                        // keeps the stopped host.
                        if (_webHost is IDisposable disposable)
                        {
                            disposable.Dispose();
                            _webHost = null;
                        }
                    });

                    ExecuteAndLogError(() =>
                    {
                        // Services get one minute to stop, while the wait itself gives up after
                        // three minutes by throwing, which is logged like any other failure.
                        var cancellationTokenSource = new CancellationTokenSource();
                        cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));
                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
                    });
                }

                ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
            }
            finally
            {
                // This message is printed even if opening the profiler task throws.
                ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
            }
        }

        private void ExecuteAndLogError(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        public string? Initialize<TStartup>
        (
            ServerStartupArguments startupArguments, 
            Assembly[] additionalControllerAssemblies, 
            IEnumerable<string>? configurationFiles,
            bool start
        ) where TStartup : class
        {
            // A second call throws, because the container and web host are built once per
            // controller.
            if (_serviceProvider is not null)
                throw new InvalidOperationException("Already initialized.");

            // Relative paths then resolve against the main assembly's folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location)!);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                WindowsServiceHelper.Initialize(_appSettings);

            FileServer.Initialize(_appSettings);

            // A single settings snapshot supplies both directories here and the minimum activity
            // date logged in the finally block.
            var appSettingsSnapshot = _appSettings.GetSnapshot();
            EnsureDirectoryExists(appSettingsSnapshot.DataDir());
            EnsureDirectoryExists(appSettingsSnapshot.LogsDir());

            try
            {
                Console.WriteLine("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");

                // The default providers are set before the container is configured below.
                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

                _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();
                _webHost = _serviceProvider.GetRequiredService<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, configurationFiles);
                // Returns the host URL only when start is requested and Start reports success;
                // otherwise it returns null, leaving the host initialized but not started.
                return start && Start(CancellationToken.None) ? _webHost.Url : null;
            }
            finally
            {
                // These log entries are written whether setup succeeded or threw.
                ApplicationLog.WriteInfo(new ApplicationStartLogEntry());
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
                var minActivityDate = appSettingsSnapshot.MinActivityDate();
                if (minActivityDate != null)
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Starts the startup services, then the web host; false when the host did not start.
        /// </summary>
        public bool Start(CancellationToken cancellationToken)
        {
            // This requires Initialize to have run; the controller is kept in a field so Stop can
            // stop the same services.
            _startupServiceController = _serviceProvider!.GetRequiredService<StartupServiceController>();
            // Startup services finish starting before the web host starts; a cancelled token makes
            // Wait throw OperationCanceledException.
            _startupServiceController.StartAllServicesAsync(cancellationToken).Wait(cancellationToken);
            return _webHost!.Start();
        }

        public void Shutdown()
        {
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        /// <summary>
        /// Used for the data and logs directories; CreateDirectory also creates any missing parent
        /// folders.
        /// </summary>
        private static void EnsureDirectoryExists(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Console.WriteLine("Creating directory: {0}", dir);
                Directory.CreateDirectory(dir);
            }
        }
    }
}
