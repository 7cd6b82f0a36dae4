// Stand-in for Windows' System.ServiceProcess.ServiceController, which Mono does not implement. A service's state is
// the State of its Win32_Service instance in the WMI stand-in's machine description (environment variable
// STUB_WMI_MACHINE), read by SELECT * FROM Win32_Service WHERE Name = '<name>' at each Status read.
// As on Windows, the constructor accepts any name and Status throws InvalidOperationException for an unknown service.
using System.Management;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                string query = "SELECT * FROM Win32_Service WHERE Name = '" + name + "'";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementBaseObject service in searcher.Get())
                    {
                        ServiceControllerStatus status;
                        string state = Convert.ToString(service["State"]);
                        if (Enum.TryParse(state.Replace(" ", string.Empty), true, out status))
                        {
                            return status;
                        }
                        throw new InvalidOperationException("Service " + name + " has the unknown state '" + state + "'.");
                    }
                }
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            }
        }
    }
}
