/*
 * Runs the ensure-port, verify-port and delete-port verbs against a fresh stub machine for each
 * case. Each case checks the exit code and printed output, plus the files the run leaves: the
 * RedMon port key folder, the spooler's port list in Spooler.ports, the printers file and the
 * machine-wide port values. Across the cases, 0 means done, 10 means a port that only a spooler
 * restart will make visible, and 20 means a hard failure.
 */
using System.IO;
using Xunit;

namespace TelroFen.PortSetup.Tests
{
    public class PortTests
    {
        private const string Port = "TurboPortRedirecter";

        [Fact]
        public void EnsurePortCreatesTheRedMonPortOnce()
        {
            using (StubMachine machine = new StubMachine())
            {
                Assert.Equal(0, machine.Run("ensure-port", Port).ExitCode);
                Assert.True(Directory.Exists(machine.RedMonPort(Port)));
                Assert.Contains(Port, machine.Lines("Spooler.ports"));

                VeltaZoProcess again = machine.Run("ensure-port", Port);
                Assert.Equal(0, again.ExitCode);
                Assert.DoesNotContain("\"AddPort\"", again.Output);
                // Assert.Single with an expected value demands exactly one matching line, so a
                // second add that duplicated the entry would fail here.
                Assert.Single(machine.Lines("Spooler.ports"), Port);
            }
        }

        [Fact]
        public void EnsurePortRepairsAnUnlistedRedMonPortInPlaceUnlessAPrinterUsesIt()
        {
            using (StubMachine machine = new StubMachine())
            {
                // This builds a RedMon key with no entry in Spooler.ports: the monitor holds the
                // port, but the running spooler does not list it.
                Directory.CreateDirectory(machine.RedMonPort(Port));

                VeltaZoProcess run = machine.Run("ensure-port", Port);
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("XcvData(\"DeletePort\"", run.Output);
                // The key still exists and the port is listed even though a DeletePort was sent,
                // so the port was added again after the delete.
                Assert.True(Directory.Exists(machine.RedMonPort(Port)));
                Assert.Contains(Port, machine.Lines("Spooler.ports"));
            }

            using (StubMachine machine = new StubMachine())
            {
                Directory.CreateDirectory(machine.RedMonPort(Port));
                // A printers line is name, port and driver separated by tabs. With Turbo bound to
                // the port, the run must not delete it, so it leaves the key alone, keeps the port
                // unlisted and asks for a restart with 10.
                machine.Append("printers", "Turbo\t" + Port + "\tGeneric / Text Only");

                VeltaZoProcess run = machine.Run("ensure-port", Port);
                Assert.Equal(10, run.ExitCode);
                Assert.DoesNotContain("DeletePort", run.Output);
                Assert.True(Directory.Exists(machine.RedMonPort(Port)));
                Assert.DoesNotContain(Port, machine.Lines("Spooler.ports"));
            }
        }

        [Fact]
        public void EnsurePortRemovesALeftoverMachineWideValueThatHoldsTheName()
        {
            using (StubMachine machine = new StubMachine())
            {
                // Inserts a value named after the port into the machine-wide port list.
                // Spooler.ports already lists the port, but no RedMon key exists; the run must
                // drop that value and still not create the key.
                machine.Edit(StubMachine.LegacyPortsValues, "</values>", "<value name=\"" + Port + "\" type=\"string\"/>\n</values>");
                machine.Append("Spooler.ports", Port);

                Assert.Equal(10, machine.Run("ensure-port", Port).ExitCode);
                Assert.DoesNotContain(Port, File.ReadAllText(machine.PathOf(StubMachine.LegacyPortsValues)));
                Assert.False(Directory.Exists(machine.RedMonPort(Port)));
            }
        }

        [Fact]
        public void EnsurePortFailsHardWithoutRedMonOrSpooler()
        {
            using (StubMachine machine = new StubMachine())
            {
                // Deleting the whole Redirected Port key removes RedMon from the machine.
                Directory.Delete(machine.PathOf(StubMachine.RedMonKey), true);
                Assert.Equal(20, machine.Run("ensure-port", Port).ExitCode);
                Assert.DoesNotContain(Port, machine.Lines("Spooler.ports"));
            }

            using (StubMachine machine = new StubMachine())
            {
                machine.StopSpooler();
                Assert.Equal(20, machine.Run("ensure-port", Port).ExitCode);
                Assert.False(Directory.Exists(machine.RedMonPort(Port)));
            }
        }

        [Fact]
        public void ForceInvisibleTurnsAGoodPortIntoARestart()
        {
            using (StubMachine machine = new StubMachine())
            {
                // A port that ensure-port would otherwise report with 0 now yields 10.
                machine.Environment["TELROFEN_PORTSETUP_FORCE_INVISIBLE"] = "1";
                Assert.Equal(10, machine.Run("ensure-port", Port).ExitCode);
            }
        }

        [Fact]
        public void VerifyPortFindsOnlyListedPorts()
        {
            using (StubMachine machine = new StubMachine())
            {
                // LPT1: is in the template's Spooler.ports, while the RedMon port is not there
                // until ensure-port runs.
                Assert.Equal(0, machine.Run("verify-port", "LPT1:").ExitCode);
                Assert.Equal(20, machine.Run("verify-port", Port).ExitCode);
            }
        }

        [Fact]
        public void DeletePortRemovesAFreePort()
        {
            using (StubMachine machine = new StubMachine())
            {
                Assert.Equal(0, machine.Run("ensure-port", Port).ExitCode);

                Assert.Equal(0, machine.Run("delete-port", Port).ExitCode);
                Assert.False(Directory.Exists(machine.RedMonPort(Port)));
                Assert.DoesNotContain(Port, machine.Lines("Spooler.ports"));
            }
        }

        [Fact]
        public void DeletePortKeepsAUsedPortAndAcceptsAnAbsentOne()
        {
            using (StubMachine machine = new StubMachine())
            {
                Assert.Equal(0, machine.Run("ensure-port", Port).ExitCode);
                machine.Append("printers", "Turbo\t" + Port + "\tGeneric / Text Only");

                Assert.Equal(20, machine.Run("delete-port", Port).ExitCode);
                Assert.True(Directory.Exists(machine.RedMonPort(Port)));
                Assert.Contains(Port, machine.Lines("Spooler.ports"));
            }

            using (StubMachine machine = new StubMachine())
            {
                // With no RedMon key at all there is nothing to delete, and delete-port counts
                // that as success.
                Directory.Delete(machine.PathOf(StubMachine.RedMonKey), true);
                Assert.Equal(0, machine.Run("delete-port", Port).ExitCode);
            }
        }
    }
}
