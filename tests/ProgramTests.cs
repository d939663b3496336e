/*
 * Checks VeltaZo's command line and its log: help, usage errors, per-process log lines and log
 * rollover. All runs share one machine-wide log at LogPath, so each case picks out its own lines
 * by the "[pid] " prefix that every line carries.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TelroFen.PortSetup.Tests
{
    public class ProgramTests
    {
        // CommonApplicationData is /usr/share under Mono.
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelroFen", "Logs", "VeltaZo.log");

        [Fact]
        public void HelpPrintsUsageAndExitsZero()
        {
            VeltaZoProcess run = VeltaZoProcess.Run("help");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("VeltaZo check-printer  <printer> <port> <driver>", run.Output);
        }

        [Fact]
        public void UsageErrorsPrintUsageAndExit20()
        {
            VeltaZoProcess none = VeltaZoProcess.Run();
            Assert.Equal(20, none.ExitCode);
            Assert.Contains("Usage:", none.Output);

            VeltaZoProcess unknown = VeltaZoProcess.Run("make-coffee");
            Assert.Equal(20, unknown.ExitCode);
            Assert.Contains("Unknown verb \"make-coffee\".", unknown.Output);

            // Giving check-printer two operands when it needs three is a usage error, reported
            // with exit 20 just like an unknown verb.
            VeltaZoProcess shortOfOperands = VeltaZoProcess.Run("check-printer", "Printer", "Port");
            Assert.Equal(20, shortOfOperands.ExitCode);
            Assert.Contains("Verb \"check-printer\" needs 3 argument(s).", shortOfOperands.Output);
        }

        [Fact]
        public void EveryLineWithTheExitCodeLandsInTheLog()
        {
            VeltaZoProcess run = VeltaZoProcess.Run("make-coffee");

            string[] lines = File.ReadAllLines(LogPath).Where(l => l.Contains("[" + run.ProcessId + "] ")).ToArray();
            Assert.Contains(lines, l => l.EndsWith("Unknown verb \"make-coffee\"."));
            // The exit-code line must be the last line the run writes.
            Assert.EndsWith("--- VeltaZo exit code 20 ---", lines.Last());
        }

        [Fact]
        public void LogRollsToOldAtTwoMebibytes()
        {
            // Filling the log with exactly 2 × 1024 × 1024 = 2,097,152 bytes puts it at the limit
            // before the run starts.
            File.WriteAllText(LogPath, new string('x', 2 * 1024 * 1024));
            VeltaZoProcess run = VeltaZoProcess.Run("help");

            string log = File.ReadAllText(LogPath);
            // The limit is reached, so the run's first line already starts the new file.
            Assert.Equal(2 * 1024 * 1024, new FileInfo(LogPath + ".old").Length);
            // The header must appear within the first 80 characters, which shows the old content
            // moved to .old instead of staying ahead of the new lines.
            Assert.Contains("[" + run.ProcessId + "] --- VeltaZo 1", log.Substring(0, 80));
            Assert.Contains("[" + run.ProcessId + "] --- VeltaZo exit code 0 ---", log);
        }
    }
}
