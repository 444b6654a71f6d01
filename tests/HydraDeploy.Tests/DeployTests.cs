/*
 * Sets up an installed product in a fresh home folder, stages a finished download on top of it,
 * runs the deploy program and checks what it leaves on disk. Install writes the old
 * ClientStatus.json, icss.xml and payload files. Each test then builds a Download, adds or deletes
 * items, and calls Deploy, which writes SyncStatus.json and starts the program. The fact checks
 * the success path: copied files, removed items, merged status and icss, ini status, history and
 * trace log. The theory breaks one part per case and expects a given exit code with nothing
 * installed.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HydraDeploy.Tests
{
    public class DeployTests
    {
        /// <summary>
        /// Gives a Download.Add file spec that puts resource/icss.xml into the zip; for example
        /// Handset("Acme2", "PhoneA") yields a fragment with manufacturer Acme2 holding handset
        /// PhoneA.
        /// </summary>
        private static string Handset(string manufacturer, string id)
        {
            return string.Format("resource/icss.xml=<rms><manufacturer name=\"{0}\"><handset id=\"{1}\"/></manufacturer></rms>", manufacturer, id);
        }

        // the installed product: two handsets of Acme and one of Zeta, an old dll, firmware and prl, a backup file
        private static void Install(Launcher hydra)
        {
            // PhoneB is already installed, so after the deploy it must keep its place at the head
            // of the phonedll filelist.
            File.WriteAllText(hydra["ClientStatus.json"], @"{""sync"":{""status"":{
                ""framework"":{""version"":""1.0"",""filelist"":[],""deletelist"":[]},
                ""phonedll"":{""filelist"":[{""readableid"":""OldPhone"",""checksum"":""o"",""size"":1,""disabled"":false},
                                            {""readableid"":""PhoneB"",""checksum"":""b"",""size"":1,""disabled"":false}],""deletelist"":[]},
                ""firmware"":{""filelist"":[{""readableid"":""fwOld"",""checksum"":""o"",""size"":1}],""deletelist"":[]},
                ""prl"":{""filelist"":[{""readableid"":""prlOld"",""checksum"":""o"",""size"":1}],""deletelist"":[]},
                ""phonetips"":{""filelist"":[],""deletelist"":[]}}}}");
            // Acme lists the two phones the download removes or disables, and Zeta's PhoneC is
            // untouched, so only Zeta:PhoneC should survive from this file.
            File.WriteAllText(hydra["icss.xml"], "<rms><manufacturer name=\"Acme\"><handset id=\"OldPhone\"/><handset id=\"PhoneB\"/></manufacturer>" +
                "<manufacturer name=\"Zeta\"><handset id=\"PhoneC\"/></manufacturer></rms>");
            // Each file's text is its own relative path; fdbackup/backup.cfg is expected to be
            // moved to the home root as backup.cfg.
            foreach (string file in new[] { "phonedll/OldPhone/old.dll", "firmware/fwOld/old.bin", "prl/prlOld/old.prl", "fdbackup/backup.cfg" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(hydra[file]));
                File.WriteAllText(hydra[file], file);
            }
        }

        [Fact]
        public void DeployStagesEveryPackageIntoTheTarget()
        {
            using (var hydra = new Launcher())
            {
                Install(hydra);
                var download = new Download(hydra);
                // Framework files are expected at the home root, not under a framework folder.
                download.Add("framework", "fw", null, "app.cfg", "bin/tool.txt");
                // The package's version is expected in the new status and as the history line
                // "Framework: version=2.0".
                download.Package("framework")["version"] = "2.0";
                download.Add("phonedll", "PhoneA", false, "PhoneA.dll", Handset("Acme2", "PhoneA"));
                // The handset id is lowercase, and icss is expected to keep "phoned", so it is
                // taken from the zip's fragment, not from readableid.
                download.Add("phonedll", "PhoneD", false, "PhoneD.dll", Handset("Acme2", "phoned"));
                // A disabled item gets no dll under phonedll/PhoneB and no "DLL: PhoneB" history
                // line, but stays in the status with disabled true.
                download.Add("phonedll", "PhoneB", true, "PhoneB.dll", Handset("Acme", "PhoneB"));
                download.Delete("phonedll", "OldPhone");
                download.Add("firmware", "fwNew", null, "fwNew.bin");
                download.Add("firmware", "fwNew2", null, "fwNew2.bin");
                download.Delete("firmware", "fwOld");
                download.Add("prl", "prlNew", null, "prlNew.prl");
                download.Add("prl", "prlNew2", null, "prlNew2.prl");
                download.Delete("prl", "prlOld");
                // Phonetips files sit under resource/ in the zip and are expected at the home root
                // as tips1.html and tips2.html.
                download.Add("phonetips", "tips1", null, "resource/tips1.html");
                download.Add("phonetips", "tips2", null, "resource/tips2.html");

                Assert.Equal(0, download.Deploy());

                foreach (string file in new[] { "app.cfg", "bin/tool.txt", "phonedll/PhoneA/PhoneA.dll", "phonedll/PhoneD/PhoneD.dll",
                    "firmware/fwNew/fwNew.bin", "firmware/fwNew2/fwNew2.bin", "prl/prlNew/prlNew.prl", "prl/prlNew2/prlNew2.prl",
                    "tips1.html", "tips2.html", "backup.cfg" })
                    Assert.True(File.Exists(hydra[file]), file);
                // The work folders under dl, including the download itself, must be removed once
                // the deploy ends.
                foreach (string gone in new[] { "phonedll/OldPhone", "firmware/fwOld", "prl/prlOld", "dl/DeployTemp", "dl/DownloadTemp" })
                    Assert.False(Directory.Exists(hydra[gone]), gone);
                Assert.False(File.Exists(hydra["phonedll/PhoneB/PhoneB.dll"]));
                Assert.False(File.Exists(hydra["fdbackup/backup.cfg"]));
                Assert.False(File.Exists(hydra["ClientStatus.json.bak"]));
                // The program's working directory is Launcher.Dir, so none of its temporary copies
                // may be left there.
                foreach (string work in new[] { "ClientStatus.json", "icss.xml", "serverSyncStatus.xml", "deployHistory.txt" })
                    Assert.False(File.Exists(Path.Combine(Launcher.Dir, work)), work);

                var status = (JObject)JObject.Parse(File.ReadAllText(hydra["ClientStatus.json"]))["sync"]["status"];
                Assert.Equal("2.0", (string)status["framework"]["version"]);
                // Order expected: the existing PhoneB first, then new items as added; OldPhone is
                // dropped from the filelist but recorded in the deletelist.
                Assert.Equal(new[] { "PhoneB", "PhoneA", "PhoneD" }, status["phonedll"]["filelist"].Select(i => (string)i["readableid"]));
                Assert.True((bool)status["phonedll"]["filelist"][0]["disabled"]);
                Assert.Equal(new[] { "OldPhone" }, status["phonedll"]["deletelist"].Values<string>());
                Assert.Equal(new[] { "fwNew", "fwNew2" }, status["firmware"]["filelist"].Select(i => (string)i["readableid"]));
                // The checksum comes from the download's entry, "sum-" + id, not the old status.
                Assert.Equal("sum-prlNew2", (string)status["prl"]["filelist"][1]["checksum"]);
                Assert.Equal(new[] { "tips1", "tips2" }, status["phonetips"]["filelist"].Select(i => (string)i["readableid"]));

                var icss = new XmlDocument();
                icss.Load(hydra["icss.xml"]);
                // Handsets in document order: Acme's entries are gone and the new Acme2 ones are
                // appended after Zeta.
                Assert.Equal(new[] { "Zeta:PhoneC", "Acme2:PhoneA", "Acme2:phoned" }, icss.SelectNodes("//handset").Cast<XmlElement>()
                    .Select(h => ((XmlElement)h.ParentNode).GetAttribute("name") + ":" + h.GetAttribute("id")));

                // FDAutoUpdate.ini goes from status=12, written by Download, to status=0.
                Assert.Contains("status=0", File.ReadAllText(hydra["FDAutoUpdate.ini"]));
                string[] history = File.ReadAllLines(hydra["FDAutoUpdaterHistory.txt"]);
                Assert.StartsWith("===============================Update History " + DateTime.Now.ToString("yyyy-MM-dd"), history[0]);
                // One line per enabled added item, grouped by package in the order framework,
                // phonedll, firmware, prl, phonetips; blank lines are skipped.
                Assert.Equal(new[] { "Framework: version=2.0", "DLL: PhoneA", "DLL: PhoneD", "firmware: fwNew", "firmware: fwNew2",
                    "prl: prlNew", "prl: prlNew2", "phonetips: tips1", "phonetips: tips2" }, history.Skip(1).Where(l => l.Length > 0));

                Assert.Contains("[HydraDeploy] End with NO_ERROR", File.ReadAllText(hydra["trace.log"]));
            }
        }

        /// <summary>
        /// Each case yields its own exit code: no DownloadTemp 2, wrong size 8, no framework zip
        /// 11, readableid "../x" 19, phonetips file outside resource/ 15.
        /// </summary>
        [Theory]
        [InlineData("no source folder", 2)]
        [InlineData("size differs", 8)]
        [InlineData("no framework zip", 11)]
        [InlineData("../x", 19)]
        [InlineData("phonetips without resource", 15)]
        public void BrokenDownloadIsRefused(string broken, int exitCode)
        {
            using (var hydra = new Launcher())
            {
                Install(hydra);
                var download = new Download(hydra);
                download.Add("framework", "fw", null, "app.cfg");
                JObject firmware = download.Add("firmware", "fwNew", null, "fwNew.bin");
                if (broken == "no source folder")
                    Directory.Delete(download.Source, true);
                else if (broken == "size differs")
                    firmware["size"] = (long)firmware["size"] + 1;
                else if (broken == "phonetips without resource")
                    download.Add("phonetips", "tips1", null, "tips1.html");
                else if (broken == "no framework zip")
                    File.Delete(Path.Combine(download.Source, "framework/fw.zip"));
                else
                    firmware["readableid"] = broken;

                Assert.Equal(exitCode, download.Deploy());
                // Every case still gets past the download check, so the failure comes from
                // checking the staged items.
                Assert.Contains("download already complete", hydra.Output);
                // On failure the ini keeps status=12, app.cfg is not copied and no history is
                // written.
                Assert.Contains("status=12", File.ReadAllText(hydra["FDAutoUpdate.ini"]));
                Assert.False(File.Exists(hydra["app.cfg"]));
                Assert.False(File.Exists(hydra["FDAutoUpdaterHistory.txt"]));
            }
        }
    }
}
