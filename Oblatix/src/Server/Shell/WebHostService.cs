/*
 * Hosts the web host controller as a Windows service. Starting runs the controller's Start on a
 * background task, and stopping cancels that start and then calls the controller's Stop. Errors on
 * either path are logged rather than rethrown.
 */
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared.Logging;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Server.Shell
{
    [SupportedOSPlatform("windows")]
    public class WebHostService : ServiceBase
    {
        private readonly WebHostController _webHostController;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public WebHostService(WebHostController webHostController)
        {
            _webHostController = webHostController;
            ServiceName = WindowsServiceHelper.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            // OnStart returns without waiting for the services and web host to start, and
            // exceptions from the task are logged here because nothing awaits it.
            Task.Run(() =>
            {
                try
                {
                    _webHostController.Start(_cancellationTokenSource.Token);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            });           
        }

        protected override void OnStop()
        {
            try
            {
                // Cancelling first ends a Start that is still blocked waiting on startup services.
                _cancellationTokenSource.Cancel();
                _webHostController.Stop();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        private void LogError(Exception ex)
        {
            // Failures in logging itself are swallowed, so the service callbacks never throw from
            // here.
            try
            {
                ApplicationLog.WriteError(ex);
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
