using System.IO;
using Xunit;

namespace HydraDeploy.Tests
{
    public class DriverTests
    {
        // what the msiexec.exe stand-in beside the launcher holds as installed
        private static string[] Installed()
        {
            // One installed msi path per line.
            return File.ReadAllLines(Path.Combine(Launcher.Dir, "msiexec.installed"));
        }

        [Fact]
        public void DriverIsInstalledThenUninstalledByDeletelistOrDisabling()
        {
            using (var hydra = new Launcher())
            {
                File.WriteAllText(hydra["ClientStatus.json"], "{\"sync\":{\"status\":{\"driver\":{\"filelist\":[],\"deletelist\":[]}}}}");
                var download = new Download(hydra);
                // Of usbdrv's three msi files only usbdrv64.msi and usbfilter.msi are expected to
                // be installed. usbdrv32.msi is not.
                download.Add("driver", "usbdrv", false, "resource/usbdrv64.msi", "resource/usbdrv32.msi", "resource/usbfilter.msi");
                download.Add("driver", "camdrv", false, "resource/camdrv.msi");
                Assert.Equal(0, download.Deploy());

                string usb = hydra["driver/usbdrv/resource/usbdrv64.msi"];
                string cam = hydra["driver/camdrv/resource/camdrv.msi"];
                string filter = hydra["driver/usbdrv/resource/usbfilter.msi"];
                Assert.Contains(usb, Installed());
                Assert.Contains(filter, Installed());
                Assert.Contains(cam, Installed());
                Assert.DoesNotContain(hydra["driver/usbdrv/resource/usbdrv32.msi"], Installed());
                string history = File.ReadAllText(hydra["FDAutoUpdaterHistory.txt"]);
                Assert.Contains("driver: usbdrv", history);
                Assert.Contains("driver: camdrv", history);

                // A new Download resets the ini to status=12, and a fresh SyncStatus.json holds
                // only this second round.
                download = new Download(hydra);
                download.Delete("driver", "usbdrv");
                // Disabling camdrv uninstalls its msi but leaves its file in place.
                download.Add("driver", "camdrv", true, "resource/camdrv.msi");
                Assert.Equal(0, download.Deploy());

                // every msi of a deleted driver is uninstalled before its folder goes
                Assert.DoesNotContain(usb, Installed());
                Assert.DoesNotContain(filter, Installed());
                Assert.False(Directory.Exists(hydra["driver/usbdrv"]));
                Assert.DoesNotContain(cam, Installed());
                Assert.True(File.Exists(cam));

                // a file where the framework has a folder fails the first project copy; the fallback copy (which here
                // writes beside the target, its paths joined by '\') succeeds, and the drivers are installed all the same
                File.WriteAllText(hydra["bin"], "");
                download = new Download(hydra);
                download.Add("framework", "fw", null, "bin/tool.txt");
                // camdrv is enabled again, so it is reinstalled.
                download.Add("driver", "camdrv", false, "resource/camdrv.msi");
                Assert.Equal(0, download.Deploy());
                // Directory.Delete throws unless that folder exists and is empty, so these lines
                // also check where the fallback copy wrote.
                File.Delete(hydra.Home + "\\bin\\tool.txt");
                Directory.Delete(hydra.Home + "\\bin");
                Assert.Contains(cam, Installed());
            }
        }
    }
}
