/*
 * Runs restart-spooler, the install sequence around it, and status against the stub machine. Its
 * service file has Fax and PrintNotify depending on Spooler, and FaxArchive depending on Fax. The
 * stub's Stop deletes every Spooler.* file, so a missing Spooler.ports shows the spooler really
 * went down; its Start refuses a disabled service or one whose dependencies are not running.
 */
using System.IO;
using Xunit;

namespace TelroFen.PortSetup.Tests
{
    public class SpoolerTests
    {
        private const string Port = "TurboPortRedirecter";

        [Fact]
        public void RestartSpoolerCyclesTheSpoolerAndRestoresItsRunningDependents()
        {
            using (StubMachine machine = new StubMachine())
            {
                // This port is not in the registry, so its absence after the restart shows the
                // spooler's list was rebuilt.
                machine.Append("Spooler.ports", "STALE:");

                Assert.Equal(0, machine.Run("restart-spooler").ExitCode);
                Assert.False(File.Exists(machine.PathOf("Spooler.ports")));
                // Fax and FaxArchive, which were running before, are running again after the
                // cycle, while PrintNotify stays stopped. Spooler's trailing tab is its empty
                // dependency field.
                Assert.Equal(new[]
                {
                    "Spooler\tPrint Spooler\tAutomatic\tRunning\tyes\t",
                    "Fax\tFax\tManual\tRunning\tyes\tSpooler",
                    "FaxArchive\tFax Archive\tManual\tRunning\tyes\tFax",
                    "PrintNotify\tPrinter Extensions and Notifications\tManual\tStopped\tyes\tSpooler"
                }, machine.Lines("services"));

                // The restarted spooler loads its port list from the registry again.
                Assert.Equal(20, machine.Run("verify-port", "STALE:").ExitCode);
                Assert.Equal(new[] { "LPT1:", "COM1:", "FILE:" }, machine.Lines("Spooler.ports"));
            }
        }

        [Fact]
        public void RestartSpoolerFailsWhenADependentCannotStopOrStartAgain()
        {
            using (StubMachine machine = new StubMachine())
            {
                // An unstoppable Fax must abort the run before the spooler is touched, so
                // Spooler.ports survives and FaxArchive's line still reads Running.
                machine.Edit("services", "Fax\tFax\tManual\tRunning\tyes", "Fax\tFax\tManual\tRunning\tno");

                VeltaZoProcess run = machine.Run("restart-spooler");
                Assert.Equal(20, run.ExitCode);
                Assert.DoesNotContain("Stopping service \"Spooler\"", run.Output);
                Assert.True(File.Exists(machine.PathOf("Spooler.ports")));
                Assert.Contains("FaxArchive\tFax Archive\tManual\tRunning", machine.Lines("services")[2]);
            }

            using (StubMachine machine = new StubMachine())
            {
                // With FaxArchive disabled, the stops succeed but its Start throws. The cycle
                // therefore completes, Spooler.ports is gone, and the final check names the
                // dependent.
                machine.Edit("services", "Fax Archive\tManual", "Fax Archive\tDisabled");

                VeltaZoProcess run = machine.Run("restart-spooler");
                Assert.Equal(20, run.ExitCode);
                Assert.Contains("Final state check: dependent \"FaxArchive\" is NOT running again.", run.Output);
                Assert.False(File.Exists(machine.PathOf("Spooler.ports")));
            }
        }

        [Fact]
        public void TheInstallerLadderCreatesAPortThatOnlyARestartShows()
        {
            using (StubMachine machine = new StubMachine())
            {
                Directory.CreateDirectory(machine.RedMonPort(Port));
                machine.Append("printers", "Turbo\t" + Port + "\tGeneric / Text Only");

                // A printer holds the unlisted port, so the first run can only ask for a restart;
                // after the restart, the same ensure-port succeeds.
                Assert.Equal(10, machine.Run("ensure-port", Port).ExitCode);
                Assert.Equal(0, machine.Run("restart-spooler").ExitCode);
                Assert.Equal(0, machine.Run("ensure-port", Port).ExitCode);
                Assert.Contains(Port, machine.Lines("Spooler.ports"));
            }
        }

        [Fact]
        public void StatusReportsTheMachineAndExitsZeroEvenWithoutSpooler()
        {
            using (StubMachine machine = new StubMachine())
            {
                VeltaZoProcess run = machine.Run("status", "LPT1:");
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Port \"LPT1:\" is Visible.", run.Output);
                Assert.Contains("Ports known to the spooler (3, readable: True): LPT1:, COM1:, FILE:.", run.Output);
                Assert.Contains("Registry: RedMon has no port list at HKLM\\SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Redirected Port\\Ports.", run.Output);
                Assert.Contains("Registry: the machine-wide port list still lists \"LPT1:\"", run.Output);
                Assert.Contains("Printer on \"LPT1:\": \"Office Laser\"", run.Output);
                Assert.Contains("Spooler status: Running.", run.Output);
                Assert.Contains("Spooler dependent: \"Fax\" (Fax) status=Running startType=Manual.", run.Output);
                Assert.Contains("Spooler dependent: \"PrintNotify\" (Printer Extensions and Notifications) status=Stopped startType=Manual.", run.Output);
                Assert.Contains("Log file: /usr/share/TelroFen/Logs/VeltaZo.log.", run.Output);

                // With the spooler stopped, status still exits 0 and reports the stopped state
                // instead of failing.
                machine.StopSpooler();
                VeltaZoProcess stopped = machine.Run("status", "LPT1:");
                Assert.Equal(0, stopped.ExitCode);
                Assert.Contains("Spooler status: Stopped.", stopped.Output);
            }
        }
    }
}
