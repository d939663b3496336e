/*
 * Declares the winspool.drv calls and record layouts that VeltaZo uses to open printers and port
 * monitors, send monitor commands, and list ports and printers. Every import sets SetLastError, so
 * after a false return the error can be read with Marshal.GetLastWin32Error and compared with the
 * codes declared here. The two list calls fill unmanaged buffers whose records point at strings
 * stored later in the same buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace TelroFen.PortSetup
{
    /// <summary>
    /// The winspool.drv entry points and structures that port and printer inspection use.
    /// CharSet.Unicode binds the W entry points, so every string crosses as UTF-16.
    /// </summary>
    internal static class NativeMethods
    {
        internal const int ERROR_ACCESS_DENIED = 5;
        internal const int ERROR_INVALID_PARAMETER = 87;
        /// <summary>
        /// The list calls fail with this code when the buffer is too small. A first call with a
        /// zero-length buffer fails this way and sets pcbNeeded to the size the second call needs.
        /// </summary>
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;
        internal const int ERROR_ALREADY_EXISTS = 183;
        /// <summary>
        /// Flag for EnumPrinters that limits the listing to the printers on this machine.
        /// </summary>
        internal const uint PRINTER_ENUM_LOCAL = 2;

        /// <summary>
        /// Passed by ref to OpenPrinter. Zero pointers leave the datatype and device mode at their
        /// defaults, and DesiredAccess holds the access mask for the handle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PRINTER_DEFAULTS
        {
            internal IntPtr pDatatype;
            internal IntPtr pDevMode;
            internal uint DesiredAccess;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct PORT_INFO_1
        {
            /// <summary>
            /// Points at a UTF-16 string inside the EnumPorts buffer, so it can only be read while
            /// that buffer is still allocated.
            /// </summary>
            internal IntPtr pName;
        }

        // Every field of Windows' PRINTER_INFO_2 is declared, even the unread ones, so that
        // Marshal.SizeOf gives the stride of the records in the EnumPrinters buffer.
        [StructLayout(LayoutKind.Sequential)]
        internal struct PRINTER_INFO_2
        {
            /// <summary>
            /// There are thirteen pointers and eight uints. That gives 13 × 8 + 8 × 4 = 136 bytes
            /// per record in a 64-bit process and 13 × 4 + 32 = 84 in a 32-bit one; record i starts
            /// at buffer + i × that size.
            /// </summary>
            internal IntPtr pServerName;
            internal IntPtr pPrinterName;
            internal IntPtr pShareName;
            internal IntPtr pPortName;
            internal IntPtr pDriverName;
            internal IntPtr pComment;
            internal IntPtr pLocation;
            internal IntPtr pDevMode;
            internal IntPtr pSepFile;
            internal IntPtr pPrintProcessor;
            internal IntPtr pDatatype;
            internal IntPtr pParameters;
            internal IntPtr pSecurityDescriptor;
            internal uint Attributes;
            internal uint Priority;
            internal uint DefaultPriority;
            internal uint StartTime;
            internal uint UntilTime;
            internal uint Status;
            internal uint cJobs;
            internal uint AveragePPM;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// The return value only says whether the call reached the monitor. pdwStatus holds the
        /// monitor's own Win32 result for the command named in pszDataName, so both must be
        /// checked.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool XcvData(IntPtr hXcv, string pszDataName,
                                            IntPtr pInputData, uint cbInputData,
                                            IntPtr pOutputData, uint cbOutputData,
                                            out uint pcbOutputNeeded, out uint pdwStatus);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool EnumPorts(string pName, uint level, IntPtr pPorts, uint cbBuf,
                                              out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr pPrinterEnum, uint cbBuf,
                                                 out uint pcbNeeded, out uint pcReturned);
    }
}
