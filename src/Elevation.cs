/*
 * Reports whether the current Windows identity holds the built-in Administrators role; any
 * exception while querying the identity is reported as not elevated rather than propagated to
 * callers.
 */
using System;
using System.Security.Principal;

namespace TelroFen.PortSetup
{
    internal static class Elevation
    {
        internal static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
