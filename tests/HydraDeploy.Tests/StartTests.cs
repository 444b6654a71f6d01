/*
 * Runs the program without a staged download and checks its start-up paths: help and usage output,
 * refusal without -dotask, the -debug key wait, and exit codes for no update, an unfinished
 * download and a missing ini.
 */
using System.IO;
using Xunit;

namespace HydraDeploy.Tests
{
    public class StartTests
    {
        [Fact]
        public void HelpPrintsUsageAndNoDotaskIsRefused()
        {
            using (var hydra = new Launcher())
            {
                Assert.Equal(0, hydra.Run("-help"));
                Assert.Contains("-dotask,when call hydraDeploy.exe", hydra.Output);

                // Without -dotask the run exits 20 and prints the usage.
                Assert.Equal(20, hydra.Run("-projectName=P"));
                Assert.Contains("-projectName=<name of current project>", hydra.Output);
            }
        }

        [Fact]
        public void DebugWaitsForAKeyFirst()
        {
            using (var hydra = new Launcher())
            {
                Assert.Equal(0, hydra.Run("-debug", "-help"));
                // Run writes one key to stdin, so the wait ends and help follows.
                Assert.StartsWith("Wait for debug, press any key to continue...", hydra.Output);
                Assert.Contains("-[help], show help information", hydra.Output);
            }
        }

        [Fact]
        public void NoUpdateIsWrittenToTheHistory()
        {
            using (var hydra = new Launcher())
            {
                // Status 100 yields exit 31 and a "No update" history entry, and the ini stays as
                // written.
                hydra.WriteIni("100");
                Assert.Equal(31, hydra.Run("-dotask", "-projectName=P"));
                Assert.Contains("No update", File.ReadAllText(hydra["FDAutoUpdaterHistory.txt"]));
                Assert.Equal("[config]\nstatus=100\n", File.ReadAllText(hydra["FDAutoUpdate.ini"]));
            }
        }

        [Fact]
        public void UnfinishedDownloadOrNoIniStops()
        {
            using (var hydra = new Launcher())
            {
                // With no ini at all the exit is 33; status 5 then gives 32, and neither writes
                // history.
                Assert.Equal(33, hydra.Run("-dotask", "-projectName=P"));

                hydra.WriteIni("5");
                Assert.Equal(32, hydra.Run("-dotask", "-projectName=P"));
                Assert.False(File.Exists(hydra["FDAutoUpdaterHistory.txt"]));
            }
        }
    }
}
