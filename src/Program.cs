/*
 * Command-line entry point that logs a header, dispatches the first argument as a verb to
 * PortManager, PrinterInspector or SpoolerRestarter, and returns the result as the process exit
 * code. Main wraps the dispatch in a catch-all, so any exception becomes a hard failure, and every
 * run ends by logging its exit code. Verbs that need arguments are checked by RequireArguments
 * before any port or printer is queried. verify-port, verify-install, check-printer and status
 * only read state, while ensure-port and delete-port can change it.
 */
using System;
using System.Reflection;

namespace TelroFen.PortSetup
{
    internal static class Program
    {
        /// <summary>
        /// TEST-ONLY environment variable. When set (to anything but an empty
        /// string or "0") ensure-port reports a visible port as recoverable,
        /// which allows the restart escalation to be demonstrated on a
        /// machine whose spooler already exposes the port. It must never be
        /// set on a customer machine.
        /// </summary>
        internal const string ForceInvisibleVariable = "TELROFEN_PORTSETUP_FORCE_INVISIBLE";

        /// <summary>
        /// Port inspected by status when no port argument is given.
        /// </summary>
        internal const string DefaultPortName = "TurboPortRedirecter";

        private static int Main(string[] args)
        {
            int result = ExitCodes.HardFailure;

            try
            {
                // The header records the arguments, elevation and process bitness before any work,
                // so a failed run can be traced to its context in the log; Elevation reports false
                // if the identity cannot be queried.
                Log.Write("--- VeltaZo {0} | args: {1} | elevated: {2} | 64-bit process: {3} ---",
                          Assembly.GetExecutingAssembly().GetName().Version,
                          args.Length == 0 ? "(none)" : string.Join(" ", args),
                          Elevation.IsElevated(),
                          Environment.Is64BitProcess);

                result = Dispatch(args);
            }
            catch (Exception ex)
            {
                // Anything not already part of the documented exit-code
                // behaviour ends in a non-zero exit.
                Log.WriteException("Unhandled error", ex);
                result = ExitCodes.HardFailure;
            }

            // Logged on every path, including after an exception, so each run's section of the log
            // closes with its exit code.
            Log.Write("--- VeltaZo exit code {0} ---", result);
            return result;
        }

        private static int Dispatch(string[] args)
        {
            // A missing verb prints usage and fails, whereas an explicit help verb below succeeds.
            if (args.Length == 0)
            {
                PrintUsage();
                return ExitCodes.HardFailure;
            }

            // Verbs match case-insensitively, so "Ensure-Port" selects ensure-port; the
            // unknown-verb message still echoes the original spelling.
            string command = args[0].ToLowerInvariant();
            switch (command)
            {
                case "ensure-port":
                    // The expected count includes the verb itself, so 2 means the verb plus one
                    // port name; extra arguments are ignored.
                    if (!RequireArguments(command, args, 2)) { return ExitCodes.HardFailure; }
                    return PortManager.EnsurePort(args[1]);

                case "delete-port":
                    if (!RequireArguments(command, args, 2)) { return ExitCodes.HardFailure; }
                    return PortManager.DeletePort(args[1]);

                case "restart-spooler":
                    return SpoolerRestarter.Restart();

                case "verify-port":
                    if (!RequireArguments(command, args, 2)) { return ExitCodes.HardFailure; }
                    return VerifyPort(args[1]);

                case "verify-install":
                    if (!RequireArguments(command, args, 3)) { return ExitCodes.HardFailure; }
                    return VerifyInstall(args[1], args[2]);

                case "check-printer":
                    if (!RequireArguments(command, args, 4)) { return ExitCodes.HardFailure; }
                    // Argument order here is printer, port, driver, which differs from
                    // verify-install's port, printer order.
                    return PrinterInspector.CheckTargetState(args[1], args[2], args[3]);

                case "status":
                    // The port argument is optional here and falls back to DefaultPortName.
                    return Status(args.Length >= 2 ? args[1] : DefaultPortName);

                case "--help":
                case "help":
                case "-h":
                case "/?":
                    PrintUsage();
                    return ExitCodes.Verified;

                default:
                    Log.Write("Unknown verb \"{0}\".", args[0]);
                    PrintUsage();
                    return ExitCodes.HardFailure;
            }
        }

