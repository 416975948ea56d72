// Stand-in for System.ServiceProcess.ServiceController, the client of Windows' service control manager, which throws
// off Windows. A service exists once the sc.exe stand-in beside this file created it: a folder of its name in the state
// folder that the environment variable SERVICECONTROL_STUB_DIR names, else servicecontrol-stub in the temp folder.
// Start and Stop record the status there, and Stop throws for a stopped service as Windows does; no process is started.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string path;

        public ServiceController(string name)
        {
            var state = Environment.GetEnvironmentVariable("SERVICECONTROL_STUB_DIR") ?? Path.Combine(Path.GetTempPath(), "servicecontrol-stub");
            this.path = Path.Combine(state, name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(Path.Combine(this.path, "status")));
            }
        }

        public void Start()
        {
            this.SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            if (this.Status == ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException(string.Format("Cannot stop {0} service on computer '.'.", Path.GetFileName(this.path)));
            }

            this.SetStatus(ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// Checks once and throws on a mismatch. The real method waits until the status is reached.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            var status = File.ReadAllText(Path.Combine(this.path, "status"));
            if (status != desiredStatus.ToString())
            {
                throw new InvalidOperationException(string.Format("Service {0} is {1}, not {2}.", Path.GetFileName(this.path), status, desiredStatus));
            }
        }

        public void Dispose()
        {
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            if (!Directory.Exists(this.path))
            {
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", Path.GetFileName(this.path)));
            }

            File.WriteAllText(Path.Combine(this.path, "status"), status.ToString());
        }
    }
}
