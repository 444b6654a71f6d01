/*
 * Builds the dl folder of a finished download and runs the program on it. Add zips files into
 * DownloadTemp and appends an entry to Sync; Delete sets a package's deletelist; Deploy writes
 * Sync to SyncStatus.json and starts the launcher. Entries returned by Add can be edited before
 * Deploy.
 */
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace HydraDeploy.Tests
{
    // A finished download as the auto-updater leaves it: <Home>/dl/DownloadTemp/<package>/<id>.zip and
    // <Home>/dl/SyncStatus.json, beside an installed product in <Home> (FDAutoUpdate.ini with status=12).
    public class Download
    {
        private readonly Launcher hydra;
        /// <summary>
        /// Keyed by package name; each value holds filelist and, when set, deletelist and version.
        /// </summary>
        public readonly JObject Sync = new JObject();

        public Download(Launcher hydra)
        {
            this.hydra = hydra;
            // Each new Download resets the ini to status 12, so it must be built before the run it
            // prepares.
            hydra.WriteIni("12");
            Directory.CreateDirectory(Source);
        }

        public string Source
        {
            get { return hydra["dl/DownloadTemp"]; }
        }

        // a zip holding each file, given as "path" (its text is its path) or "path=text"; the item is added to the
        // package's filelist
        public JObject Add(string package, string id, bool? disabled, params string[] files)
        {
            // The staging folder is kept for the Launcher's lifetime, so files from an earlier Add
            // of the same package and id stay in the new zip.
            string staging = hydra["zips/" + package + "/" + id];
            Directory.CreateDirectory(staging);
            foreach (string file in files)
            {
                // The limit of 2 splits only at the first '=', so the '=' in the icss XML stays in
                // the text; "app.cfg" has no '=', so its text is "app.cfg".
                string[] pathAndText = file.Split(new[] { '=' }, 2);
                string path = Path.Combine(staging, pathAndText[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, pathAndText[pathAndText.Length - 1]);
            }
            string zip = Path.Combine(Source, package, id + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            // ZipFile.CreateFromDirectory throws if the zip already exists, so each package and id
            // can be added once per Download.
            ZipFile.CreateFromDirectory(staging, zip);

            // Size is the real zip length; the "size differs" case raises it by one.
            var item = new JObject(new JProperty("readableid", id), new JProperty("url", "http://updates/" + package + "/" + id + ".zip"),
                new JProperty("checksum", "sum-" + id), new JProperty("size", new FileInfo(zip).Length));
            // With null, no disabled property is written at all.
            if (disabled.HasValue)
                item["disabled"] = disabled.Value;
            Package(package)["filelist"].Value<JArray>().Add(item);
            return item;
        }

        public void Delete(string package, params string[] ids)
        {
            Package(package)["deletelist"] = new JArray(ids);
        }

        public JObject Package(string package)
        {
            // A new package gets only an empty filelist; deletelist appears only after Delete.
            if (Sync[package] == null)
                Sync[package] = new JObject(new JProperty("filelist", new JArray()));
            return (JObject)Sync[package];
        }

        public int Deploy()
        {
            File.WriteAllText(hydra["dl/SyncStatus.json"], Sync.ToString());
            // The trace log goes into the home folder so the test can read it.
            return hydra.Run("-dotask", "-projectName=Hydra", "-source=" + Source, "-log=" + hydra["trace.log"]);
        }
    }
}
