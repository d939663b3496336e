/*
 * Gives each test its own copy of the stub machine in a temporary folder named with a fresh GUID.
 * It points VeltaZo at that copy through the environment: STUB_MACHINE for the service file the
 * ServiceController stub reads, and MONO_REGISTRY_PATH for Mono's folder-based registry. The
 * helpers read and change the copy's files by relative name, and Dispose deletes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TelroFen.PortSetup.Tests
{
    /// <summary>
    /// A fresh copy of the stand-in machine (stubs/machine) in a scratch folder, that VeltaZo runs against.
    /// </summary>
    internal sealed class StubMachine : IDisposable
    {
        /// <summary>
        /// Registry keys are folders under registry/LocalMachine, so a RedMon port is a subfolder
        /// of this key's ports folder.
        /// </summary>
        internal const string RedMonKey = "registry/LocalMachine/system/currentcontrolset/control/print/monitors/redirected port";
        internal const string LegacyPortsValues = "registry/LocalMachine/software/microsoft/windows nt/currentversion/ports/values.xml";

        internal readonly string Root = Path.Combine(Path.GetTempPath(), "VeltaZo-" + Guid.NewGuid().ToString("N"));

        /// <summary>The variables VeltaZo runs with; a test may add its own.</summary>
        internal readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

        internal StubMachine()
        {
            string template = VeltaZoProcess.BuildPath("StubMachine");
            foreach (string file in Directory.GetFiles(template, "*", SearchOption.AllDirectories))
            {
                // Using relative paths keeps the template's folder layout in the copy.
                string copy = Path.Combine(Root, Path.GetRelativePath(template, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Environment["STUB_MACHINE"] = Root;
            Environment["MONO_REGISTRY_PATH"] = PathOf("registry");
        }

        internal string PathOf(string name)
        {
            return Path.Combine(Root, name);
        }

        internal string RedMonPort(string portName)
        {
            return Path.Combine(Root, RedMonKey, "ports", portName);
        }

        internal string[] Lines(string name)
        {
            return File.ReadAllLines(PathOf(name));
        }

        internal void Append(string name, string line)
        {
            File.AppendAllText(PathOf(name), line + "\n");
        }

        /// <summary>Replaces text that the file must hold, for example a service's status.</summary>
        internal void Edit(string name, string oldText, string newText)
        {
            string text = File.ReadAllText(PathOf(name));
            // Asserting first makes a changed template fail the test, instead of Replace silently
            // changing nothing. Replace changes every occurrence.
            Assert.Contains(oldText, text);
            File.WriteAllText(PathOf(name), text.Replace(oldText, newText));
        }

        internal void StopSpooler()
        {
            // Only the status column changes, so the Spooler line keeps its other fields.
            Edit("services", "Spooler\tPrint Spooler\tAutomatic\tRunning", "Spooler\tPrint Spooler\tAutomatic\tStopped");
        }

        internal VeltaZoProcess Run(params string[] args)
        {
            return VeltaZoProcess.Run(Environment, args);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
