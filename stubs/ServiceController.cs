// Stand-in for the Windows Service Control Manager, compiled in place of System.ServiceProcess
// when building off Windows, where there is none. The service table is the file services.txt in
// the working directory, one Name=Status line per service (e.g. Spooler=Running), names matched
// without regard to case.
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    public class ServiceController : Component
    {
        private const string TableFile = "services.txt";
        private readonly string name;
        private ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            if (string.IsNullOrEmpty(name) || (name.Length > 80) || (name.IndexOfAny(new[] { '/', '\\' }) >= 0))
                throw new ArgumentException($"Invalid service name '{name}'");
            this.name = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                    status = ReadStatus(File.ReadAllLines(TableFile), out _);
                return status.Value;
            }
        }

        public void Refresh()
        {
            status = null;
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running, ServiceControllerStatus.Paused);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            for (Refresh(); Status != desiredStatus; Refresh())
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException($"Service '{name}' did not reach {desiredStatus} in time");
                Thread.Sleep(250);
            }
        }

        private ServiceControllerStatus ReadStatus(string[] lines, out int index)
        {
            index = Array.FindIndex(lines, l => l.Split('=')[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new InvalidOperationException($"Service '{name}' was not found");
            return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), lines[index].Split('=')[1].Trim(), true);
        }

        // The service must be in one of the allowed states; its line then shows the new status.
        private void SetStatus(ServiceControllerStatus newStatus, params ServiceControllerStatus[] allowed)
        {
            var lines = File.ReadAllLines(TableFile);
            var current = ReadStatus(lines, out var index);
            if (Array.IndexOf(allowed, current) < 0)
                throw new InvalidOperationException($"Service '{name}' can't go to {newStatus} while it is {current}");
            lines[index] = $"{lines[index].Split('=')[0]}={newStatus}";
            File.WriteAllLines(TableFile, lines);
        }
    }
}
