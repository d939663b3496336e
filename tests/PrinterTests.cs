/*
 * Runs check-printer and verify-install against the stub machine's one printer, Office Laser, on
 * LPT1: with the Generic / Text Only driver. check-printer must give 0 only for that exact
 * printer, port and driver with no copy beside it. It must give 1 for any other state, which calls
 * for a rebuild, and 20 when the spooler is stopped.
 */
using Xunit;

namespace TelroFen.PortSetup.Tests
{
    public class PrinterTests
    {
        // The template machine's one printer.
        private const string Printer = "Office Laser";
        private const string Driver = "Generic / Text Only";

        [Fact]
        public void CheckPrinterAcceptsThePrinterOnItsPortAndDriver()
        {
            using (StubMachine machine = new StubMachine())
            {
                Assert.Equal(0, machine.Run("check-printer", Printer, "LPT1:", Driver).ExitCode);

                // A printer whose name only begins with the target name is not a copy of it.
                machine.Append("printers", Printer + " Annex\tCOM1:\t" + Driver);
                Assert.Equal(0, machine.Run("check-printer", Printer, "LPT1:", Driver).ExitCode);
            }
        }

        [Fact]
        public void CheckPrinterAsksForARebuildOfEveryOtherState()
        {
            using (StubMachine machine = new StubMachine())
            {
                Assert.Equal(1, machine.Run("check-printer", "Label Printer", "LPT1:", Driver).ExitCode);
                Assert.Equal(1, machine.Run("check-printer", Printer, "COM1:", Driver).ExitCode);
                Assert.Equal(1, machine.Run("check-printer", Printer, "LPT1:", "Another Driver").ExitCode);

                // A name of the form "<printer> (Kopie 1)" on the same port and driver counts as a
                // copy, so a rebuild is asked for even though the original matches.
                machine.Append("printers", Printer + " (Kopie 1)\tLPT1:\t" + Driver);
                Assert.Equal(1, machine.Run("check-printer", Printer, "LPT1:", Driver).ExitCode);
            }
        }

        [Fact]
        public void CheckPrinterFailsHardWithoutSpooler()
        {
            using (StubMachine machine = new StubMachine())
            {
                machine.StopSpooler();
                Assert.Equal(20, machine.Run("check-printer", Printer, "LPT1:", Driver).ExitCode);
            }
        }

        [Fact]
        public void VerifyInstallAcceptsOnlyThePrinterBoundToThePort()
        {
            using (StubMachine machine = new StubMachine())
            {
                Assert.Equal(0, machine.Run("verify-install", "LPT1:", Printer).ExitCode);
                // verify-install answers a missing printer, or one on another port, with 20 rather
                // than 1.
                Assert.Equal(20, machine.Run("verify-install", "LPT1:", "Label Printer").ExitCode);
                Assert.Equal(20, machine.Run("verify-install", "COM1:", Printer).ExitCode);
            }
        }
    }
}
