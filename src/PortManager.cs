using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace TelroFen.PortSetup
{
    /// <summary>
    /// An opened Xcv\monitor handle. Always closed exactly once.
    /// </summary>
    internal sealed class XcvHandle : IDisposable
    {
        private IntPtr _handle;

        private XcvHandle(IntPtr handle)
        {
            _handle = handle;
        }

        internal IntPtr Handle
        {
            get { return _handle; }
        }

        /// <summary>
        /// Returns null on failure and hands the Win32 error back through win32Error, so callers
        /// can decide whether to retry or report missing rights.
        /// </summary>
        internal static XcvHandle Open(string xcvName, out int win32Error)
        {
            NativeMethods.PRINTER_DEFAULTS defaults = new NativeMethods.PRINTER_DEFAULTS();
            defaults.pDatatype = IntPtr.Zero;
            defaults.pDevMode = IntPtr.Zero;
            // Administer access is requested because AddPort and DeletePort through XcvData change
            // the monitor's port list.
            defaults.DesiredAccess = 1u; // SERVER_ACCESS_ADMINISTER

            IntPtr handle;
            if (!NativeMethods.OpenPrinter(xcvName, out handle, ref defaults))
            {
                win32Error = Marshal.GetLastWin32Error();
                return null;
            }

            win32Error = 0;
            return new XcvHandle(handle);
        }

        /// <summary>
        /// Zeroing the field after ClosePrinter makes a second Dispose a no-op, which keeps the
        /// close to exactly once.
        /// </summary>
        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                NativeMethods.ClosePrinter(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Outcome of one XcvData call.
    ///
    /// NativeResult  = the BOOL that XcvData returned.
    /// Status        = the status the monitor reports in its own context.
    ///                 0 means the monitor accepted the call.
    /// Win32Error    = GetLastError() taken immediately after the call.
    ///                 Only meaningful when NativeResult is false.
    /// </summary>
    internal struct XcvResult
    {
        internal bool NativeResult;
        internal uint Status;
        internal int Win32Error;

        /// <summary>
        /// True only when XcvData itself returned TRUE. Status must be ignored when this is false,
        /// because the monitor never ran the request.
        /// </summary>
        internal bool ReachedMonitor
        {
            get { return NativeResult; }
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                 "returned={0} status={1} lastError={2}",
                                 NativeResult, Status, Win32Error);
        }
    }

    internal static class PortManager
    {
        internal const string MonitorName = "Redirected Port";
        private const int OpenAttempts = 3;
        private static readonly TimeSpan OpenRetryDelay = TimeSpan.FromSeconds(4);
        private const int EnumAttempts = 3;
        private static readonly TimeSpan EnumRetryDelay = TimeSpan.FromSeconds(2);
        private const uint ErrorPrinterAlreadyExists = 1802; // ERROR_PRINTER_ALREADY_EXISTS

        internal static string MonitorXcvName
        {
            // Leading comma plus "XcvMonitor <name>" is the OpenPrinter name form that addresses
            // the monitor as a whole rather than any single port.
            get { return ",XcvMonitor " + MonitorName; }
        }

        // ------------------------------------------------------------------
        // Opening the monitor
        // ------------------------------------------------------------------

        /// <summary>
        /// Opens Xcv\monitor, retrying a few times. RedMon is a port monitor
        /// loaded by the spooler and can be briefly unavailable right after
        /// a restart.
        /// </summary>
        internal static XcvHandle OpenWithRetry(string xcvName)
        {
            // Up to three attempts, with 4-second pauses between them and none after the last, so
            // the worst case waits about 8 seconds before returning null.
            for (int attempt = 1; attempt <= OpenAttempts; attempt++)
            {
                int error;
                XcvHandle handle = XcvHandle.Open(xcvName, out error);
                if (handle != null)
                {
                    Log.Write("Opened Xcv handle \"{0}\" on attempt {1}.", xcvName, attempt);
                    return handle;
                }

                Log.Write("OpenPrinter(\"{0}\") failed on attempt {1}/{2}: {3} ({4}).",
                          xcvName, attempt, OpenAttempts, error, new Win32Exception(error).Message);

                // Access denied is only explained as missing rights when the process really is not
                // elevated. An elevated denial keeps just the raw error in the log.
                if (error == NativeMethods.ERROR_ACCESS_DENIED && !Elevation.IsElevated())
                {
                    Log.Write("This process is not running elevated; port administration requires administrator rights.");
                }

                if (attempt < OpenAttempts) { Thread.Sleep(OpenRetryDelay); }
            }

            return null;
        }

        // ------------------------------------------------------------------
        // Xcv checks
        //
        // The monitor-global name ",XcvMonitor <monitor>" is opened and the
        // port name is passed as the XcvData input (PortExists / AddPort /
        // DeletePort).
        // ------------------------------------------------------------------

        /// <summary>
        /// Calls XcvData in the monitor's own context and records both the
        /// BOOL result and pcbStatus.
        /// </summary>
        internal static XcvResult SendXcv(XcvHandle handle, string dataName, string input)
        {
            IntPtr inputPtr = IntPtr.Zero;
            try
            {
                uint inputBytes = 0;
                if (input != null)
                {
                    inputPtr = Marshal.StringToHGlobalUni(input);
                    // Byte count of a UTF-16 string including its terminator, for example "ABC"
                    // gives (3 + 1) * 2 = 8 bytes.
                    inputBytes = (uint)((input.Length + 1) * 2);
                }

                uint outputNeeded;
                uint status;
                bool nativeResult = NativeMethods.XcvData(handle.Handle, dataName,
                                                          inputPtr, inputBytes,
                                                          IntPtr.Zero, 0,
                                                          out outputNeeded, out status);

                // GetLastWin32Error is read right after XcvData and only on a FALSE return, before
                // any other call can overwrite the thread's last error.
                XcvResult result = new XcvResult
                {
                    NativeResult = nativeResult,
                    Status = status,
                    Win32Error = nativeResult ? 0 : Marshal.GetLastWin32Error()
                };

                Log.Write("XcvData(\"{0}\", \"{1}\") {2}.", dataName, input, result);
                return result;
            }
            finally
            {
                // The unmanaged copy of the input is freed on every path, including when XcvData
                // or logging throws.
                if (inputPtr != IntPtr.Zero) { Marshal.FreeHGlobal(inputPtr); }
            }
        }

        // ------------------------------------------------------------------
        // Port enumeration
        // ------------------------------------------------------------------

        /// <summary>
        /// Lists every port the spooler currently exposes.
        ///
        /// reliable is false when the list could not be read at all. Callers
        /// must treat that as "unknown" and refuse to delete anything on the
        /// basis of an empty list.
        /// </summary>
        internal static List<string> GetPorts(out bool reliable)
        {
            List<string> ports = new List<string>();

            for (int attempt = 1; attempt <= EnumAttempts; attempt++)
            {
                // Sleeps only before a retry, so a first-attempt success costs no delay. Three
                // failed attempts add about 4 seconds in total.
                if (attempt > 1) { Thread.Sleep(EnumRetryDelay); }

                uint needed, returned;

                // First call: ask for the required buffer size only.
                if (!NativeMethods.EnumPorts(null, 1, IntPtr.Zero, 0, out needed, out returned))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != NativeMethods.ERROR_INSUFFICIENT_BUFFER)
                    {
                        Log.Write("EnumPorts sizing call failed on attempt {0}/{1}: {2} ({3}).",
                                  attempt, EnumAttempts, error, new Win32Exception(error).Message);
                        continue;
                    }
                }

                // A successful sizing call that asks for no buffer means the spooler lists no
                // ports. That is reported as a reliable empty list.
                if (needed == 0)
                {
                    // Zero ports is a valid answer, not a failure.
                    reliable = true;
                    return ports;
                }

                // needed can grow between the sizing call and this call if ports are added
                // meanwhile. The second call then fails and the attempt is retried with a fresh
                // size.
                IntPtr buffer = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!NativeMethods.EnumPorts(null, 1, buffer, needed, out needed, out returned))
                    {
                        int error = Marshal.GetLastWin32Error();
                        Log.Write("EnumPorts failed on attempt {0}/{1}: {2} ({3}).",
                                  attempt, EnumAttempts, error, new Win32Exception(error).Message);
                        // The continue still runs the finally below, so the buffer is freed before
                        // the next attempt allocates a new one.
                        continue;
                    }

                    int structSize = Marshal.SizeOf(typeof(NativeMethods.PORT_INFO_1));
                    // The PORT_INFO_1 records sit back to back at the start of the buffer. The
                    // strings they point to live later in the same buffer, so names must be copied
                    // before it is freed.
                    for (int i = 0; i < returned; i++)
                    {
                        IntPtr entry = IntPtr.Add(buffer, i * structSize);
                        NativeMethods.PORT_INFO_1 info = (NativeMethods.PORT_INFO_1)
                            Marshal.PtrToStructure(entry, typeof(NativeMethods.PORT_INFO_1));

                        string name = Marshal.PtrToStringUni(info.pName);
                        if (!string.IsNullOrEmpty(name)) { ports.Add(name); }
                    }

                    reliable = true;
                    return ports;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            Log.Write("The spooler port list could not be read reliably; treating it as unknown.");
            // Cleared so that a failed read can never be mistaken for a real list. Callers must
            // check reliable, not Count.
            ports.Clear();
            reliable = false;
            return ports;
        }

        internal static PortPresence GetPortPresence(string portName)
        {
            bool reliable;
            List<string> ports = GetPorts(out reliable);
            // An unreadable list yields Unknown, never Absent, so no caller can treat a failed
            // read as proof the port is gone.
            if (!reliable) { return PortPresence.Unknown; }

            foreach (string portKey in ports)
            {
                // Port names are compared case-insensitively, matching how the spooler treats
                // them.
                if (string.Equals(portKey, portName, StringComparison.OrdinalIgnoreCase))
                {
                    return PortPresence.Visible;
                }
            }

            return PortPresence.Absent;
        }

        // ------------------------------------------------------------------
        // Commands
        // ------------------------------------------------------------------

        /// <summary>
        /// Creates <paramref name="portName"/> through the RedMon monitor and
        /// verifies that the spooler exposes it afterwards.
        ///
        /// Returns one of the ExitCodes.
        /// </summary>
        internal static int EnsurePort(string portName)
        {
            // The handle is closed when this method leaves, including on every early return from
            // the branches below.
            using (XcvHandle handle = OpenWithRetry(MonitorXcvName))
            {
                if (handle == null)
                {
                    Log.Write("Hard failure: the RedMon monitor \"{0}\" could not be reached. The port was NOT created and no service was touched.",
                              MonitorName);
                    return ExitCodes.HardFailure;
                }

                bool claimedBefore;

                // PortExists first, then AddPort only when needed.
                // Status 0 = does not exist, 1802 = exists.
                XcvResult exists = SendXcv(handle, "PortExists", portName);
                // Nothing is written unless PortExists actually ran, so AddPort is never issued
                // against an unchecked state.
                if (!exists.ReachedMonitor)
                {
                    // The monitor was opened but its Xcv entry point was not
                    // dispatched. Nothing could be checked, so creating the port
                    // here would be a blind write; leave everything untouched.
                    Log.Write("Hard failure: PortExists could not be executed by the monitor.");
                    return ExitCodes.HardFailure;
                }

                // 1802 means the monitor already holds the name. claimedBefore records that, so an
                // invisible port is repaired rather than handled as freshly created.
                if (exists.Status == ErrorPrinterAlreadyExists)
                {
                    // Already exists. Do not call AddPort again.
                    Log.Write("Port \"{0}\" already exists according to the monitor; no AddPort needed.", portName);
                    claimedBefore = true;
                }
                else if (exists.Status == 0)
                {
                    XcvResult added = SendXcv(handle, "AddPort", portName);
                    if (!added.ReachedMonitor)
                    {
                        Log.Write("Hard failure: AddPort could not be executed by the monitor.");
                        return ExitCodes.HardFailure;
                    }

                    // Access denied ends the run, because neither a retry nor a spooler restart
                    // can grant administrator rights.
                    if (added.Status == NativeMethods.ERROR_ACCESS_DENIED)
                    {
                        Log.Write("Hard failure: AddPort was denied. Administrator rights are required.");
                        return ExitCodes.HardFailure;
                    }
                    if (added.Status == 0)
                    {
                        claimedBefore = false;
                    }
                    else if (added.Status == NativeMethods.ERROR_INVALID_PARAMETER ||
                             added.Status == NativeMethods.ERROR_ALREADY_EXISTS)
                    {
                        // PortExists reported the port as nonexistent but
                        // AddPort says it exists. Do not treat it as a fatal
                        // error: fall through and let the spooler-visible
                        // presence decide. If it is visible the state is
                        // already good; if not, the repair path below runs.
                        Log.Write("AddPort reported status {0} although PortExists reported the port as free. Deciding on the state the spooler actually exposes.",
                                  added.Status);
                        // Treated as already claimed, so if the port is not visible the in-place
                        // repair runs instead of asking for a restart.
                        claimedBefore = true;
                    }
                    else
                    {
                        Log.Write("Hard failure: AddPort returned unexpected status {0}.", added.Status);
                        // Writes registry traces that collide with the name into the log before
                        // giving up, so the hard failure can be diagnosed.
                        RedMonRegistry.LogCollisionTraces(portName);
                        return ExitCodes.HardFailure;
                    }
                }
                else
                {
                    Log.Write("Hard failure: PortExists returned unexpected status {0}.", exists.Status);
                    return ExitCodes.HardFailure;
                }

                // The acceptance criterion: the spooler itself must list the port.
                PortPresence presence = GetPortPresence(portName);
                Log.Write("Spooler port enumeration reports \"{0}\": {1}.", portName, presence);

                // Unknown is checked before Visible and Absent, because neither of those can be
                // trusted when the list failed to read.
                if (presence == PortPresence.Unknown)
                {
                    // The spooler's view is unreadable, so the port cannot be
                    // proven to work either way. Refuse to go any further.
                    Log.Write("Hard failure: the spooler port list is unreadable, so the port cannot be proven to work. Nothing else was changed.");
                    return ExitCodes.HardFailure;
                }

                if (presence == PortPresence.Visible)
                {
                    // A test-only switch that turns a visible port into exit 10 so the restart
                    // path can be exercised. It is checked only once the port is already visible.
                    if (ForcedInvisible())
                    {
                        Log.Write("TEST OVERRIDE ACTIVE: {0} is set, so a visible port is reported as recoverable exit {1}. This must never be set on a customer machine.",
                                  Program.ForceInvisibleVariable, ExitCodes.RecoverableFailure);
                        return ExitCodes.RecoverableFailure;
                    }

                    // Ground truth, not just the spooler's own view: a port
                    // can be "visible" while RedMon has no port of that name
                    // at all, and a job sent to it would fail.
                    return VerifyMonitorOwnsPort(portName);
                }

                // A port the monitor claims but the spooler hides is repaired in place. A port
                // created just now only needs the spooler to pick it up.
                if (claimedBefore)
                {
                    return RepairInvisiblePort(handle, portName);
                }

                Log.Write("The monitor created the port but the spooler does not expose it yet; a dependency-preserving spooler restart is required.");
                return ExitCodes.RecoverableFailure;
            }
        }

        /// <summary>
        /// Final acceptance gate once the port is spooler-visible: RedMon
        /// must actually hold a port of that name.
        /// </summary>
        private static int VerifyMonitorOwnsPort(string portName)
        {
            bool ownsPort;
            // A false return means RedMon's port list could not be read. The port is then accepted
            // on the spooler's enumeration alone rather than failing.
            if (!RedMonRegistry.HasMonitorPortKey(portName, out ownsPort))
            {
                Log.Write("RedMon's port list could not be read, so the port is accepted on the strength of the spooler's enumeration alone.");
                return ExitCodes.Verified;
            }

            if (ownsPort)
            {
                return ExitCodes.Verified;
            }

            Log.Write("Port \"{0}\" is exposed by the spooler although RedMon has no port of that name. A print job through it would never reach RedMon, so this is not a usable port.", portName);

            // A leftover machine-wide entry can hold the name. Remove it when
            // present and aim the repair ladder at the port-creation restart.
            bool legacyExists;
            bool legacyReadable = RedMonRegistry.HasLegacyPortValue(portName, out legacyExists);
            // Only a readable, present leftover entry is removed. If the removal fails, exit 20 is
            // returned and no restart is requested.
            if (legacyReadable && legacyExists && !RedMonRegistry.RemoveLegacyPortValue(portName))
            {
                Log.Write("Hard failure: the leftover machine-wide entry for \"{0}\" could not be removed, so the name cannot be freed for RedMon. Nothing was changed and no printer was removed.", portName);
                return ExitCodes.HardFailure;
            }

            Log.Write("A dependency-preserving spooler restart is required so that the port can be created by RedMon itself.");
            return ExitCodes.RecoverableFailure;
        }

        /// <summary>
        /// The monitor reports the port as existing but the spooler does not
        /// expose it. While no printer uses the port the pair can be repaired
        /// in place - DeletePort + AddPort restore the consistent state
        /// without touching any service or other queue.
        /// </summary>
        private static int RepairInvisiblePort(XcvHandle handle, string portName)
        {
            Log.Write("Port \"{0}\" is claimed but not exposed by the spooler. Repairing it in place without touching any service.", portName);

            bool printersReadable;
            List<PrinterInfo> users = PrinterInspector.FindByPort(portName, out printersReadable);
            // The port is deleted and recreated below, which is only allowed once the printer list
            // proves that no queue depends on it.
            if (!printersReadable)
            {
                Log.Write("Hard failure: the printer list is unreadable, so it cannot be proven that no queue uses the port. Nothing was changed.");
                return ExitCodes.HardFailure;
            }
            // A port that still backs a queue is never deleted here. The method falls back to a
            // spooler restart instead (exit 10).
            if (users.Count > 0)
            {
                Log.Write("{0} print queue(s) still use \"{1}\", so it must not be deleted. Falling back to a dependency-preserving spooler restart.",
                          users.Count, portName);
                return ExitCodes.RecoverableFailure;
            }

            RedMonRegistry.LogCollisionTraces(portName);

            // Any result other than 10 is final: success (0) or a hard failure (20). Only 10 goes
            // on to the registry cleanup fallback below.
            int recreated = RecreateThroughMonitor(handle, portName);
            if (recreated != ExitCodes.RecoverableFailure)
            {
                return recreated;
            }

            // The monitor still does not bring the port up. When RedMon's own
            // port list is readable and lacks the name, a leftover
            // machine-wide entry is removed and AddPort is tried once more.
            bool monitorHasPort;
            bool monitorReadable = RedMonRegistry.HasMonitorPortKey(portName, out monitorHasPort);
            bool legacyExists;
            bool legacyReadable = RedMonRegistry.HasLegacyPortValue(portName, out legacyExists);
            bool monitorLacksPort = monitorReadable && !monitorHasPort;

            // The leftover entry is removed only when RedMon's own list is readable and lacks the
            // name, and the entry is readable and present. AddPort is then retried once.
            if (monitorLacksPort && legacyReadable && legacyExists && RedMonRegistry.RemoveLegacyPortValue(portName))
            {
                int retried = AddAndVerify(handle, portName);
                if (retried == ExitCodes.Verified)
                {
                    Log.Write("Port \"{0}\" works after removing the leftover machine-wide entry. No service was touched.", portName);
                }
                return retried;
            }

            // Both registry locations are readable and empty, yet the name stays blocked. This is
            // only logged; exit 10 follows either way.
            if (monitorLacksPort && legacyReadable && !legacyExists)
            {
                Log.Write("Neither registry location holds an entry for \"{0}\", so the name is being blocked by the running spooler's own port list. That cannot be cleaned up on disk - only restarting the spooler process clears it.", portName);
            }

            Log.Write("The port could not be repaired in place; a dependency-preserving spooler restart is required.");
            return ExitCodes.RecoverableFailure;
        }

        private static int RecreateThroughMonitor(XcvHandle handle, string portName)
        {
            XcvResult deleted = SendXcv(handle, "DeletePort", portName);
            if (!deleted.ReachedMonitor)
            {
                Log.Write("The monitor could not execute DeletePort while repairing the port.");
                return ExitCodes.RecoverableFailure;
            }
            // Any status other than access denied falls through, because the presence check below
            // decides whether the delete took effect.
            if (deleted.Status == NativeMethods.ERROR_ACCESS_DENIED)
            {
                Log.Write("Hard failure: DeletePort was denied. Administrator rights are required.");
                return ExitCodes.HardFailure;
            }

            // Presence afterwards decides, not the status: the spooler may
            // already have forgotten the entry by itself.
            PortPresence state = GetPortPresence(portName);
            if (state == PortPresence.Unknown)
            {
                Log.Write("Hard failure: the spooler port list became unreadable while repairing the port, so the result cannot be verified.");
                return ExitCodes.HardFailure;
            }
            // Re-adding while the old entry is still visible would not give a clean state, so a
            // restart is requested instead.
            if (state == PortPresence.Visible)
            {
                Log.Write("The port is still exposed after DeletePort, so it cannot be recreated cleanly.");
                return ExitCodes.RecoverableFailure;
            }

            int added = AddAndVerify(handle, portName);
            if (added == ExitCodes.Verified)
            {
                Log.Write("Port \"{0}\" was recreated through the monitor and is now exposed by the spooler. No service was touched.", portName);
            }
            return added;
        }

        private static int AddAndVerify(XcvHandle handle, string portName)
        {
            XcvResult added = SendXcv(handle, "AddPort", portName);
            if (!added.ReachedMonitor)
            {
                Log.Write("The monitor could not execute AddPort.");
                return ExitCodes.RecoverableFailure;
            }
            // Other nonzero AddPort statuses are not treated as failures here. Only what the
            // spooler lists afterwards decides the result.
            if (added.Status == NativeMethods.ERROR_ACCESS_DENIED)
            {
                Log.Write("Hard failure: AddPort was denied. Administrator rights are required.");
                return ExitCodes.HardFailure;
            }

            PortPresence state = GetPortPresence(portName);
            if (state == PortPresence.Unknown)
            {
                Log.Write("Hard failure: the spooler port list is unreadable, so the port cannot be verified.");
                return ExitCodes.HardFailure;
            }
            if (state == PortPresence.Visible)
            {
                return ExitCodes.Verified;
            }

            Log.Write("AddPort reported status {0} and the spooler still does not expose the port.", added.Status);
            return ExitCodes.RecoverableFailure;
        }

        /// <summary>
        /// Removes the monitor port. Never touches services and refuses while
        /// a printer still uses the port.
        /// </summary>
        internal static int DeletePort(string portName)
        {
            // Presence is read before anything else, so an unreadable list stops the command
            // before the monitor is even opened.
            PortPresence presenceBefore = GetPortPresence(portName);
            Log.Write("delete-port: \"{0}\" is currently {1}.", portName, presenceBefore);

            if (presenceBefore == PortPresence.Unknown)
            {
                // Never remove anything on the basis of an empty, failed read.
                Log.Write("Hard failure: the spooler port list is unreadable, so the port is left alone rather than removed blindly.");
                return ExitCodes.HardFailure;
            }

            bool printersReadable;
            List<PrinterInfo> users = PrinterInspector.FindByPort(portName, out printersReadable);
            // A port is only removed once an unreadable printer list has been ruled out and no
            // queue uses the port.
            if (!printersReadable)
            {
                Log.Write("Hard failure: the printer list is unreadable, so it cannot be proven that no queue uses the port.");
                return ExitCodes.HardFailure;
            }
            if (users.Count > 0)
            {
                // Removing a port that still backs a queue would break that
                // print queue.
                Log.Write("Hard failure: {0} print queue(s) still use \"{1}\"; the port is left in place.",
                          users.Count, portName);
                return ExitCodes.HardFailure;
            }

            using (XcvHandle handle = OpenWithRetry(MonitorXcvName))
            {
                if (handle == null)
                {
                    // Without the monitor nothing can be deleted. That still counts as success
                    // when the spooler already does not list the port.
                    if (presenceBefore == PortPresence.Absent)
                    {
                        // The monitor is gone and the spooler does not see the
                        // port either. The registry value, if any, is not a
                        // visible port; leave it rather than poke the registry.
                        Log.Write("The RedMon monitor is not reachable and the spooler does not expose the port. Nothing to do.");
                        return ExitCodes.Verified;
                    }

                    Log.Write("Hard failure: could not reach the RedMon monitor. The registry key is deliberately left alone - deleting it behind the spooler's back would leave a ghost port.");
                    return ExitCodes.HardFailure;
                }

                // The status is only logged here. Every branch, success or not, ends in the
                // presence poll below.
                XcvResult result = SendXcv(handle, "DeletePort", portName);
                if (!result.ReachedMonitor)
                {
                    Log.Write("DeletePort could not be executed by the monitor.");
                }
                else if (result.Status == NativeMethods.ERROR_ACCESS_DENIED)
                {
                    Log.Write("DeletePort was denied. Administrator rights are required.");
                }
                else if (result.Status == NativeMethods.ERROR_INVALID_PARAMETER)
                {
                    // Invalid-parameter from DeletePort means the monitor
                    // rejected the name, not that the port is absent. Verify
                    // presence instead of assuming success.
                    Log.Write("DeletePort reported ERROR_INVALID_PARAMETER (87); verifying that the port is absent.");
                }
                else if (result.Status != 0)
                {
                    Log.Write("DeletePort returned unexpected status {0}.", result.Status);
                }
            }

            // Verification decides success, never the status code alone. The
            // spooler can leave the entry visible for a moment after a
            // successful DeletePort, so allow a few seconds.
            for (int attempt = 1; attempt <= EnumAttempts; attempt++)
            {
                // Reuses presenceBefore, so after the loop it holds the last polled state, which
                // the final failure message reports.
                presenceBefore = GetPortPresence(portName);
                if (presenceBefore == PortPresence.Absent)
                {
                    Log.Write("Port \"{0}\" is no longer exposed by the spooler.", portName);
                    return ExitCodes.Verified;
                }
                if (attempt < EnumAttempts) { Thread.Sleep(EnumRetryDelay); }
            }

            Log.Write("Hard failure: port \"{0}\" is {1} after DeletePort. The registry key is left in place on purpose.",
                      portName, presenceBefore);
            return ExitCodes.HardFailure;
        }

        private static bool ForcedInvisible()
        {
            string value = Environment.GetEnvironmentVariable(Program.ForceInvisibleVariable);
            // Unset, empty and "0" all leave the switch off. Any other value, for example "1" or
            // "false", turns it on.
            return !string.IsNullOrEmpty(value) && value != "0";
        }
    }
}
