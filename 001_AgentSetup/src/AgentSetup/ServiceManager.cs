using System;
using System.ServiceProcess; // Needs reference to System.ServiceProcess dll

namespace AgentSetup
{
    /// <summary>
    /// To manage services in local and remote computers.
    /// </summary>
    class ServiceManager
    {
        //Default Constructor.
        private ServiceManager()
        {
        }

        /// <summary>
        /// To Initiate ServiceController with computername.
        /// </summary>
        /// <param name="computerName">Computer name: ex: 'localhost'</param>
        internal ServiceManager(string computerName)
        {
            this.computerName = computerName;
        }

        ServiceController serviceController; //ServiceController to initiate.
        string computerName = string.Empty; //Computer name: ex: 'localhost'
        int timeoutSeconds = 30; //TimeSpan to wait for the service status to get changed.

        /// <summary>
        /// To Open service by Service Name.
        /// </summary>
        /// <param name="serviceName">ServiceName to get opened.</param>
        /// <returns>Error, if service controller cannot be opened.</returns>
        internal string BindService(string serviceName)
        {
            string error = string.Empty;
            try
            {
                // Creating the controller does not contact the service, so a missing service is
                // usually reported later by Start or Stop rather than here.
                serviceController = new ServiceController(serviceName, computerName);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// To Start underlying service.
        /// </summary>
        /// <returns>Error, if service cannot start.</returns>
        internal string StartService()
        {
            string error = string.Empty;
            try
            {
                if (null != serviceController)
                {
                    // Only a Stopped service is started; one that is pending or paused is left
                    // unchanged and reports no error.
                    if (serviceController.Status == ServiceControllerStatus.Stopped)
                    {
                        serviceController.Start();
                        TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);
                        // WaitForStatus throws once the 30 seconds pass, which becomes the
                        // returned error even if the service is still starting.
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }

        /// <summary>
        /// To Stop underlying service.
        /// </summary>
        /// <returns>Error, if service cannot stop.</returns>
        internal string StopService()
        {
            string error = string.Empty;
            try
            {
                if (null != serviceController)
                {
                    // Only a Running service is stopped; any other state returns an empty error.
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        serviceController.Stop();
                        TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);
                        // If Stopped is not reached within the timeout, the timeout exception
                        // becomes the returned error.
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return error;
        }
    }
}
