using System;
using System.ServiceProcess;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TelroFen.PortSetup
{
    // Two different registry places describe a monitor port: the monitor's own
    // port keys and the machine-wide port list.

    internal static class RedMonRegistry
    {
        // The port list a Redirected Port monitor in this hive reads.
        private const string MonitorPortsKey =
            @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Redirected Port\Ports";

        // The machine-wide port list the spooler reads.
        private const string LegacyPortsKey =
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Ports";

        // Logging only: where a monitor key actually lives, and where a leftover
        // machine-wide port value lives.
        internal static void LogCollisionTraces(string portName)
        {
            bool present;
            // Both checks run only for the lines they write to the log, so the out value is
            // discarded.
            HasMonitorPortKey(portName, out present);
            HasLegacyPortValue(portName, out present);
        }

        // True when the registry could be read and says whether the given port
        // has a key under the monitor's port list.
        internal static bool HasMonitorPortKey(string portName, out bool present)
        {
            present = false;
            try
            {
                using (RegistryKey hklm = OpenLocalMachine())
                using (RegistryKey key = hklm.OpenSubKey(MonitorPortsKey))
                {
                    // A missing port list is a successful read in which the port is absent.
                    if (key == null)
                    {
                        Log.Write("Registry: RedMon has no port list at HKLM\\{0}.", MonitorPortsKey);
                        return true;
                    }

                    List<string> names = new List<string>(key.GetSubKeyNames());
                    Log.Write("Registry: RedMon port keys ({0}): {1}.",
                        names.Count, names.Count == 0 ? "(none)" : string.Join(", ", names.ToArray()));

                    foreach (string name in names)
                    {
                        // The key is found ignoring case. The exact-case comparison that follows
                        // only decides which log line is written.
                        if (!string.Equals(name, portName, StringComparison.OrdinalIgnoreCase)) continue;
                        present = true;
                        if (string.Equals(name, portName, StringComparison.Ordinal))
                        {
                            Log.Write("Registry: RedMon has a key for \"{0}\".", portName);
                        }
                        else
                        {
                            Log.Write("Registry: RedMon has a key for \"{0}\" stored as \"{1}\" - the casing differs, which RedMon's own case-sensitive check does not match.",
                                portName, name);
                        }
                        return true;
                    }
                    Log.Write("Registry: RedMon has no key for \"{0}\".", portName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Reading the RedMon port list failed", ex);
                return false;
            }
        }

        // True when the registry could be read and says whether the machine-wide
        // port list still lists the given port. Read-only; the value is never
        // touched. The whole value list is read and matched ignoring case rather
        // than opened by the exact name.
        internal static bool HasLegacyPortValue(string portName, out bool present)
        {
            string storedName;
            bool readable = FindLegacyPortValue(portName, out storedName);
            // When the read fails, storedName stays null, so present is false whatever the return
            // value says.
            present = storedName != null;
            if (!readable) return false;

            if (present)
            {
                Log.Write("Registry: the machine-wide port list still lists \"{0}\" (stored as \"{1}\").",
                    portName, storedName);
            }
            else
            {
                Log.Write("Registry: the machine-wide port list does not mention \"{0}\".", portName);
            }
            return true;
        }

        // Removes the leftover machine-wide port value, if one exists. Returns true
        // when the value is gone afterwards.
        internal static bool RemoveLegacyPortValue(string portName)
        {
            string storedName;
            // Nothing is written when the list cannot be read or holds no matching value; a value
            // that is already absent is gone, so that counts as success.
            if (!FindLegacyPortValue(portName, out storedName)) return false;
            if (storedName == null) return true;

            try
            {
                using (RegistryKey hklm = OpenLocalMachine())
                using (RegistryKey key = hklm.OpenSubKey(LegacyPortsKey, true))
                {
                    if (key == null)
                    {
                        Log.Write("The machine-wide port list could not be opened for writing.");
                        return false;
                    }
                    Log.Write("Removing the unreachable leftover value \"{0}\" from HKLM\\{1}. No monitor exposes this port and no queue uses it.",
                        storedName, LegacyPortsKey);
                    // The stored name is used with its exact casing, and the false argument means
                    // a value that has already vanished does not throw.
                    key.DeleteValue(storedName, false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Removing the leftover machine-wide port value failed", ex);
                return false;
            }

            // The list is read again, so the result reflects the registry after the delete rather
            // than the absence of an exception.
            string remaining;
            if (FindLegacyPortValue(portName, out remaining) && remaining != null)
            {
                Log.Write("The leftover machine-wide port value is still present after the delete.");
                return false;
            }
            Log.Write("The leftover machine-wide port value is gone.");
            return true;
        }

        // Finds the value name stored under the machine-wide port list that matches
        // the port name ignoring case. Returns false when the key could not be read.
        private static bool FindLegacyPortValue(string portName, out string storedName)
        {
            storedName = null;
            try
            {
                using (RegistryKey hklm = OpenLocalMachine())
                using (RegistryKey key = hklm.OpenSubKey(LegacyPortsKey))
                {
                    // As with the monitor list, a missing key means readable with no match.
                    if (key == null) return true;
                    foreach (string valueName in key.GetValueNames())
                    {
                        // Value names are compared ignoring case, and the first match wins.
                        if (!string.Equals(valueName, portName, StringComparison.OrdinalIgnoreCase)) continue;
                        storedName = valueName;
                        return true;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Reading the machine-wide port list failed", ex);
                return false;
            }
        }

        private static RegistryKey OpenLocalMachine()
        {
            // The 64-bit view is requested so that a 32-bit process reads the native keys rather
            // than the redirected WOW6432Node copies. On a 32-bit system the default view is used.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }
    }

    internal static class SpoolerRestarter
    {
        internal const string SpoolerServiceName = "Spooler";

        /// <summary>
        /// This timeout applies to each single wait, so one restart can take several multiples of
        /// it.
        /// </summary>
        private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(60);

        // Restarts the Print Spooler. Returns one of the ExitCodes values.
        internal static int Restart()
        {
            // The running dependents of the spooler are stopped first, then the
            // spooler is stopped and started, and finally everything that was
            // stopped is started again.
            List<string> snapshot = new List<string>();
            List<string> stoppedByTool = new List<string>();
            bool spoolerCycled = false;

            try
            {
                // The snapshot is filled inside the try. If reading it throws, Finish still runs,
                // with an empty list.
                snapshot.AddRange(SnapshotRunningDependents());

                if (snapshot.Count == 0)
                {
                    Log.Write("No running services depend on the spooler.");
                }
                else
                {
                    Log.Write("Running spooler dependents to be restored afterwards: {0}.",
                        string.Join(", ", snapshot.ToArray()));
                }

                if (!StopDependents(snapshot, stoppedByTool))
                {
                    Log.Write("Not every dependent could be stopped, so the spooler is deliberately left running.");
                    // Returning through Finish with the stops made so far means every dependent
                    // already taken down is started again, even though the spooler itself was
                    // never touched.
                    return Finish(snapshot, stoppedByTool, spoolerCycled);
                }

                // The spooler is only stopped once every running dependent is down, because the
                // dependents were stopped one by one in an order the service manager accepts.
                if (!StopService(SpoolerServiceName))
                {
                    Log.Write("The print spooler could not be stopped.");
                    return Finish(snapshot, stoppedByTool, spoolerCycled);
                }

                if (!StartService(SpoolerServiceName))
                {
                    Log.Write("The print spooler could not be started again.");
                    return Finish(snapshot, stoppedByTool, spoolerCycled);
                }

                spoolerCycled = true;
            }
            catch (Exception ex)
            {
                Log.WriteException("Spooler restart failed", ex);
            }
            return Finish(snapshot, stoppedByTool, spoolerCycled);
        }

        // Runs on every exit path once a dependent may have been stopped. The
        // spooler and the dependents that were running on entry are started again
        // if needed, and the end state is written to the log.
        private static int Finish(List<string> snapshot, List<string> stoppedByTool, bool spoolerCycled)
        {
            // The spooler is brought back before the dependents, because a dependent cannot start
            // while a service it depends on is down.
            if (!IsRunning(SpoolerServiceName))
            {
                Log.Write("Recovery: the spooler is not running, starting it again.");
                StartService(SpoolerServiceName);
            }
            RestoreDependents(snapshot, stoppedByTool);

            // The result starts from whether the spooler completed a full stop and start. A run
            // that left everything running but never cycled the spooler is still a failure.
            bool endState = spoolerCycled;
            if (!spoolerCycled) Log.Write("Final state check: the spooler was not restarted.");
            if (!IsRunning(SpoolerServiceName))
            {
                Log.Write("Final state check: the print spooler is NOT running.");
                endState = false;
            }
            foreach (string dependent in snapshot)
            {
                if (IsRunning(dependent)) continue;
                Log.Write("Final state check: dependent \"{0}\" is NOT running again.", dependent);
                endState = false;
            }
            if (endState)
            {
                Log.Write("Final state check: the spooler was restarted and every dependent is running again.");
            }
            return endState ? ExitCodes.Verified : ExitCodes.HardFailure;
        }

        // Starts the dependents again in an iterative fixpoint. A failed start is
        // retried after every successful start until no further service comes back.
        private static void RestoreDependents(List<string> snapshot, List<string> stoppedByTool)
        {
            List<string> order = new List<string>();
            // Service names are compared ignoring case, so the same service listed with different
            // casing is only queued once.
            HashSet<string> queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The services stopped last are queued first. A service could only stop after its own
            // dependents were down, so the last ones stopped sit lowest in the chain. Starting
            // them first lets their dependents start on the next attempt.
            for (int i = stoppedByTool.Count - 1; i >= 0; i--)
            {
                if (queued.Add(stoppedByTool[i])) order.Add(stoppedByTool[i]);
            }
            // Snapshot entries that were never stopped by the tool are appended, so the final
            // check and the restart pass cover every service that was running on entry.
            foreach (string service in snapshot)
            {
                if (queued.Add(service)) order.Add(service);
            }

            HashSet<string> restarted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool progressed = true;
            // The loop ends when every queued service runs, or when a full pass brings nothing
            // back. The pass count is bounded by the number of services, so a service that never
            // starts cannot loop forever.
            while (progressed && restarted.Count < order.Count)
            {
                progressed = false;
                foreach (string service in order)
                {
                    if (restarted.Contains(service)) continue;
                    // A service that is already running counts as restored without a start call. A
                    // failed start only skips the service for this pass.
                    if (!IsRunning(service) && !StartService(service)) continue;
                    restarted.Add(service);
                    progressed = true;
                }
            }
        }

        // Stops every dependent. A dependent that has another running dependent of
        // its own cannot stop until that dependent is down, so the attempt is
        // repeated as long as it keeps making progress. Returns false if a
        // dependent still refuses.
        private static bool StopDependents(List<string> dependents, List<string> stoppedByTool)
        {
            HashSet<string> stopped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool progressed = true;
            // For example, say A depends on B and both run. On the first pass B refuses to stop
            // because A is still up, while A stops. On the second pass B stops. A pass with no new
            // stop ends the loop.
            while (progressed && stopped.Count < dependents.Count)
            {
                progressed = false;
                foreach (string service in dependents)
                {
                    if (stopped.Contains(service)) continue;
                    if (!StopService(service)) continue;
                    stopped.Add(service);
                    // Recorded immediately, so the finish path restarts exactly what was
                    // taken down even if the remaining stops or the restart itself refuse.
                    stoppedByTool.Add(service);
                    progressed = true;
                }
            }
            foreach (string service in dependents)
            {
                if (!stopped.Contains(service))
                {
                    Log.Write("Dependent service \"{0}\" could not be stopped.", service);
                }
            }
            // An empty dependent list returns true without stopping anything.
            return stopped.Count == dependents.Count;
        }

        // Lists the running services that depend on the spooler, recursively: a
        // dependent that is itself depended on has to be taken into account too.
        internal static List<string> SnapshotRunningDependents()
        {
            List<string> result = new List<string>();
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Queue<ServiceController> pending = new Queue<ServiceController>();

            using (ServiceController spooler = new ServiceController(SpoolerServiceName))
            {
                // DependentServices yields only the direct dependents. Deeper levels come from the
                // queue below.
                foreach (ServiceController dependent in spooler.DependentServices)
                {
                    pending.Enqueue(dependent);
                }
            }

            while (pending.Count > 0)
            {
                ServiceController service = pending.Dequeue();
                using (service)
                {
                    try
                    {
                        service.Refresh();
                        // A service reachable through two dependency paths is enqueued twice. The
                        // second copy is skipped here, and the using block still disposes it.
                        if (!visited.Add(service.ServiceName)) continue;

                        Log.Write("Dependent service \"{0}\" ({1}) is {2}.",
                            service.ServiceName, service.DisplayName, service.Status);
                        // A service that is still starting is treated as running, so it is stopped
                        // now and restored afterwards.
                        if (service.Status == ServiceControllerStatus.Running ||
                            service.Status == ServiceControllerStatus.StartPending)
                        {
                            result.Add(service.ServiceName);
                        }

                        // Every dependent is examined, including the stopped ones, so
                        // that anything that depends on a stopped dependent is still
                        // found and reported rather than assumed absent.
                        foreach (ServiceController nested in service.DependentServices)
                        {
                            pending.Enqueue(nested);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Could not inspect a spooler dependent", ex);
                    }
                }
            }
            return result;
        }

        // Stops a service, waiting until it is fully stopped. Returns false if the
        // service is not stoppable or the wait times out.
        private static bool StopService(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        Log.Write("Service \"{0}\" is already stopped.", serviceName);
                        return true;
                    }
                    // A stop that is already under way is waited for rather than requested again.
                    if (service.Status == ServiceControllerStatus.StopPending)
                    {
                        service.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
                        Log.Write("Service \"{0}\" is stopped.", serviceName);
                        return true;
                    }
                    if (!service.CanStop)
                    {
                        Log.Write("Service \"{0}\" reports that it cannot be stopped.", serviceName);
                        return false;
                    }
                    Log.Write("Stopping service \"{0}\"...", serviceName);
                    service.Stop();
                    // WaitForStatus throws when the timeout passes. The catch below turns that
                    // into a false result.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
                    Log.Write("Service \"{0}\" is stopped.", serviceName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Stopping service \"" + serviceName + "\" failed", ex);
                return false;
            }
        }

        // Starts a service, waiting until it is running.
        private static bool StartService(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        Log.Write("Service \"{0}\" is already running.", serviceName);
                        return true;
                    }
                    // A service that is still stopping cannot be started yet, so the stop is
                    // awaited and the status read again.
                    if (service.Status == ServiceControllerStatus.StopPending)
                    {
                        service.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
                        service.Refresh();
                    }
                    Log.Write("Starting service \"{0}\"...", serviceName);
                    // A start that is already pending is only waited for, not requested a second
                    // time.
                    if (service.Status != ServiceControllerStatus.StartPending)
                    {
                        service.Start();
                    }
                    service.WaitForStatus(ServiceControllerStatus.Running, WaitTimeout);
                    Log.Write("Service \"{0}\" is running.", serviceName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Starting service \"" + serviceName + "\" failed", ex);
                return false;
            }
        }

        internal static bool IsRunning(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    service.Refresh();
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Reading the status of service \"" + serviceName + "\" failed", ex);
                return false;
            }
        }

        // Read-only trace of the spooler service and its direct dependents.
        internal static void LogSpoolerTopology()
        {
            try
            {
                using (ServiceController spooler = new ServiceController(SpoolerServiceName))
                {
                    spooler.Refresh();
                    Log.Write("Spooler status: {0}.", spooler.Status);
                    // Only direct dependents are listed here, and each controller is disposed
                    // after its line is written.
                    foreach (ServiceController dependent in spooler.DependentServices)
                    {
                        using (dependent)
                        {
                            dependent.Refresh();
                            Log.Write("Spooler dependent: \"{0}\" ({1}) status={2} startType={3}.",
                                dependent.ServiceName, dependent.DisplayName, dependent.Status, dependent.StartType);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Reading the spooler service topology failed", ex);
            }
        }
    }

    // Whether the spooler's port list shows a port.
    internal enum PortPresence
    {
        // The port list could be read and names this port.
        Visible,

        // The port list could be read and does not name this port.
        Absent,

        // The port list could not be read.
        Unknown
    }

    // Exit codes returned to the caller.
    internal static class ExitCodes
    {
        internal const int Verified = 0;
        internal const int PrinterNotTargetState = 1;
        internal const int RecoverableFailure = 10;
        internal const int HardFailure = 20;
    }
}