        private static int VerifyPort(string portName)
        {
            PortPresence presence = PortManager.GetPortPresence(portName);
            Log.Write("verify-port: \"{0}\" is {1}.", portName, presence);

            // Both Absent and Unknown fail, so an unreadable spooler list is never reported as
            // verified.
            if (presence != PortPresence.Visible)
            {
                return ExitCodes.HardFailure;
            }

            return ExitCodes.Verified;
        }

        private static int VerifyInstall(string portName, string printerName)
        {
            PortPresence presence = PortManager.GetPortPresence(portName);
            Log.Write("verify-install: port \"{0}\" is {1}.", portName, presence);

            // The port result is held rather than returned at once, so the printer checks below
            // still run and log their findings when the port is missing.
            bool portOk = presence == PortPresence.Visible;

            bool readable;
            // Find takes the first case-insensitive exact name match; copies such as "(Kopie 1)"
            // are not considered here, unlike in check-printer.
            PrinterInfo printer = PrinterInspector.Find(printerName, out readable);
            if (!readable)
            {
                Log.Write("verify-install: the printer list is unreadable, so the installation cannot be verified.");
                return ExitCodes.HardFailure;
            }
            if (printer == null)
            {
                Log.Write("verify-install: printer \"{0}\" does not exist.", printerName);
                return ExitCodes.HardFailure;
            }

            Log.Write("verify-install: found printer {0}.", printer);

            bool printerOk = string.Equals(printer.PortName, portName, StringComparison.OrdinalIgnoreCase);
            if (!printerOk)
            {
                Log.Write("verify-install: printer is not bound to \"{0}\".", portName);
            }

            // Success needs both a spooler-visible port and the printer bound to it; for example,
            // a visible port with the printer on another port still returns a hard failure.
            if (portOk && printerOk)
            {
                Log.Write("verify-install: configuration verified.");
                return ExitCodes.Verified;
            }

            return ExitCodes.HardFailure;
        }

        /// <summary>
        /// Diagnostic dump that returns Verified even when the port or printer lists are
        /// unreadable; readability is only logged. The port list is enumerated twice, once for the
        /// presence line and once for the full listing, so the two lines can disagree if ports
        /// change in between.
        /// </summary>
        private static int Status(string portName)
        {
            Log.Write("Port \"{0}\" is {1}.", portName, PortManager.GetPortPresence(portName));

            bool portsReadable;
            var ports = PortManager.GetPorts(out portsReadable);
            Log.Write("Ports known to the spooler ({0}, readable: {1}): {2}.",
                      ports.Count, portsReadable, string.Join(", ", ports.ToArray()));

            // Shows whether leftover registry entries collide with the port name.
            RedMonRegistry.LogCollisionTraces(portName);

            bool printersReadable;
            var printers = PrinterInspector.GetLocalPrinters(out printersReadable);
            Log.Write("Local printers ({0}, readable: {1}).", printers.Count, printersReadable);

            foreach (PrinterInfo printer in printers)
            {
                if (string.Equals(printer.PortName, portName, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write("Printer on \"{0}\": {1}.", portName, printer);
                }
            }

            SpoolerRestarter.LogSpoolerTopology();

            // LogPath is null when the log directory could not be created, hence the fallback
            // text.
            Log.Write("Log file: {0}.", Log.LogPath ?? "(unavailable)");
            return ExitCodes.Verified;
        }

        private static bool RequireArguments(string verb, string[] args, int expected)
        {
            if (args.Length >= expected) { return true; }

            // expected - 1 leaves out the verb; for check-printer, with expected 4, the message
            // says 3 argument(s).
            Log.Write("Verb \"{0}\" needs {1} argument(s).", verb, expected - 1);
            PrintUsage();
            return false;
        }

        private static void PrintUsage()
        {
            // Usage goes through Log.Write, so it appears on standard output and in the log file
            // alike.
            Log.Write(
@"Usage:
  VeltaZo ensure-port  <port>
  VeltaZo delete-port  <port>
  VeltaZo verify-port  <port>
  VeltaZo restart-spooler
  VeltaZo verify-install <port> <printer>
  VeltaZo check-printer  <printer> <port> <driver>
  VeltaZo status [port]

Exit codes:
  0  success / verified
  1  check-printer only: provably not in the target state, rebuild the queue
  10 ensure-port only: recoverable, a dependency-preserving spooler restart is needed
  20 hard failure, including unreadable spooler state; nothing was changed and no
     existing printer was removed");
        }
    }
}
