/*
 * Reads local print queues through EnumPrinters level 2 and answers questions about them without
 * changing any printer. GetLocalPrinters does the native two-call enumeration with retries and
 * reports through reliable whether the list could be read at all. Find, FindWithCopies and
 * FindByPort filter that list by exact name, by name or copy, and by port. CheckTargetState builds
 * on FindWithCopies to decide whether exactly one queue matches a target name, port and driver.
 * Each lookup enumerates afresh, so two calls in a row can see different lists, and an unreadable
 * list always comes back empty with reliable false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace TelroFen.PortSetup
{
    /// <summary>
    /// Snapshot of one queue copied out of PRINTER_INFO_2. Any field can be null when the native
    /// pointer was null, and ToString then prints it as an empty quoted string.
    /// </summary>
    internal sealed class PrinterInfo
    {
        internal string Name;
        internal string PortName;
        internal string DriverName;

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                 "\"{0}\" port=\"{1}\" driver=\"{2}\"", Name, PortName, DriverName);
        }
    }

    /// <summary>
    /// Read-only printer inspection through EnumPrinters(PRINTER_ENUM_LOCAL, 2).
    ///
    /// Nothing here adds, renames or deletes a printer.
    /// </summary>
    internal static class PrinterInspector
    {
        private const int Attempts = 3;
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Returns all local printers with their name, port and driver.
        ///
        /// reliable is false when the enumeration itself failed.
        /// </summary>
        internal static List<PrinterInfo> GetLocalPrinters(out bool reliable)
        {
            List<PrinterInfo> printers = new List<PrinterInfo>();

            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                // The pause runs before each retry, so the first attempt is immediate and no sleep
                // follows the last one; three failed attempts wait about four seconds in total.
                if (attempt > 1) { Thread.Sleep(RetryDelay); }

                uint needed, returned;
                // Sizing call with no buffer. The expected failure is ERROR_INSUFFICIENT_BUFFER
                // with needed filled in; any other error logs and moves on to the next attempt
                // without allocating.
                if (!NativeMethods.EnumPrinters(NativeMethods.PRINTER_ENUM_LOCAL, null, 2,
                                                IntPtr.Zero, 0, out needed, out returned))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != NativeMethods.ERROR_INSUFFICIENT_BUFFER)
                    {
                        Log.Write("EnumPrinters sizing call failed on attempt {0}/{1}: {2} ({3}).",
                                  attempt, Attempts, error, new Win32Exception(error).Message);
                        continue;
                    }
                }

                // Zero bytes needed means there are no local printers, which is a valid empty
                // answer and is reported as reliable.
                if (needed == 0)
                {
                    reliable = true;
                    return printers;
                }

                // The buffer holds the PRINTER_INFO_2 array followed by the strings it points to.
                // It is freed in finally on every path, including the continue below.
                IntPtr buffer = Marshal.AllocHGlobal((int)needed);
                try
                {
                    // If a printer is added between the two calls, the buffer can be too small and
                    // this call fails; the attempt is then logged and retried with a fresh sizing
                    // call.
                    if (!NativeMethods.EnumPrinters(NativeMethods.PRINTER_ENUM_LOCAL, null, 2,
                                                    buffer, needed, out needed, out returned))
                    {
                        int error = Marshal.GetLastWin32Error();
                        Log.Write("EnumPrinters failed on attempt {0}/{1}: {2} ({3}).",
                                  attempt, Attempts, error, new Win32Exception(error).Message);
                        continue;
                    }

                    int structSize = Marshal.SizeOf(typeof(NativeMethods.PRINTER_INFO_2));
                    // Entries lie back to back from the start of the buffer, so entry i sits at i
                    // * structSize; for example, with a struct size of 100 bytes, entry 2 starts
                    // at offset 200.
                    for (int i = 0; i < returned; i++)
                    {
                        IntPtr entry = IntPtr.Add(buffer, i * structSize);
                        NativeMethods.PRINTER_INFO_2 info = (NativeMethods.PRINTER_INFO_2)
                            Marshal.PtrToStructure(entry, typeof(NativeMethods.PRINTER_INFO_2));

                        // PtrToStringUni copies each string into managed memory, so these objects
                        // stay valid after the native buffer is freed.
                        printers.Add(new PrinterInfo
                        {
                            Name = Marshal.PtrToStringUni(info.pPrinterName),
                            PortName = Marshal.PtrToStringUni(info.pPortName),
                            DriverName = Marshal.PtrToStringUni(info.pDriverName)
                        });
                    }

                    reliable = true;
                    return printers;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            // Reached only when every attempt failed. The empty list together with reliable false
            // lets callers tell an unknown state apart from a machine that has no printers.
            Log.Write("The printer list could not be read reliably; treating it as unknown.");
            printers.Clear();
            reliable = false;
            return printers;
        }

        /// <summary>
        /// Returns the first printer whose name matches case-insensitively, or null. An unreadable
        /// list is empty, so null comes back in that case too; callers must check reliable before
        /// treating null as absent.
        /// </summary>
        internal static PrinterInfo Find(string printerName, out bool reliable)
        {
            foreach (PrinterInfo printer in GetLocalPrinters(out reliable))
            {
                if (string.Equals(printer.Name, printerName, StringComparison.OrdinalIgnoreCase))
                {
                    return printer;
                }
            }
            return null;
        }

        internal static List<PrinterInfo> FindWithCopies(string printerName, out bool reliable)
        {
            List<PrinterInfo> matches = new List<PrinterInfo>();
            foreach (PrinterInfo printer in GetLocalPrinters(out reliable))
            {
                // A null name is skipped rather than throwing. The match is case-insensitive and
                // takes the name itself or a copy of it, so "P" also catches "p (Kopie 1)" but not "P2".
                if (printer.Name != null && (string.Equals(printer.Name, printerName, StringComparison.OrdinalIgnoreCase)
                    || printer.Name.StartsWith(printerName + " (", StringComparison.OrdinalIgnoreCase)))
                {
                    matches.Add(printer);
                }
            }
            // Matches keep enumeration order. An unreadable list yields an empty result with
            // reliable false.
            return matches;
        }

        /// <summary>
        /// Collects every queue bound to portName, compared case-insensitively; a queue with a null
        /// port never matches a non-null name. PortManager treats a non-empty result as a reason
        /// not to delete or recreate the port.
        /// </summary>
        internal static List<PrinterInfo> FindByPort(string portName, out bool reliable)
        {
            List<PrinterInfo> matches = new List<PrinterInfo>();
            foreach (PrinterInfo printer in GetLocalPrinters(out reliable))
            {
                if (string.Equals(printer.PortName, portName, StringComparison.OrdinalIgnoreCase))
                {
                    matches.Add(printer);
                }
            }
            return matches;
        }

        /// <summary>
        /// check-printer. Recognises a printer that already exists,
        /// possibly as "(Kopie 1)" and above.
        ///
        /// State unknown is not state "no".
        /// </summary>
        internal static int CheckTargetState(string printerName, string portName, string driverName)
        {
            bool reliable;
            // Copies, whose names extend the target name by " (Kopie 1)" and above, are counted
            // alongside the original.
            List<PrinterInfo> matches = FindWithCopies(printerName, out reliable);

            if (!reliable)
            {
                // A silent fall-through to exit 1 would let the caller think
                // the printer is absent and start changing things against an
                // unknown state. Report it separately; the EXE itself changes
                // nothing either way.
                Log.Write("Hard failure: the printer state is unknown, so no printer is removed. An existing installation is left untouched.");
                return ExitCodes.HardFailure;
            }

            if (matches.Count == 0)
            {
                Log.Write("No printer named \"{0}\" or a copy of it exists yet.", printerName);
                return ExitCodes.PrinterNotTargetState;
            }

            if (matches.Count > 1)
            {
                // (Kopie 1) and above count too, so duplicates are visible
                // and never ignored.
                Log.Write("{0} printers are named \"{1}\" or a copy of it (duplicates such as \"(Kopie 1)\" must be cleaned up).",
                          matches.Count, printerName);
                return ExitCodes.PrinterNotTargetState;
            }

            // Exactly one candidate remains, but it may be a copy rather than the original. For
            // example, if only "P (Kopie 1)" exists for target "P", it is the single match yet
            // fails the exact name check below.
            PrinterInfo printer = matches[0];
            Log.Write("Found printer {0}.", printer);

            // Ordinal comparison, unlike the case-insensitive search, so a queue named "p" for
            // target "P" yields PrinterNotTargetState.
            if (!string.Equals(printer.Name, printerName, StringComparison.Ordinal))
            {
                Log.Write("Printer name does not match exactly (expected \"{0}\").", printerName);
                return ExitCodes.PrinterNotTargetState;
            }

            // Port and driver are compared case-insensitively. The checks run in the order name,
            // port, driver, and only the first mismatch is logged and returned.
            if (!string.Equals(printer.PortName, portName, StringComparison.OrdinalIgnoreCase))
            {
                Log.Write("Printer is bound to port \"{0}\" instead of \"{1}\".", printer.PortName, portName);
                return ExitCodes.PrinterNotTargetState;
            }

            if (!string.Equals(printer.DriverName, driverName, StringComparison.OrdinalIgnoreCase))
            {
                Log.Write("Printer uses driver \"{0}\" instead of \"{1}\".", printer.DriverName, driverName);
                return ExitCodes.PrinterNotTargetState;
            }

            Log.Write("Printer \"{0}\" is already in the target state.", printerName);
            return ExitCodes.Verified;
        }
    }
}
