using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using Xunit;

// Every run writes the one VeltaZo.log, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroFen.PortSetup.Tests
{
    /// <summary>
    /// One run of the built VeltaZo.exe under mono, started as the installer starts it.
    /// </summary>
    internal sealed class VeltaZoProcess
    {
        internal int ExitCode;
        internal int ProcessId;
        internal string Output;

        internal static readonly string ExePath = BuildPath("VeltaZoExe");

        /// <summary>A path that the test project's build recorded, such as the built VeltaZo.exe.</summary>
        internal static string BuildPath(string key)
        {
            return typeof(VeltaZoProcess).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }

        internal static VeltaZoProcess Run(IDictionary<string, string> environment, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono");
            start.ArgumentList.Add(ExePath);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            foreach (KeyValuePair<string, string> variable in environment)
            {
                start.Environment[variable.Key] = variable.Value;
            }
            start.RedirectStandardOutput = true;

            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new VeltaZoProcess { ExitCode = process.ExitCode, ProcessId = process.Id, Output = output };
            }
        }

        internal static VeltaZoProcess Run(params string[] args)
        {
            return Run(new Dictionary<string, string>(), args);
        }
    }
}
