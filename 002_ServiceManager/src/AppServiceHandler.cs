using System;
using System.ServiceProcess;

namespace Service_Manager
{
    /// <summary>
    /// Starts, stops and restarts the Droid Sync Manager Windows service. A failure leaves the
    /// service as it was; the caller reads IsServiceRunning afterwards.
    /// </summary>
    class AppServiceHandler
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private ServiceController controller = new ServiceController("Droid Sync Manager");

        public bool IsServiceRunning
        {
            get
            {
                try
                {
                    controller.Refresh();
                    return controller.Status == ServiceControllerStatus.Running;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public void StartService()
        {
            Change(ServiceControllerStatus.Running);
        }

        public void StopService()
        {
            Change(ServiceControllerStatus.Stopped);
        }

        public void RefreshService()
        {
            StopService();
            StartService();
        }

        private void Change(ServiceControllerStatus wanted)
        {
            try
            {
                controller.Refresh();
                if (controller.Status == wanted)
                    return;
                if (wanted == ServiceControllerStatus.Running)
                    controller.Start();
                else
                    controller.Stop();
                controller.WaitForStatus(wanted, Timeout);
            }
            catch (Exception)
            {
            }
        }
    }
}
