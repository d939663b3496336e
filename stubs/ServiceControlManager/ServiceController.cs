// Stand-in for the Windows Service Control Manager, for running VeltaZo under Mono on Linux, where every
// member of System.ServiceProcess.ServiceController throws NotImplementedException. It is not the Service
// Control Manager: it holds only the members that VeltaZo calls, and keeps the services of the stand-in
// machine in the file "services" of the folder that STUB_MACHINE names (see the README), a service a line:
// name, display name, start type, status, can stop (yes, no), the names it depends on (comma-separated).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public enum ServiceStartMode
    {
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public class ServiceController : IDisposable
    {
        private const int DisplayNameField = 1;
        private const int StartTypeField = 2;
        private const int StatusField = 3;
        private const int CanStopField = 4;
        private const int DependenciesField = 5;

        private static readonly string MachineFolder = Environment.GetEnvironmentVariable("STUB_MACHINE") ?? ".";
        private static readonly string ServicesFile = Path.Combine(MachineFolder, "services");

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public string DisplayName
        {
            get { return Fields()[DisplayNameField]; }
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Fields()[StatusField]); }
        }

        public bool CanStop
        {
            get { return Fields()[CanStopField] == "yes"; }
        }

        public ServiceStartMode StartType
        {
            get { return (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), Fields()[StartTypeField]); }
        }

        // The services whose dependency list names this one.
        public ServiceController[] DependentServices
        {
            get
            {
                Fields();
                return ReadServices()
                    .Where(fields => Dependencies(fields).Contains(ServiceName, StringComparer.OrdinalIgnoreCase))
                    .Select(fields => new ServiceController(fields[0]))
                    .ToArray();
            }
        }

        // Every query reads the file again, so there is nothing to refresh.
        public void Refresh()
        {
        }

        public void Stop()
        {
            if (!CanStop)
            {
                throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '.'.");
            }
            if (DependentServices.Any(dependent => dependent.Status == ServiceControllerStatus.Running))
            {
                throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '.': a dependent service is running.");
            }
            WriteStatus(ServiceControllerStatus.Stopped);

            // What the service held in memory, such as the spooler's port list, goes with it.
            foreach (string file in Directory.GetFiles(MachineFolder, ServiceName + ".*"))
            {
                File.Delete(file);
            }
        }

        public void Start()
        {
            if (StartType == ServiceStartMode.Disabled)
            {
                throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '.': it is disabled.");
            }
            foreach (string dependency in Dependencies(Fields()))
            {
                if (new ServiceController(dependency).Status != ServiceControllerStatus.Running)
                {
                    throw new InvalidOperationException("Cannot start service " + ServiceName + " on computer '.': " + dependency + " is not running.");
                }
            }
            WriteStatus(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }

        private static List<string[]> ReadServices()
        {
            return File.ReadAllLines(ServicesFile)
                .Where(line => line.Length > 0)
                .Select(line => line.Split('\t'))
                .ToList();
        }

        private static string[] Dependencies(string[] fields)
        {
            return fields[DependenciesField].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // This service's line, as the file holds it now.
        private string[] Fields()
        {
            string[] fields = ReadServices()
                .FirstOrDefault(line => string.Equals(line[0], ServiceName, StringComparison.OrdinalIgnoreCase));
            if (fields == null)
            {
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            }
            return fields;
        }

        private void WriteStatus(ServiceControllerStatus status)
        {
            List<string[]> services = ReadServices();
            foreach (string[] fields in services)
            {
                if (string.Equals(fields[0], ServiceName, StringComparison.OrdinalIgnoreCase))
                {
                    fields[StatusField] = status.ToString();
                }
            }
            File.WriteAllText(ServicesFile, string.Concat(services.Select(fields => string.Join("\t", fields) + "\n")));
        }
    }
}
