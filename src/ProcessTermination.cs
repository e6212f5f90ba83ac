/*
 * Helpers that find, kill, close or stop programs and services by name. Process names go through
 * Process.GetProcessesByName, so they are given without the .exe extension.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
namespace CommonInstallPlugin
{
    public class ProcessTermination
    {
        public static bool DoesProcessExist(string processName)
        {
            if (Process.GetProcessesByName(processName).Length != 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Kills each process with the name. Returns true if at least one reported exit right after
        /// Kill, and false when none exist. It returns false at once if any kill throws, leaving
        /// the remaining processes untried.
        /// </summary>
        public static bool KillProcess(string processName)
        {
            bool bRetVal = false; 
            Process[] procs = Process.GetProcessesByName(processName);
            if (procs.Length != 0)
            {
                foreach (Process proc in procs)
                {
                    try
                    {
                        proc.Kill();
                        if (proc.HasExited)
                            bRetVal = true;                           
                    }
                    catch
                    {
                    	return false;
                    }
                }     
            }
            return bRetVal;
        }

        /// <summary>
        /// Asks the service to stop and waits up to the timeout, one second by default. Returns
        /// true only if it reports Stopped; it returns false when stopping fails or the wait times
        /// out, since both throw into the catch. The controller is disposed on each path through
        /// the try.
        /// </summary>
        public static bool StopService(string serviceName, int timeoutMilliseconds = 1000)
        {
            ServiceController service = new ServiceController(serviceName);
            if (service != null)
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        service.Dispose();
                        return true;
                    }
                    else
                    {
                        service.Dispose();
                        return false;
                    }
                }
                catch
                {
                    service.Dispose();
                    return false;
                }
            }
            else
                return true;
        }

        /// <summary>
        /// Asks each matching process to close its main window without waiting for it to exit.
        /// Returns false when none exist or a request throws, and true otherwise.
        /// </summary>
        public static bool SendWMClose(string processName)
        {
            Process[] procs = Process.GetProcessesByName(processName);

            if (procs.Length != 0)
            {
                foreach (Process proc in procs)
                {
                    try
                    {
                        proc.CloseMainWindow();
                    }
                    catch
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }
    }

}
