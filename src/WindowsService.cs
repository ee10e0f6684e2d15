/*
 * Drives one service through System.ServiceProcess.ServiceController, adding polling and console
 * progress output. Start, Stop and Restart refresh the cached status once a second until the
 * service reaches the wanted state. Start first waits out a pending stop and then starts or
 * continues; Stop keeps issuing stop requests under a 60-second stall limit; Restart waits for
 * Stopped before starting. Pause and Continue act only from the matching state and when the
 * service accepts those controls.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace ServiceController
{
    public class WindowsService
    {
        private readonly System.ServiceProcess.ServiceController serviceController;
        private readonly string serviceName;
        private readonly string machineName;

        public WindowsService(string serviceName)
            : this(serviceName, null)
        {
        }

        public WindowsService(string serviceName, string machineName)
        {
            // An empty name is rejected too, though the exception type names only null.
            if (string.IsNullOrEmpty(serviceName))
            {
                throw new ArgumentNullException(nameof(serviceName));
            }

            this.serviceName = serviceName;
            this.machineName = machineName;

            // A null machine name selects the local-machine constructor.
            serviceController = this.machineName == null
                ? new System.ServiceProcess.ServiceController(this.serviceName)
                : new System.ServiceProcess.ServiceController(this.serviceName, this.machineName);
        }

        /// <summary>
        /// Reads the controller's cached status, which reflects the last Refresh.
        /// </summary>
        public ServiceControllerStatus Status => serviceController.Status;

        public bool Exists(bool deviceDriverService = false)
        {
            // GetServices and GetDevices ask machineName, or the local machine when it is null. The
            // name match ignores case, as Windows does for service names.
            return (deviceDriverService ? System.ServiceProcess.ServiceController.GetDevices(machineName ?? ".") : System.ServiceProcess.ServiceController.GetServices(machineName ?? ".")).Any(service => string.Equals(service.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        }

        public void Refresh()
        {
            serviceController.Refresh();
        }

        public void Start()
        {
            Console.WriteLine("Starting service...");

            // Refresh first so the checks below see the current state rather than one cached by an
            // earlier call.
            serviceController.Refresh();
            if (serviceController.Status == ServiceControllerStatus.Running)
            {
                Console.WriteLine("Service is already running.");
                return;
            }

            // A service cannot be started while a stop is pending, so this waits, without a time
            // limit, until that state ends.
            while (serviceController.Status == ServiceControllerStatus.StopPending)
            {
                Console.WriteLine("Service status is StopPending.");
                Console.WriteLine("Waiting for service to be stopped...");
                Thread.Sleep(1000);

                serviceController.Refresh();
            }

            // StartPending, ContinuePending and PausePending match neither branch; no command is
            // sent and the loop below judges them.
            if (serviceController.Status == ServiceControllerStatus.Stopped
                || serviceController.Status == ServiceControllerStatus.StopPending)
            {
                Console.WriteLine($"Service status is {serviceController.Status}.");
                Console.WriteLine("Starting service...");
                serviceController.Start();
            }
            else if (serviceController.Status == ServiceControllerStatus.Paused)
            {
                Console.WriteLine("Service status is Paused.");
                Console.WriteLine("Continuing service...");
                serviceController.Continue();
            }

            serviceController.Refresh();

            // Waits while the service is StartPending or ContinuePending; any other non-running
            // state throws. For example, a service that stops again right after Start shows
            // Stopped on the next refresh and fails here.
            while (serviceController.Status != ServiceControllerStatus.Running)
            {
                Console.WriteLine($"Service status is {serviceController.Status}.");
                if (serviceController.Status != ServiceControllerStatus.StartPending
                    && serviceController.Status != ServiceControllerStatus.ContinuePending)
                {
                    throw new Exception(string.Format("Could not start or continue service {0} on {1}. Service status: {2}", serviceName, machineName, serviceController.Status));
                }

                Console.WriteLine("Waiting for service to enter the running status..");
                Thread.Sleep(1000);

                serviceController.Refresh();
            }

            Console.WriteLine("Service is running.");
        }

        public void Stop()
        {
            // Only Win32 services are checked; a name that matches none returns without output.
            if (!Exists())
            {
                return;
            }

            Console.WriteLine("Stopping service...");

            serviceController.Refresh();
            // firstTry skips the timeout check on the first pass. last and timer track how long
            // the current status has lasted, and accumSeconds sums the time spent in earlier
            // statuses.
            var firstTry = true;
            var last = serviceController.Status;
            var timer = Stopwatch.StartNew();
            double accumSeconds = 0;
            while (serviceController.Status != ServiceControllerStatus.Stopped)
            {
                Console.WriteLine($"Service status is {serviceController.Status}.");

                // A service takes no controls while StopPending, so CanStop is only asked otherwise.
                if (serviceController.Status != ServiceControllerStatus.StopPending && !serviceController.CanStop)
                {
                    throw new Exception(string.Format("Service '{0}' cannot be stopped at this time on machine '{1}'. Status: {2}", serviceName, machineName, serviceController.Status));
                }

                if (!firstTry)
                {
                    // Gives up only outside StopPending, once one status has lasted 60 s or
                    // earlier statuses add up to 60 s. For example, a service that stays Running
                    // while Stop is sent each second throws about 60 seconds after the first pass,
                    // while a service held in StopPending is waited on with no limit.
                    if (serviceController.Status != ServiceControllerStatus.StopPending
                        && (timer.Elapsed.TotalSeconds >= 60 || accumSeconds >= 60))
                    {
                        throw new Exception(string.Format("Service '{0}' could not be stopped on machine '{1}' after {2} seconds. Status: {3}", this.serviceName, this.machineName, accumSeconds + timer.Elapsed.TotalSeconds, serviceController.Status));

                    }

                    // The status change is recorded after the check, so the time in the old status
                    // counts toward accumSeconds.
                    if (last != serviceController.Status)
                    {
                        last = serviceController.Status;
                        accumSeconds += timer.Elapsed.TotalSeconds;
                        timer.Restart();
                    }
                }
                firstTry = false;

                // Stop is sent again on every pass outside StopPending, e.g. when the service went
                // back to Running.
                if (serviceController.Status != ServiceControllerStatus.StopPending)
                {
                    Console.WriteLine($"Service status is {serviceController.Status}.");
                    Console.WriteLine("Stopping service...");
                    serviceController.Stop();
                }

                Console.WriteLine("Waiting for service to enter the stopped state...");
                Thread.Sleep(1000);

                serviceController.Refresh();
            }

            Console.WriteLine("Service is stopped.");
        }

        public void Pause()
        {
            // Uses the status from the last Refresh and does nothing when not Running or pausing
            // is not supported.
            if (serviceController.Status.Equals(ServiceControllerStatus.Running) && serviceController.CanPauseAndContinue)
            {
                serviceController.Pause();
            }
        }

        public void Continue()
        {
            if (serviceController.Status.Equals(ServiceControllerStatus.Paused) && serviceController.CanPauseAndContinue)
            {
                serviceController.Continue();
            }
        }

        public void Restart()
        {
            // Stop is requested only when the service accepts it. The loop below then waits for
            // Stopped with no time limit and no output, and Start runs once it is reached.
            if (!serviceController.Status.Equals(ServiceControllerStatus.Stopped) && serviceController.CanStop)
            {
                serviceController.Stop();
            }
            while (!serviceController.Status.Equals(ServiceControllerStatus.Stopped))
            {
                Thread.Sleep(1000);
                serviceController.Refresh();
            }
            if (serviceController.Status.Equals(ServiceControllerStatus.Stopped))
            {
                serviceController.Start();
            }
        }
    }
}
