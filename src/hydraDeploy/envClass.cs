/*
 * Deploys packages listed in a sync status file from a download folder into an install folder.
 * Paths come from parameters saved through saveParameters, with fixed fallbacks beside the running
 * executable or under APSTHOME. A typical pass is envCheck (which fills the static path fields),
 * prepareServerSyncStatus (which turns SyncStatus.json into an XmlDocument), checkDownloadFiles,
 * and then prepareDeploy and the per-package methods that unzip, copy, delete, install drivers and
 * write settings. Those steps also record deployDeploy history, update an icss XmlDocument and
 * write config.ini. Each step returns a Program.ERROR_CODE instead of throwing; exceptions are
 * logged and mapped to a step-specific code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Xml;

namespace hydraDeploy
{
    internal class envClass
    {
        /// <summary>
        /// Zero or either of these two codes counts as a successful uninstall in process_driver. A
        /// driver that is not installed, or one that needs a restart, therefore still lets its
        /// folder be removed.
        /// </summary>
        private const int MSI_UNKNOWN_PRODUCT = 1605;
        private const int MSI_REBOOT_REQUIRED = 3010;

        /// <summary>
        /// Created on the first getInstance call and shared afterwards, so every caller reads the
        /// same parameter dictionary.
        /// </summary>
        private static envClass _this = null;
        /// <summary>
        /// Holds the parameters merged in by saveParameters. The getters look up the lower-case
        /// keys source, target, clientstatus, syncstatus and projectname, and each missing key
        /// falls back to a default.
        /// </summary>
        private Dictionary<string, string> args = null;
        /// <summary>
        /// These four statics start as empty strings and are only filled by envCheck. prepareICSS
        /// and the firmware, prl and phonedll delete lists read projectPath, so envCheck has to run
        /// before them or they work relative to an empty path.
        /// </summary>
        public static string projectPath = string.Empty;
        public static string apstHome = string.Empty;
        public static string sourcePath = string.Empty;
        public static string syncjsonPath = string.Empty;

        /// <summary>
        /// Builds the instance lazily on the first call and returns that same object on every later
        /// call.
        /// </summary>
        public static envClass getInstance()
        {
            if (_this == null)
                _this = new envClass();

            return _this;
        }


        private envClass()
        {
            args = new Dictionary<string, string>();
        }

        /// <summary>
        /// Merges each key into the shared dictionary and overwrites any existing value, so passing
        /// source=B after source=A leaves B. StringDictionary returns its keys in lower case, which
        /// matches the lower-case names the getters below look up.
        /// </summary>
        public void saveParameters( System.Collections.Specialized.StringDictionary args )
        {
            foreach(String key in args.Keys )
            {
                if(this.args.ContainsKey(key))
                {
                    this.args[key] = args[key];
                }
                else
                {
                    this.args.Add(key, args[key]);
                }
            }
        }

        /// <summary>
        /// Returns APSTHOME combined with the history file name. When the variable is unset,
        /// getAPSTHome returns null and Path.Combine throws ArgumentNullException.
        /// </summary>
        public String getUpdateHistory()
        {
            return Path.Combine(getAPSTHome(), "FDAutoUpdaterHistory.txt");
        }

        /// <summary>
        /// Unlike the update history, the deploy history file sits in the folder held by
        /// Program.exePath, not under APSTHOME.
        /// </summary>
        public String getdeployHistory()
        {

            return Path.Combine(Program.exePath, "deployHistory.txt");
        }
        
        /// <summary>
        /// Returns the raw environment variable, which is null when it is unset, and logs it on
        /// every call. The getters that fall back to it repeat that log line.
        /// </summary>
        public String getAPSTHome()
        {
            string path = Environment.GetEnvironmentVariable("APSTHOME");
            LogRecord.LogRec("root path is " + path);
            return path;
        }

        /// <summary>
        /// Uses the source parameter as given. Without it the default is a DownloadTemp folder
        /// beside the running executable, for example C:\tool\hydra.exe gives C:\tool\DownloadTemp.
        /// </summary>
        public String getSourceDir()
        {
            string sourcedir = string.Empty;

            if (args.ContainsKey("source"))
                sourcedir = args["source"];
            else
                sourcedir = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "DownloadTemp");

            LogRecord.LogRec("source path is " + sourcedir);
            return sourcedir;
        }

        /// <summary>
        /// Places DeployTemp beside the source folder, not inside it: source D:\sync\DownloadTemp
        /// gives D:\sync\DeployTemp. A source with a trailing backslash, such as
        /// D:\sync\DownloadTemp\, has GetDirectoryName return D:\sync\DownloadTemp, so the result
        /// becomes D:\sync\DownloadTemp\DeployTemp.
        /// </summary>
        public String getDeployTempDir()
        {
            string deployTempDir = string.Empty;

            if (args.ContainsKey("source"))
            {
                deployTempDir = Path.Combine(Path.GetDirectoryName(args["source"]), "DeployTemp");
            }
            else
                deployTempDir = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "DeployTemp");


            LogRecord.LogRec("Deploy Temp path is " + deployTempDir);

            return deployTempDir;
        }

        /// <summary>
        /// Falls back to APSTHOME, so with no target parameter and no variable the result is null.
        /// envCheck reports that case as a missing APST home.
        /// </summary>
        public String getTargetDir()
        {
            string targetdir = string.Empty;

            if (args.ContainsKey("target"))
                targetdir = args["target"];
            else
                targetdir = getAPSTHome();

            LogRecord.LogRec("Deploy target path is " + targetdir);

            return targetdir;
        }

        /// <summary>
        /// Defaults to ClientStatus.json inside the target folder, so it follows whatever
        /// getTargetDir resolves, including a null target, which makes Path.Combine throw.
        /// </summary>
        public String getClientStatus()
        {
            string clientStatusJson = string.Empty;

            if (args.ContainsKey("clientstatus"))
                clientStatusJson = args["clientstatus"];
            else
                clientStatusJson = Path.Combine(getTargetDir(), "ClientStatus.json");

            LogRecord.LogRec("clientStatusJson path is " + clientStatusJson);

            return clientStatusJson;
        }

        /// <summary>
        /// Defaults to SyncStatus.json in the parent of the source folder: source
        /// D:\sync\DownloadTemp gives D:\sync\SyncStatus.json. The same trailing-backslash rule as
        /// in getDeployTempDir applies to that parent.
        /// </summary>
        public String getSyncStatus()
        {
            string serverStatusJson = string.Empty;

            if (args.ContainsKey("syncstatus"))
                serverStatusJson = args["syncstatus"];
            else
                serverStatusJson = Path.Combine(Path.GetDirectoryName(getSourceDir()), "SyncStatus.json");

            LogRecord.LogRec("ServerStatusJson path is " + serverStatusJson);

            return serverStatusJson;
        }

        /// <summary>
        /// Returns an empty string when no projectname was given. prepareDeploy_Framework combines
        /// this with the target folder, so an empty name unzips the framework straight into the
        /// target root.
        /// </summary>
        public String getProjectName()
        {
            string projectname = string.Empty;

            if (args.ContainsKey("projectname"))
            {
                projectname = args["projectname"];
            }

            LogRecord.LogRec("Project name is " + projectname);

            return projectname;
        }


        /// <summary>
        /// Extracts one archive with 7z.exe and returns its exit code. It returns -1 when 7z.exe is
        /// absent or anything throws, so callers treat only 0 as success.
        /// </summary>
        private int unzip(String zipfile, String targetDir)
        {
            int returnCode = 0;
            try
            {
                LogRecord.LogRec("unzip file ++ " + zipfile);
                // 7z.exe is expected in the same folder as the running executable, not on the
                // PATH.
                string exefile = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "7z.exe");
                if (File.Exists(exefile))
                {

                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = exefile;
                        p.StartInfo.CreateNoWindow = true;
                        // The 7-Zip switches mean: x extracts with stored folder paths, -o sets
                        // the output folder, -aoa overwrites existing files without asking, and -r
                        // recurses. For example, a.zip and C:\t\fw give x "a.zip" -o"C:\t\fw" -aoa
                        // -r.
                        p.StartInfo.Arguments = String.Format("x \"{0}\" -o\"{1}\" -aoa -r", zipfile, targetDir);
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.UseShellExecute = false;

                        p.Start();

                        // Standard output is read to its end before WaitForExit. A child that
                        // fills the redirected pipe would otherwise block while this process waits
                        // for it to exit. Each output line goes to the log.
                        while (!p.StandardOutput.EndOfStream)
                        {
                            String line = p.StandardOutput.ReadLine();
                            LogRecord.LogRec(line);

                        }

                        p.WaitForExit();               
                        returnCode = p.ExitCode;
                    }
            
                }
                else
                {
                    LogRecord.LogRec("missing 7z.exe");
                    returnCode = -1;
                }

                // The extracted files are only counted after a zero exit code.
                if (returnCode == 0)
                {
                    FileHandle.CountFiles(targetDir);
                }
            }
            catch (System.Exception e)
            {
                // Failure to start the process, or any other exception, is logged with the archive
                // name and reported as -1.
                LogRecord.LogRec(String.Format("unzip {0} exception {1}", zipfile, e.ToString()));
                returnCode = -1;
            }

            LogRecord.LogRec(String.Format("unzip file -- return code={0} \n", returnCode));
            return returnCode;
        }


        /// <summary>
        /// Runs an executable with a hidden window and waits at most timeout milliseconds, 300000
        /// (five minutes) by default. It returns the process exit code, or -1 when the file does
        /// not exist, the wait times out or an exception occurs.
        /// </summary>
        public int runexe(string exePath, string para, int timeout = 300000)
        {
            int returnCode = -1;
            try
            {
               if( File.Exists(exePath) )
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = exePath;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.Arguments = para;
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                        p.Start();
                        // WaitForExit(timeout) returns false when the limit passes. The exit code
                        // is only read after a real exit.
                        if (p.WaitForExit(timeout))
                            returnCode = p.ExitCode;
                        else
                        {
                            LogRecord.LogRec(String.Format("runexe {0} timeout, kill it", exePath));
                            // After the process is killed, returnCode stays at -1, so a timeout
                            // looks the same to callers as a missing executable.
                            p.Kill();
                        }
                    }
                }
            }
            catch(System.Exception e)
            {
                LogRecord.LogRec(String.Format("runexe {0} exception {1}", exePath, e.ToString()));
            }

            return returnCode;
        }


        /// <summary>
        /// Returns true only when path resolves strictly below baseDir, comparing full paths
        /// without case. With base C:\t\fw, the path C:\t\fw\h1 passes, while C:\t\fw\..\x resolves
        /// to C:\t\x and fails. C:\t\fwx also fails, and so does C:\t\fw itself, because the base
        /// is compared with a trailing separator.
        /// </summary>
        private static bool isWithinFolder(string baseDir, string path)
        {
            // Both slash kinds are trimmed and exactly one separator is appended. Base C:\t\fw\
            // and base C:\t\fw then give the same prefix, and a sibling such as C:\t\fwx cannot
            // match by prefix alone.
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Runs fdEnvCheckAcorn.exe from the hydra folder under APSTHOME with -createGolden and the
        /// quoted source path. It allows up to 7200000 ms, which is two hours, and returns runexe's
        /// code, or -1 if building the command throws (for instance when APSTHOME is unset).
        /// </summary>
        public int generateGoldenjson(string sourcePath)
        {
            int returnCode = -1;
            try
            {
                string exe = Path.Combine(Environment.GetEnvironmentVariable("APSTHOME"), "hydra\\fdEnvCheckAcorn.exe");
                // Embedded double quotes are removed so the path cannot close the quoted argument
                // early; a null path becomes an empty argument.
                string escapedPath = (sourcePath ?? string.Empty).Replace("\"", string.Empty);
                // Trailing backslashes are doubled because, under Windows command-line parsing,
                // backslashes before a quote escape it. C:\src\ becomes C:\src\\, so the final
                // "\\"" yields one literal backslash and a closing quote, and no trailing \"
                // remains to swallow the closing quote.
                int trailingSlashes = escapedPath.Length - escapedPath.TrimEnd('\\').Length;
                escapedPath += new string('\\', trailingSlashes);
                String cmd = String.Format("-createGolden -sourcepath=\"{0}\"", escapedPath);
                returnCode = runexe(exe, cmd, 7200000);
            }catch (System.Exception e)
            {
                LogRecord.LogRec("generateGoldenjson exception " + e.ToString());
            }

            return returnCode;
        }

        /*
         * using for envCheck when sync
         * 1. APSTHome check
         * 2. source files check
         * 3. sync sastus exists
        */


        public Program.ERROR_CODE envCheck()
        {
            // Resolves the four shared paths and checks them in a fixed order: APSTHOME folder,
            // source folder, then the sync status file. Only the first failure is reported, and
            // projectPath is stored but not checked.
            LogRecord.LogRec("envCheck ++");
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;
            try
            {
                // These assignments are what later methods rely on, so they happen before any
                // check. They are kept even when a check below fails.
                apstHome = getAPSTHome();
                sourcePath = getSourceDir();
                syncjsonPath = getSyncStatus();
                projectPath = getTargetDir();


                // Each check runs only while ret is still NO_ERROR. A missing APSTHOME therefore
                // hides a missing source folder, and Directory.Exists(null) simply returns false.
                if (ret == Program.ERROR_CODE.NO_ERROR)
                    if (!Directory.Exists(apstHome))
                        ret = Program.ERROR_CODE.ERROR_MISSING_APST_HOME;

                if (ret == Program.ERROR_CODE.NO_ERROR)
                    if (!Directory.Exists(sourcePath))
                        ret = Program.ERROR_CODE.ERROR_MISSING_SOURCE_FOLDER;


                if (ret == Program.ERROR_CODE.NO_ERROR)
                    if (!File.Exists(syncjsonPath))
                        ret = Program.ERROR_CODE.ERROR_MISSING_SYNC_STATUS;
            }
            catch (System.Exception e)
            {
                // An exception from a getter, for example Path.Combine on a null APSTHOME, is
                // reported as ERROR_EXCEPTION instead of a specific missing-item code.
                ret = Program.ERROR_CODE.ERROR_EXCEPTION;
                LogRecord.LogRec("envCheck exception " + e.ToString());
            }
            LogRecord.LogRec(String.Format( "envCheck --{0}\n", ret.ToString()));
            return ret;

        }
        /*
         * prepare icss.xml in which using to add RMS new added items and merge to original icss.
         * If empty frame work icss,creat one from null
         */
        public XmlDocument prepareICSS()
        {
            // Returns the project's icss.xml loaded into memory, or a new skeleton document when
            // the file does not exist. It returns null if loading throws, so callers must test for
            // null before passing it to prepareDeploy_DLL.
            XmlDocument rmsdoc = null;
            try
            {
                LogRecord.LogRec("prepareICSS ++");
                rmsdoc = new XmlDocument();
                // Reads the static projectPath, so envCheck must already have run. With an empty
                // projectPath this resolves to icss.xml relative to the current directory.
                String projectIcss = Path.Combine(projectPath, "icss.xml");
                if (File.Exists(projectIcss))
                {
                    LogRecord.LogRec("Source icss is : " + projectIcss );
                    rmsdoc.Load(projectIcss);
                }
                else
                {
                    //create ISS;
                    rmsdoc.CreateXmlDeclaration("1.0", "utf-8", "");
                    // The skeleton is an rms root holding FRAMEWORK, which holds an empty VERSION.
                    // prepareDeploy_DLL later appends manufacturer elements directly under this
                    // root.
                    XmlNode rms = rmsdoc.CreateNode(XmlNodeType.Element, "rms", null);
                    rmsdoc.AppendChild(rms);
                    XmlNode framework = rmsdoc.CreateNode(XmlNodeType.Element, "FRAMEWORK", null);
                    rms.AppendChild(framework);
                    XmlNode version = rmsdoc.CreateNode(XmlNodeType.Element, "VERSION", null);
                    framework.AppendChild(version);
                }
                

            }
            catch (System.Exception e)
            {
                // A malformed icss.xml ends up here, and null is returned.
                LogRecord.LogRec("prepareICSS exception " + e.ToString());
                rmsdoc = null;
            }
            LogRecord.LogRec("prepareICSS --\n");
            return rmsdoc;
        }


        /*
         * Local client sync staus
         */
        public XmlDocument prepareClientSyncStatus()
        {
            // Loads ClientSyncStatus.xml from the target folder, or builds a document whose only
            // element is an empty clientsyncstatus root.
            XmlDocument css = null;


            try
            {
                css = new XmlDocument();

                // Uses getTargetDir directly rather than the static projectPath, so it does not
                // depend on envCheck having run.
                String clientSyncStatus = Path.Combine(getTargetDir(), "ClientSyncStatus.xml");
                if(File.Exists(clientSyncStatus))
                {
                    css.Load(clientSyncStatus);
                }
                else
                {
                    css.CreateXmlDeclaration("1.0", "utf-8", "");
                    XmlNode nroot = css.CreateNode(XmlNodeType.Element, "clientsyncstatus", null);
                    css.AppendChild(nroot);
                }
            }
            catch (System.Exception)
            {
                // Any failure, including a malformed file, returns null without a log entry.
                css = null;
            }

            return css;
        }

        public XmlDocument prepareServerSyncStatus()
        {
            // Converts the SyncStatus.json found by getSyncStatus into a serversyncstatus XML
            // tree. It also saves a copy as serverSyncStatus.xml in the Program.exePath folder and
            // returns the document, or null on any failure.
            XmlDocument spp = null;

            try
            {
                LogRecord.LogRec("prepareServerSyncStatus ++");
                spp = new XmlDocument();
                spp.CreateXmlDeclaration("1.0", "utf-8", "");
                XmlNode rootNode = spp.CreateNode(XmlNodeType.Element, "serversyncstatus", null);
                spp.AppendChild(rootNode);


                // The cast requires the JSON root to be an object; an array or any other root
                // throws and the method returns null.
                JObject syncjson = (JObject)JsonConvert.DeserializeObject(File.ReadAllText(getSyncStatus()));
                // Each top-level property becomes one element named after it. For example,
                // {"firmware":{"version":"2","filelist":[{"readableid":"h1","url":"f/a.zip"}],"deletelist":["old"]}}
                // yields firmware holding version 2, a filelist with one item (readableid h1, url
                // f/a.zip), and a deletelist whose item text is old. A property name that is not a
                // valid XML name throws.
                foreach( JProperty j in syncjson.Children() )
                {
                    string name = j.Name;
                    XmlNode n = spp.CreateNode(XmlNodeType.Element, name, null);
                    rootNode.AppendChild(n);

                    // A property whose value is not an object still gets an empty element. Because
                    // that element has no children, later steps treat it as having nothing to
                    // deploy.
                    JObject obj = j.Value as JObject;
                    if(obj != null )
                    {                        
                        if(obj["version"] != null)
                        {
                            XmlNode nodeVer = spp.CreateNode(XmlNodeType.Element, "version", "");
                            nodeVer.InnerText = (String)obj["version"];
                            n.AppendChild(nodeVer);
                        }
                        JArray ja = obj["filelist"] as JArray;
                        if (ja != null )  // The first level is filelist
                        {
                            XmlNode nfilelist = spp.CreateNode(XmlNodeType.Element, "filelist", "");
                            n.AppendChild(nfilelist);
                            // Every filelist entry must be an object whose values deserialize to
                            // strings. Each key becomes a child element of item, in the JSON
                            // order, and a non-object entry throws.
                            foreach (JObject jb in ja)
                            {
                                XmlNode xnitem = spp.CreateNode(XmlNodeType.Element, "item", null);
                                Dictionary<string, String> dic = JsonConvert.DeserializeObject<Dictionary<string, String>>(jb.ToString());
                                foreach(String key in dic.Keys )
                                {
                                    XmlNode nk = spp.CreateNode(XmlNodeType.Element, key, null);
                                    nk.InnerText = dic[key];
                                    xnitem.AppendChild(nk);
                                }
                                nfilelist.AppendChild(xnitem);
                            }
                        }
                        JArray ja2 = obj["deletelist"] as JArray;
                        if (ja2 != null)  // The first level is deletelist,normally only firmware or prl will hava delete list
                        {
                            XmlNode ndeletelist = spp.CreateNode(XmlNodeType.Element, "deletelist", "");
                            n.AppendChild(ndeletelist);
                            // Delete list entries are taken as plain strings and stored as item
                            // text. These items have no url child, which checkDownloadFiles relies
                            // on to skip them.
                            foreach (String f in ja2)
                            {
                                XmlNode xnitem = spp.CreateNode(XmlNodeType.Element, "item", null);
                                xnitem.InnerText = f;                      
                                ndeletelist.AppendChild(xnitem);
                            }
                        }

                    }
       
                }

                // The XML is saved next to the executable before it is returned. A failed save
                // discards the whole result as null.
                spp.Save(Path.Combine(Program.exePath, "serverSyncStatus.xml"));

            }
            catch (System.Exception e)
            {
                spp = null;
                LogRecord.LogRec("prepareServerSyncStatus exception " + e.ToString());
       

            }

            LogRecord.LogRec("prepareServerSyncStatus --");
            return spp;

        }


        public Program.ERROR_CODE checkDownloadFiles(XmlDocument sss, String downloadDir)
        {
            // Checks downloaded files against the sizes in the server sync status XML. It stops at
            // the first mismatch with ERROR_MISSING_DOWNLOADED_FILES, and a null document or one
            // without a root gives the same code.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;
            LogRecord.LogRec("checkDownloadFiles ++");
            if (sss != null && sss.DocumentElement != null )
            {
                try
                {                      
                    // //item matches both filelist items and deletelist items. Deletelist items
                    // have no url, so their localFile stays empty, File.Exists("") is false, and
                    // they pass unchecked.
                    XmlNodeList nodeList = sss.SelectNodes("//item");
                    foreach(XmlNode item in nodeList  )
                    {
                        // The package name is the item's grandparent: item sits under filelist,
                        // which sits under the package element such as firmware.
                        string package = item.ParentNode.ParentNode.Name;

                        if(!String.IsNullOrEmpty( package))
                        {
                            string localFile = "";

                            // The expected local copy is downloadDir\package\ followed by the file
                            // name of the url. A url of f/a.zip in package firmware maps to
                            // downloadDir\firmware\a.zip.
                            if (item.SelectSingleNode("url") != null)
                            {
                                localFile = item.SelectSingleNode("url").InnerText;

                                localFile = Path.Combine(downloadDir, package, Path.GetFileName(localFile));
                            }

                            // Check disabled 
                            if (package.Equals("phonedll") || package.Equals("driver"))
                            {
                                // For phonedll and driver, an item without a disabled element is
                                // not checked at all. An item is only checked when disabled reads
                                // false in any letter case; any other value is logged and skipped.
                                if (item.SelectSingleNode("disabled") != null)
                                {
                                    string disabled = item.SelectSingleNode("disabled").InnerText;

                                    if (!"false".Equals(disabled.ToLower()))
                                    {
                                        LogRecord.LogRec("The file is disabled,skip check: " + localFile);
                                        continue;

                                    }
                                    else
                                    {
                                        // Only a file that exists is compared. An absent file is
                                        // passed over here, unlike in the JSON overload, which
                                        // reports it.
                                        if(File.Exists(localFile))
                                        {         
                                            FileInfo localFi = new FileInfo(localFile);

                                            if (item.SelectSingleNode("size") != null)
                                            {
                                                long filesize;
                                                // A size that does not parse as a 64-bit integer
                                                // skips the comparison. For example, size 1024 with
                                                // a 1000-byte file fails, while size abc passes.
                                                if(Int64.TryParse(item.SelectSingleNode("size").InnerText, out filesize))
                                                {
                                                    if (filesize != localFi.Length)
                                                    {
                                                        LogRecord.LogRec("The file is deleted by unknown reason: " + localFile);
                                                        ret = Program.ERROR_CODE.ERROR_MISSING_DOWNLOADED_FILES;
                                                        break;
                                                    }
                                                }
                                            }
                                         
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Packages other than phonedll and driver are size-checked without
                                // looking at disabled, under the same rules: an existing file must
                                // match a parsable size.
                                if (File.Exists(localFile))
                                {
                                    FileInfo localFi = new FileInfo(localFile);

                                    if (item.SelectSingleNode("size") != null)
                                    {
                                        long filesize;
                                        if (Int64.TryParse(item.SelectSingleNode("size").InnerText, out filesize))
                                        {
                                            if (filesize != localFi.Length)
                                            {
                                                LogRecord.LogRec("The file is deleted by unknown reason: " + localFile);
                                                ret = Program.ERROR_CODE.ERROR_MISSING_DOWNLOADED_FILES;
                                                break;
                                            }
                                        }
                                    }

                                }
                            }        
                        }                        
                    }
                }
                catch (System.Exception e)
                {
                    LogRecord.LogRec("checkDownloadFiles exception " + e.ToString());
                    // Any exception, such as an item whose grandparent is missing, also reports
                    // the downloads as missing.
                    ret = Program.ERROR_CODE.ERROR_MISSING_DOWNLOADED_FILES;
                }
            }
            else
                ret = Program.ERROR_CODE.ERROR_MISSING_DOWNLOADED_FILES;


            LogRecord.LogRec("checkDownloadFiles --\n");

            return ret;
        }

        public Program.ERROR_CODE checkDownloadFiles(string syncStatusJson, string downloadDir)
        {
            // Checks downloads straight from the sync status JSON. Unlike the XML overload, a
            // missing file counts as an error, and the loop keeps going after a failure, so the
            // result is an error if any item failed.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;

            // A missing JSON file or download folder fails at once without reading anything.
            if (File.Exists(syncStatusJson) && Directory.Exists(downloadDir))
            {
                try
                {
                    JObject syncjson = (JObject)JsonConvert.DeserializeObject(File.ReadAllText(syncStatusJson));

                    foreach (JProperty j in syncjson.Children())
                    {

                        string name = j.Name;

                        JObject obj = j.Value as JObject;
                        if (obj != null)
                        {
                            // A package object without a filelist array is treated as an empty
                            // list.
                            JArray ja = obj["filelist"] as JArray ?? new JArray();

                            foreach (JObject jb in ja)
                            {
                                string sourceFile = string.Empty;
                                // The expected file name is the item's file value. Failing that,
                                // it is the file name of url, but only when readableid is present;
                                // an item with neither yields an empty name and is skipped.
                                if (jb["file"] != null)
                                    sourceFile = (string)jb["file"];
                                else
                                {
                                    if (jb["readableid"] != null)
                                    {
                                        string url = (string)jb["url"];
                                        if (!String.IsNullOrEmpty(url))
                                        {
                                            sourceFile = Path.GetFileName(url);
                                        }
                                    }
                                }

                                if (!String.IsNullOrEmpty(sourceFile))
                                {
                                    // A missing size counts as 0, so any existing file with
                                    // content fails. The int conversion throws for values that do
                                    // not fit or do not convert, and the catch turns that into a
                                    // failure.
                                    int fileSize = jb["size"] != null ? (int)jb["size"] : 0;



                                    string local = Path.Combine(downloadDir, name, sourceFile);
                                    if (File.Exists(local))
                                    {
                                        long size = new FileInfo(local).Length;
                                        // The expected path is downloadDir\package\file, for
                                        // example downloadDir\prl\p1.zip. A size of 500 against a
                                        // 499-byte file marks the result as failed and the loop
                                        // continues.
                                        if (fileSize != size)
                                        {
                                            ret = Program.ERROR_CODE.ERROR_MISSING_DOWNLOADED_FILES;
                                        }
                                    }
                                    else
                                        ret = Program.ERROR_CODE.ERROR_MISSING_DOWNLOADED_FILES;
                                }


                            }
                        }
                    }
                }
                catch (System.Exception)
                {
                    // A malformed JSON file or a non-object filelist entry makes the whole check
                    // fail.
                    ret = Program.ERROR_CODE.ERROR_MISSING_DOWNLOADED_FILES;
                }
            }
            else
                ret = Program.ERROR_CODE.ERROR_MISSING_DOWNLOADED_FILES;

            return ret;
        }


        public Program.ERROR_CODE prepareDeploy(String sourceDir, String targetDir, XmlDocument sss)
        {
            // Unzips the framework first and, only if that succeeds, unzips every other package in
            // document order. It stops at the first package that fails and returns that package's
            // code.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;

            // Process framework first
            ret = prepareDeploy_Framework(sourceDir, targetDir, sss);

            if (ret == Program.ERROR_CODE.NO_ERROR)
            {
                // sss must not be null here: the framework step quietly returns NO_ERROR for a
                // null document, and the loop then reads its DocumentElement.
                foreach (XmlNode x in sss.DocumentElement.ChildNodes)
                {
                    // The framework is skipped by name without regard to case because it was
                    // already handled above. Empty package elements are skipped because they have
                    // nothing to unzip.
                    if (x.HasChildNodes && string.Compare(x.Name, "framework", true) != 0)
                    {
                        ret = prepareDeploy_package(x.Name, sourceDir, targetDir, sss);
                        if (ret != Program.ERROR_CODE.NO_ERROR)
                            break;
                    }

                }

            }

            return ret;
        }

        /*
         * Unzip the package files into the target folder
         */
        private Program.ERROR_CODE prepareDeploy_package(String pkgname, String sourceDir, String targetDir, XmlDocument sss)
        {
            // Unzips each enabled filelist item of one package from sourceDir\pkg\(url file name)
            // into its own folder targetDir\pkg\readableid. It stops at the first invalid name,
            // failed unzip or missing archive.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;
            LogRecord.LogRec(String.Format("prepareDeploy_package {0} ++", pkgname));

            // When either folder is missing or sss is null, nothing is done, nothing is logged as
            // an error, and NO_ERROR is returned.
            if (Directory.Exists(sourceDir) && Directory.Exists(targetDir) && sss != null)
            {
                try
                {
                    // The package name is used directly as an XPath step under serversyncstatus,
                    // so it must be a valid element name, which the JSON-to-XML conversion already
                    // requires.
                    XmlNode node = sss.SelectSingleNode(String.Format("/serversyncstatus/{0}", pkgname));
                    if (node != null && node.HasChildNodes)
                    {
                        XmlNode nlist = node.SelectSingleNode("./filelist");

                        if (nlist != null && nlist.HasChildNodes)
                        {
                            foreach (XmlNode item in nlist.ChildNodes)
                            {
                                // Items lacking either readableid or url are passed over without
                                // error, for example a settings item that holds only a key
                                // element.
                                if (item.SelectSingleNode("./readableid") != null && item.SelectSingleNode("./url") != null)
                                {

                                    // For pkgname prl with url f/p1.zip and readableid P1, the
                                    // archive is sourceDir\prl\p1.zip and the destination folder
                                    // is targetDir\prl\P1.
                                    String sourcefile = Path.Combine(sourceDir, pkgname, Path.GetFileName(item.SelectSingleNode("./url").InnerText));
                                    string targetfile = Path.Combine(targetDir, pkgname, item.SelectSingleNode("./readableid").InnerText);
                                    // A readableid that resolves outside targetDir\pkg, such as
                                    // ..\x, fails the whole package with ERROR_PREDEPLOY_PACKAGE
                                    // before anything is extracted for that item.
                                    if (!isWithinFolder(Path.Combine(targetDir, pkgname), targetfile))
                                    {
                                        LogRecord.LogRec("invalid item name : " + item.SelectSingleNode("./readableid").InnerText);
                                        ret = Program.ERROR_CODE.ERROR_PREDEPLOY_PACKAGE;
                                        break;
                                    }
                                    // Only phonedll and driver honour the disabled flag here;
                                    // other packages are always unzipped.
                                    if (pkgname.Equals("phonedll") || pkgname.Equals("driver"))
                                    {
                                        String disabledStr = item.SelectSingleNode("./disabled") == null ? "" : item.SelectSingleNode("./disabled").InnerText;


                                        // Here an empty or absent disabled value means enabled,
                                        // and any non-empty value other than false (in any case)
                                        // means disabled. Both "" and False unzip, while true or 1
                                        // skip.
                                        if (!String.IsNullOrWhiteSpace(disabledStr))
                                        {
                                            if (!"false".Equals(disabledStr.ToLower()))
                                            {
                                                LogRecord.LogRec(String.Format("This item is disabled no file download,so skip unzip: {0}",
                                                    item.SelectSingleNode("./readableid").InnerText));
                                                continue;
                                            }
                                        }

                                    }

                                    // A missing archive stops the package with
                                    // ERROR_MISSING_DOWNLOADED_FILES. A non-zero 7z result stops
                                    // it with ERROR_UNZIP.
                                    if (File.Exists(sourcefile))
                                    {
                                        LogRecord.LogRec("unzip to " + targetfile);
                                        int unzipret = unzip(sourcefile, targetfile);
                                        if (unzipret != 0)
                                        {
                                            ret = Program.ERROR_CODE.ERROR_UNZIP;
                                            LogRecord.LogRec("unzip file is failed : " + sourcefile);
                                            break;
                                        }

                                    }
                                    else
                                    {
                                        LogRecord.LogRec("unzip file is missing : " + sourcefile);
                                        ret = Program.ERROR_CODE.ERROR_MISSING_DOWNLOADED_FILES;
                                        break;
                                    }

                                }
                            }
                        }
                        else
                        {
                            LogRecord.LogRec("prepareDeploy_package No package need prepare: " + pkgname);
                        }

                    }
                    else
                    {
                        LogRecord.LogRec("prepareDeploy_package No package contained: " + pkgname);
                    }
                }
                catch (System.Exception e)
                {
                    LogRecord.LogRec("prepareDeploy_package exception " + e.ToString());
                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_PACKAGE;


                }



            }

            LogRecord.LogRec(String.Format("prepareDeploy_package {0} --\n", pkgname));
            return ret;
        }

        private Program.ERROR_CODE prepareDeploy_Framework(String sourceDir, String targetDir, XmlDocument sss)
        {
            // Unzips the single framework archive into targetDir\projectName and records the
            // version in the deploy history. If the folders are missing, sss is null or there is
            // no framework element, it returns NO_ERROR without doing anything.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;
            LogRecord.LogRec("prepareDeploy_Framework ++");
            if (Directory.Exists(sourceDir) && Directory.Exists(targetDir) && sss != null)
            {
                try
                {
                    XmlNode framework = sss.SelectSingleNode("/serversyncstatus/framework");
                    if (framework != null && framework.HasChildNodes)
                    {
                        // The version is used only for the history entry; a missing version
                        // records version= with nothing after it.
                        String version = framework.SelectSingleNode("./version") != null ? framework.SelectSingleNode("./version").InnerText : "";

                        XmlNode nfilelist = framework.SelectSingleNode("./filelist");
                        if (nfilelist != null && nfilelist.HasChildNodes)
                        {
                            // The project name comes from the saved parameters. An empty name
                            // makes deployDir equal to targetDir.
                            String projectName = getProjectName();

                            // SelectSingleNode returns only the first item's url, so just one
                            // archive is deployed even if the filelist holds several. A filelist
                            // with no url child does nothing and returns NO_ERROR.
                            if (nfilelist.SelectSingleNode("./item/url") != null)
                            {
                                String fwzipsourcefile = Path.Combine(sourceDir, "framework", Path.GetFileName(nfilelist.SelectSingleNode("./item/url").InnerText));
                                // The framework is extracted into the project folder itself, not
                                // into a subfolder named after the package as
                                // prepareDeploy_package does.
                                String deployDir = Path.Combine(targetDir, projectName);
                                if (File.Exists(fwzipsourcefile))
                                {
                                    LogRecord.LogRec("unzip to :" + deployDir);
                                    int unzipret = unzip(fwzipsourcefile, deployDir);
                                    if (unzipret != 0)
                                    {
                                        LogRecord.LogRec("unzip to deploy tmp fail");
                                        ret = Program.ERROR_CODE.ERROR_PREDEPLOY_FRAMEWORK;
                                    }
                                    else
                                    {
                                        // History is only written after a zero unzip result.
                                        deployHistory.getInstance().recordHistory("Framework", "version=" + version);
                                    }


                                }
                                else
                                {
                                    LogRecord.LogRec("unzip to deploy tmp fail missing source zip file");
                                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_FRAMEWORK;
                                }

                            }
                        }
                        else
                        {
                            LogRecord.LogRec("No framework need to be deployed");
                        }
                    }
                }
                catch (System.Exception e)
                {
                    LogRecord.LogRec("prepareDeploy_Framework exception " + e.ToString());
                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_FRAMEWORK;
                }

            }


            LogRecord.LogRec("prepareDeploy_Framework --\n");
            return ret;
        }


        public Program.ERROR_CODE prepareDeploy_firmware(string sourceDir, string targetDir, XmlDocument sss)
        {
            // Handles the firmware package. Its delete list removes handler folders under
            // projectPath\firmware, and its filelist copies each readableid folder from
            // sourceDir\firmware to targetDir\firmware and records it in history. A null sss
            // throws and returns ERROR_PREDEPLOY_FIRMWARE.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;

            try
            {
                LogRecord.LogRec("pepareDeploy_firmware ++");

                // Without a firmware element, or with an empty one, the method only logs and
                // returns NO_ERROR.
                XmlNode firmwareNode = sss.SelectSingleNode("/serversyncstatus/firmware");
                if (firmwareNode != null && firmwareNode.HasChildNodes)
                {
                    XmlNode deletelist = firmwareNode.SelectSingleNode("./deletelist");
                    if (deletelist != null && deletelist.HasChildNodes)
                    {
                        foreach (XmlNode dd in deletelist.ChildNodes)
                        {
                            String handlerName = dd.InnerText;
                            if (!String.IsNullOrEmpty(handlerName))
                            {
                                LogRecord.LogRec("pepareDeploy_firmware handle delete:" + handlerName);
                                // Deletions use the static projectPath set by envCheck, while
                                // copies below use the targetDir argument. The two only address
                                // the same folder when they hold the same path.
                                String targetHandlerDir = Path.Combine(projectPath, "firmware", handlerName);
                                if (!isWithinFolder(Path.Combine(projectPath, "firmware"), targetHandlerDir))
                                {
                                    LogRecord.LogRec("Delete skipped, invalid name " + handlerName);
                                    ret = Program.ERROR_CODE.ERROR_DELETE_FIRMWARE;
                                    // A delete failure, whether from an invalid name or a failed
                                    // removal, is recorded, but the loop moves on to the next
                                    // name. A copy step that succeeds later does not clear that
                                    // code.
                                    continue;
                                }
                                // The delete happens before any copy, so a handler that is both
                                // deleted and listed in the filelist is removed and then copied
                                // back.
                                bool deleteret = FileHandle.deleteDirectory(targetHandlerDir);

                                if (!deleteret)
                                {
                                    LogRecord.LogRec("Delete fail" + handlerName);
                                    ret = Program.ERROR_CODE.ERROR_DELETE_FIRMWARE;
                                }
                                else
                                {
                                    LogRecord.LogRec("delete success " + handlerName);
                                }
                            }

                        }
                    }
                    else
                    {
                        LogRecord.LogRec("No firmware need to be delete");
                    }

                    XmlNode nfirmware = firmwareNode.SelectSingleNode("./filelist");
                    if (nfirmware != null && nfirmware.HasChildNodes)
                    {
                        foreach (XmlNode items in nfirmware.ChildNodes)
                        {
                            // Items with no readableid, or an empty one, are skipped silently.
                            string readid = items.SelectSingleNode("./readableid") == null ? "" : items.SelectSingleNode("./readableid").InnerText;
                            if (!String.IsNullOrEmpty(readid))
                            {
                                LogRecord.LogRec("pepareDeploy_firmware handle file list: " + readid);
                                // Names resolving outside targetDir\firmware end the copy loop
                                // with ERROR_PREDEPLOY_FIRMWARE, and the remaining items are not
                                // copied.
                                if (!isWithinFolder(Path.Combine(targetDir, "firmware"), Path.Combine(targetDir, "firmware", readid)))
                                {
                                    LogRecord.LogRec("invalid firmware name " + readid);
                                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_FIRMWARE;
                                    break;
                                }
                                // FileHandle.xCopy copies the handler folder sourceDir\firmware\id
                                // to targetDir\firmware\id. A false result ends the loop with
                                // ERROR_PREDEPLOY_FIRMWARE.
                                bool ret1 = FileHandle.xCopy(Path.Combine(sourceDir, "firmware", readid), Path.Combine(targetDir, "firmware", readid));
                                if (!ret1)
                                {
                                    LogRecord.LogRec("xcopy firmware fail " + readid);
                                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_FIRMWARE;
                                    break;
                                }
                                else
                                {
                                    // One history entry is written per copied handler, under the
                                    // category firmware with the readableid.
                                    deployHistory.getInstance().recordHistory("firmware", readid);                                    
                                }
                            }
                        }
                    }
                    else
                    {
                        LogRecord.LogRec("No firmware need to be deployed");
                    }
                }
                else
                {
                    LogRecord.LogRec("No firmware is contained");
                }

            }
            catch (System.Exception e)
            {
                LogRecord.LogRec("pepareDeploy_firmware exception " + e.ToString());
                ret = Program.ERROR_CODE.ERROR_PREDEPLOY_FIRMWARE;
            }
            LogRecord.LogRec("pepareDeploy_firmware --\n");
            return ret;
        }


        public Program.ERROR_CODE prepareDeploy_prl(string sourceDir, string targetDir, XmlDocument sss)
        {
            // Does the same as prepareDeploy_firmware for the prl package: deletions under
            // projectPath\prl, copies from sourceDir\prl to targetDir\prl, and history entries
            // under prl. Failures use ERROR_DELETE_PRL and ERROR_PREDEPLOY_FRL.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;


            try
            {
                LogRecord.LogRec("pepareDeploy_prl ++");


                XmlNode prlNode = sss.SelectSingleNode("/serversyncstatus/prl");
                if (prlNode != null && prlNode.HasChildNodes)
                {
                    XmlNode deletelist = prlNode.SelectSingleNode("./deletelist");
                    if (deletelist != null && deletelist.HasChildNodes)
                    {
                        foreach (XmlNode dd in deletelist.ChildNodes)
                        {
                            String handlerName = dd.InnerText;
                            if (!String.IsNullOrEmpty(handlerName))
                            {
                                LogRecord.LogRec("pepareDeploy_prl handle delete list: " + handlerName);
                                // As with firmware, deletions resolve against the static
                                // projectPath and skip names that leave projectPath\prl, recording
                                // ERROR_DELETE_PRL and continuing.
                                String targetHandlerDir = Path.Combine(projectPath, "prl", handlerName);
                                if (!isWithinFolder(Path.Combine(projectPath, "prl"), targetHandlerDir))
                                {
                                    LogRecord.LogRec("Delete skipped, invalid name " + handlerName);
                                    ret = Program.ERROR_CODE.ERROR_DELETE_PRL;
                                    continue;
                                }
                                bool deleteret = FileHandle.deleteDirectory(targetHandlerDir);

                                if (!deleteret)
                                {
                                    LogRecord.LogRec("Delete fail" + handlerName);
                                    ret = Program.ERROR_CODE.ERROR_DELETE_PRL;
                                }
                                else
                                {
                                    LogRecord.LogRec("delete success " + handlerName);
                                }
                            }

                        }
                    }
                    else
                    {
                        LogRecord.LogRec("No prl need to be delete");
                    }
                    XmlNode nfilelist = prlNode.SelectSingleNode("./filelist");
                    if (nfilelist != null && nfilelist.HasChildNodes)
                    {
                        foreach (XmlNode items in nfilelist.ChildNodes)
                        {
                            String readid = items.SelectSingleNode("./readableid") == null ? "" : items.SelectSingleNode("./readableid").InnerText;
                            if (!String.IsNullOrEmpty(readid))
                            {
                                LogRecord.LogRec("pepareDeploy_prl handle file list: " + readid);
                                // A readableid that escapes targetDir\prl stops the remaining
                                // copies, as does a failed xCopy below.
                                if (!isWithinFolder(Path.Combine(targetDir, "prl"), Path.Combine(targetDir, "prl", readid)))
                                {
                                    LogRecord.LogRec("invalid prl name " + readid);
                                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_FRL;
                                    break;
                                }
                                bool ret1 = FileHandle.xCopy(Path.Combine(sourceDir, "prl", readid), Path.Combine(targetDir, "prl", readid));
                                if (!ret1)
                                {
                                    LogRecord.LogRec("xcopy fail " + readid);
                                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_FRL;
                                    break;
                                }
                                else
                                {
                                    deployHistory.getInstance().recordHistory("prl", readid);                                    
                                }
                            }
                        }
                    }
                    else
                    {
                        LogRecord.LogRec("No prl need to be deployed");
                    }
                }
                else
                {
                    LogRecord.LogRec("No prl is contained");
                }

            }
            catch (System.Exception e)
            {
                LogRecord.LogRec("pepareDeploy_prl exception " + e.ToString());
                ret = Program.ERROR_CODE.ERROR_PREDEPLOY_FRL;
            }
            LogRecord.LogRec("pepareDeploy_prl --\n");
            return ret;
        }


        public Program.ERROR_CODE prepareDeploy_phonetips(string sourceDir, string targetDir, XmlDocument sss)
        {
            // Flattens each phonetips item's resource files into targetDir itself, not into a
            // phonetips subfolder. For readableid T1, sourceDir\phonetips\T1\resource\tip.png
            // becomes targetDir\tip.png, so files of the same name from different items overwrite
            // each other in list order.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;

            try
            {
                LogRecord.LogRec("pepareDeploy_phonetips ++");


                XmlNode phonetipsNode = sss.SelectSingleNode("/serversyncstatus/phonetips");
                if (phonetipsNode != null && phonetipsNode.HasChildNodes)
                {
                    XmlNode nfilelist = phonetipsNode.SelectSingleNode("./filelist");
                    if (nfilelist != null && nfilelist.HasChildNodes)
                    {
                        foreach (XmlNode items in nfilelist.ChildNodes)
                        {
                            String readid = items.SelectSingleNode("./readableid") == null ? "" : items.SelectSingleNode("./readableid").InnerText;
                            if (!String.IsNullOrEmpty(readid))
                            {
                                LogRecord.LogRec("pepareDeploy_prl handle file list: " + readid);
                                // Unlike the other packages, the containment check runs on the
                                // source side, against sourceDir\phonetips.
                                string allSourceFiles = Path.Combine(sourceDir, "phonetips", readid, "resource");
                                // An invalid name records ERROR_PREDEPLOY_PHONETIPS and continues
                                // with the next item.
                                if (!isWithinFolder(Path.Combine(sourceDir, "phonetips"), allSourceFiles))
                                {
                                    LogRecord.LogRec("invalid phonetips name " + readid);
                                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_PHONETIPS;
                                    continue;
                                }
                                // Only files directly inside resource are copied, not subfolders.
                                // A missing resource folder throws, the catch returns
                                // ERROR_PREDEPLOY_PHONETIPS, and later items are not processed.
                                string[] files = Directory.GetFiles(allSourceFiles);
                                foreach (string file in files)
                                {
                                    // A failed copy breaks only this inner loop. The next
                                    // readableid is still processed and the error code is kept.
                                    bool ret1 = FileHandle.copyFile(file, Path.Combine(targetDir, Path.GetFileName(file)));
                                    if (!ret1)
                                    {
                                        LogRecord.LogRec("copyFile fail " + readid);
                                        ret = Program.ERROR_CODE.ERROR_PREDEPLOY_PHONETIPS;
                                        break;
                                    }
                                    else
                                    {
                                        // A history entry is written for every copied file, so an
                                        // item with three files records three phonetips entries
                                        // with the same readableid.
                                        deployHistory.getInstance().recordHistory("phonetips", readid);                                         
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        LogRecord.LogRec("No phonetips need to be deployed");
                    }
                }
                else
                {
                    LogRecord.LogRec("No phonetips is contained");
                }

            }
            catch (System.Exception e)
            {
                LogRecord.LogRec("pepareDeploy_phonetips exception " + e.ToString());
                ret = Program.ERROR_CODE.ERROR_PREDEPLOY_PHONETIPS;
            }

            LogRecord.LogRec("pepareDeploy_phonetips --\n");
            return ret;

        }

        public Program.ERROR_CODE prepareDeploy_DLL(string sourceDir, string targetDir, XmlDocument sss, XmlDocument icss)
        {
            // Handles phonedll: it deletes listed handler folders and drops their handset entries
            // from icss, copies enabled DLL folders and merges each handset from the downloaded
            // resource\icss.xml into icss. It always saves icss beside the executable. icss must
            // be a loaded document, for example from prepareICSS.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;

            try
            {
                LogRecord.LogRec("pepareDeploy_DLL ++");
                XmlNode phonedllNode = sss.SelectSingleNode("/serversyncstatus/phonedll");
                if (phonedllNode != null && phonedllNode.HasChildNodes)
                {
                    XmlNode deletelist = phonedllNode.SelectSingleNode("./deletelist");
                    if (deletelist != null && deletelist.HasChildNodes)
                    {
                        LogRecord.LogRec("pepareDeploy_DLL handle delete list ++");
                        foreach (XmlNode dd in deletelist.ChildNodes)
                        {
                            String handlerName = dd.InnerText;
                            LogRecord.LogRec("pepareDeploy_DLL handle delete list: " + handlerName);
                            if (!String.IsNullOrEmpty(handlerName))
                            {
                                // The deleted folder is projectPath\phonedll\name, based on the
                                // static projectPath rather than targetDir.
                                String targetHandlerDir = Path.Combine(projectPath, "phonedll", handlerName);
                                if (!isWithinFolder(Path.Combine(projectPath, "phonedll"), targetHandlerDir))
                                {
                                    LogRecord.LogRec("Delete skipped, invalid name " + handlerName);
                                    ret = Program.ERROR_CODE.ERROR_DELETE_DLL;
                                    continue;
                                }
                                bool deleteret = FileHandle.deleteDirectory(targetHandlerDir);

                                if (!deleteret)
                                {
                                    LogRecord.LogRec("Delete fail" + handlerName);
                                    ret = Program.ERROR_CODE.ERROR_DELETE_DLL;
                                }
                                else
                                {
                                    // XPath 1.0 has no lower-case function, so translate folds the
                                    // id attribute to lower case and compares it with the
                                    // lower-cased name. Handset ids H1, h1 and an input of H1
                                    // therefore all match; only the first match in document order
                                    // is removed.
                                    XmlNode matchhandler = icss.SelectSingleNode(String.Format("//handset[translate(@id,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{0}']", handlerName.ToLower()));
                                    if (matchhandler != null)
                                    {
                                        // After the handset is removed, a parent (the manufacturer
                                        // element) left with no children is removed from its own
                                        // parent, so no empty manufacturer remains.
                                        XmlNode mm = matchhandler.ParentNode;
                                        XmlNode nroot = matchhandler.ParentNode.ParentNode;
                                        mm.RemoveChild(matchhandler);
                                        if (!mm.HasChildNodes)
                                        {
                                            nroot.RemoveChild(mm);
                                        }
                                    }

                                    LogRecord.LogRec("delete success " + handlerName);

                                }
                            }

                        }
                        LogRecord.LogRec("pepareDeploy_DLL handle delete list --");

                    }
                    else
                    {
                        LogRecord.LogRec("pepareDeploy_DLL: No dll need to be deleted");
                    }
                    XmlNode nfilelist = phonedllNode.SelectSingleNode("./filelist");
                    if (nfilelist != null && nfilelist.HasChildNodes)
                    {
                        LogRecord.LogRec("pepareDeploy_DLL handle file list ++");
                        foreach (XmlNode items in nfilelist.ChildNodes)
                        {
                            string readid = items.SelectSingleNode("./readableid") == null ? "" : items.SelectSingleNode("./readableid").InnerText;
                            // Here a missing disabled element reads as "", which is not false, so
                            // such an item is treated as disabled. prepareDeploy_package treats
                            // the same case as enabled and unzips it.
                            string disabledStr = items.SelectSingleNode("./disabled") == null ? "" : items.SelectSingleNode("./disabled").InnerText;
                            if (!String.IsNullOrEmpty(readid))
                            {
                                // A disabled item has its handset removed from icss and is not
                                // copied. Its previously deployed folder is left in place.
                                if (!disabledStr.ToLower().Equals("false"))
                                {
                                    LogRecord.LogRec(String.Format("pepareDeploy_DLL handle file list {0} is disabled",readid));

                                    XmlNode matchhandler = icss.SelectSingleNode(String.Format("//handset[translate(@id,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{0}']", readid.ToLower()));
                                    if (matchhandler != null)
                                    {
                                        XmlNode mm = matchhandler.ParentNode;
                                        XmlNode nroot = matchhandler.ParentNode.ParentNode;
                                        mm.RemoveChild(matchhandler);
                                        if (!mm.HasChildNodes)
                                        {
                                            nroot.RemoveChild(mm);
                                        }

                                    }


                                    continue;
                                }
                                // The DLL folder is copied whole from sourceDir\phonedll\id to
                                // targetDir\phonedll\id. A name that escapes targetDir\phonedll
                                // records ERROR_PREDEPLOY_DLL and moves on.
                                String dllSourceDir = Path.Combine(sourceDir, "phonedll", readid);
                                String dllTargetDir = Path.Combine(targetDir, "phonedll", readid);
                                if (!isWithinFolder(Path.Combine(targetDir, "phonedll"), dllTargetDir))
                                {
                                    LogRecord.LogRec(String.Format("pepareDeploy_DLL handle file list invalid name :{0} ", readid));
                                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_DLL;
                                    continue;
                                }
                                // A failed copy records ERROR_PREDEPLOY_DLL but continues with the
                                // next item, and icss is left unchanged for this one.
                                bool ret1 = FileHandle.xCopy(dllSourceDir, dllTargetDir);
                                if (!ret1)
                                {
                                    LogRecord.LogRec(String.Format("pepareDeploy_DLL handle file list Copy fail :{0} ", readid));
                                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_DLL;
                                }
                                else
                                {


                                    // The handset definition is read from the source copy's
                                    // resource\icss.xml. If that file does not exist, only the
                                    // history entry is written.
                                    string sourceResource = Path.Combine(sourceDir, "phonedll", readid, "resource");
                                    LogRecord.LogRec(String.Format("pepareDeploy_DLL handle file list: will update icss: {0} ", readid));
                                    if (File.Exists(Path.Combine(sourceResource, "icss.xml")))
                                    {
                                        XmlDocument downloadIcss = new XmlDocument();
                                        downloadIcss.Load(Path.Combine(sourceResource, "icss.xml"));

                                        // The same case-insensitive id match finds the handset in
                                        // the downloaded file. If none is found, icss is not
                                        // changed.
                                        XmlNode handset = downloadIcss.SelectSingleNode(String.Format("//handset[translate(@id,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{0}']", readid.ToLower()));
                                        if (handset != null)
                                        {
                                            LogRecord.LogRec(String.Format("pepareDeploy_DLL handle file list: update icss: {0} ", readid));
                                            string manufacturerName = string.Empty;
                                            // The manufacturer name is taken from the handset's
                                            // parent element's name attribute. It stays empty if
                                            // the parent has no such attribute, and an empty name
                                            // is still used for the lookup below.
                                            if (handset.ParentNode != null)
                                            {
                                                if (((XmlElement)handset.ParentNode).HasAttribute("name"))
                                                {
                                                    manufacturerName = ((XmlElement)handset.ParentNode).Attributes["name"].Value;
                                                }
                                            }

                                            // Any existing handset with this id is removed first,
                                            // so the merge replaces the entry rather than
                                            // duplicating it. Its old manufacturer is kept even if
                                            // it becomes empty.
                                            XmlNode updateHandler = icss.SelectSingleNode(String.Format("//handset[translate(@id,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{0}']", readid.ToLower()));
                                            if (updateHandler != null)
                                            {
                                                updateHandler.ParentNode.RemoveChild(updateHandler);
                                            }

                                            // Manufacturer names match exactly, including case,
                                            // unlike handset ids. A name not found creates a new
                                            // manufacturer element at the end of the root.
                                            XmlNode manufacturerNode = icss.SelectSingleNode(String.Format("//manufacturer[@name='{0}']", manufacturerName));
                                            if (manufacturerNode == null)
                                            {
                                                manufacturerNode = icss.DocumentElement.AppendChild(icss.CreateNode(XmlNodeType.Element, "manufacturer", null));
                                                ((XmlElement)manufacturerNode).SetAttribute("name", manufacturerName);
                                            }
                                            // ImportNode with deep set to true copies the handset
                                            // and all its children from the downloaded document
                                            // into icss. A node cannot be appended to a document
                                            // it does not belong to.
                                            manufacturerNode.AppendChild(icss.ImportNode(handset, true));
                                        }

                                    }

                                    // History is recorded for each successfully copied DLL,
                                    // whether or not an icss entry was merged.
                                    deployHistory.getInstance().recordHistory("DLL", readid);
                                }
                            }
                        }

                    }
                    else
                    {
                        LogRecord.LogRec("No dll need to be deployed");
                    }

                }
                else
                {
                    LogRecord.LogRec("No prl is contained");
                }
            }
            catch (System.Exception e)
            {
                LogRecord.LogRec("pepareDeploy_DLL exception " + e.ToString());
                ret = Program.ERROR_CODE.ERROR_PREDEPLOY_DLL;
            }

            // The updated icss is saved to icss.xml in the Program.exePath folder even when an
            // earlier step failed, so partial edits made before an exception are written too.
            if (icss != null)
            {
                icss.Save(Path.Combine(Program.exePath, "icss.xml"));
            }


            LogRecord.LogRec("pepareDeploy_DLL --\n");
            return ret;
        }

        public Program.ERROR_CODE process_driver(string sourceDir, string targetDir, XmlDocument sss)
        {
            // Handles driver: it uninstalls and removes drivers on the delete list, then for each
            // enabled filelist item it uninstalls the old copy, copies the new folder and installs
            // its MSI files, recording history on each successful install. Paths are all under
            // targetDir\driver; sourceDir supplies the new copies.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;
            try
            {
                LogRecord.LogRec("process_driver ++");

                XmlNode driverNode = sss.SelectSingleNode("/serversyncstatus/driver");
                if (driverNode != null && driverNode.HasChildNodes)
                {
                    XmlNode deletelist = driverNode.SelectSingleNode("./deletelist");
                    if (deletelist != null && deletelist.HasChildNodes)
                    {
                        LogRecord.LogRec("process_driver handle delete list++");
                        foreach (XmlNode dd in deletelist.ChildNodes)
                        {
                            String handlerName = dd.InnerText;
                            if (!String.IsNullOrEmpty(handlerName))
                            {
                                LogRecord.LogRec("process_driver handle delete list: " + handlerName);
                                // A delete-list name that escapes targetDir\driver is logged and
                                // skipped without setting an error code.
                                if (!isWithinFolder(Path.Combine(targetDir, "driver"), Path.Combine(targetDir, "driver", handlerName)))
                                {
                                    LogRecord.LogRec("invalid driver name, skip delete :" + handlerName);
                                    continue;
                                }
                                // The MSI files being uninstalled live in the deployed folder, so
                                // uninstalling comes before the folder is deleted; deleting first
                                // would remove the files passed to unInstallDriver.
                                string deletepath = Path.Combine(targetDir, "driver", handlerName, "resource");
                                if (Directory.Exists(deletepath))
                                {
                                    string[] files = Directory.GetFiles(deletepath);
                                    bool deleteFolder = false;
                                    foreach (string file in files)
                                    {
                                        // MSI files are chosen by OS bitness from the name before
                                        // .msi. On a 64-bit system, drv64.msi and drv.msi run
                                        // while drv32.msi is skipped; on a 32-bit system, names
                                        // ending in 64 are skipped. The extension compare is
                                        // case-sensitive, so .MSI files are ignored.
                                        if (Environment.Is64BitOperatingSystem)
                                        {
                                            if (Path.GetExtension(file).Equals(".msi") && !Path.GetFileNameWithoutExtension(file).EndsWith("32"))
                                            {
                                                processDriver driver = new processDriver();
                                                int ret1 = driver.unInstallDriver(file);
                                                // One MSI that uninstalls with 0, unknown product or
                                                // reboot required is enough to mark the whole
                                                // handler folder for deletion. Other codes are only
                                                // logged and never set ret.
                                                if (ret1 == 0 || ret1 == MSI_UNKNOWN_PRODUCT || ret1 == MSI_REBOOT_REQUIRED)
                                                {
                                                    deleteFolder = true;
                                                }
                                                else
                                                {
                                                    LogRecord.LogRec(String.Format("handle delete driver: {0} return code {1}", handlerName, ret1));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (Path.GetExtension(file).Equals(".msi") && !Path.GetFileNameWithoutExtension(file).EndsWith("64"))
                                            {
                                                processDriver driver = new processDriver();
                                                int ret1 = driver.unInstallDriver(file);
                                                if (ret1 == 0 || ret1 == MSI_UNKNOWN_PRODUCT || ret1 == MSI_REBOOT_REQUIRED)
                                                {
                                                    deleteFolder = true;
                                                }
                                                else
                                                {
                                                    LogRecord.LogRec(String.Format("handle delete driver: {0} return code {1}", handlerName, ret1));
                                                }
                                            }
                                        }


                                    }
                                    // The folder is deleted only if at least one MSI uninstall was
                                    // accepted. A folder holding no matching MSI stays in place.
                                    if (deleteFolder)
                                        FileHandle.deleteDirectory(Path.Combine(targetDir, "driver", handlerName));
                                }
                                else
                                    LogRecord.LogRec("can't find it in target folder,skip delete :" + handlerName);
                            }

                        }

                        LogRecord.LogRec("process_driver handle delete list--\n");

                    }
                    else
                    {
                        LogRecord.LogRec("process_driver NO driver need to delete");
                    }

                    XmlNode nfilelist = driverNode.SelectSingleNode("./filelist");
                    if (nfilelist != null && nfilelist.HasChildNodes)
                    {
                        LogRecord.LogRec("process_driver handle file list ++");

                        foreach (XmlNode items in nfilelist.ChildNodes)
                        {
                            // Here too, a missing disabled value is treated as disabled, since
                            // only false in any case enables an item.
                            string readid = items.SelectSingleNode("./readableid") == null ? "" : items.SelectSingleNode("./readableid").InnerText;
                            String disabledStr = items.SelectSingleNode("./disabled") == null ? "" : items.SelectSingleNode("./disabled").InnerText;
                            if (!String.IsNullOrEmpty(readid))
                            {
                                LogRecord.LogRec("process_driver handle file list: " + readid);
                                if (!isWithinFolder(Path.Combine(targetDir, "driver"), Path.Combine(targetDir, "driver", readid)))
                                {
                                    LogRecord.LogRec("invalid driver name " + readid);
                                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_DRIVER;
                                    continue;
                                }
                                // Any previously deployed copy of this driver is uninstalled
                                // first. The old folder is removed only if the item is enabled and
                                // an uninstall was accepted, so a disabled driver is uninstalled
                                // but its files stay.
                                string deletepath = Path.Combine(targetDir, "driver", readid, "resource");
                                if (Directory.Exists(deletepath))
                                {
                                    string[] files = Directory.GetFiles(deletepath);
                                    bool deleteFolder = false;
                                    foreach (string file in files)
                                    {
                                        if (Environment.Is64BitOperatingSystem)
                                        {
                                            if (Path.GetExtension(file).Equals(".msi") && !Path.GetFileNameWithoutExtension(file).EndsWith("32"))
                                            {
                                                processDriver driver = new processDriver();
                                                int ret1 = driver.unInstallDriver(file);
                                                if (ret1 == 0 || ret1 == MSI_UNKNOWN_PRODUCT || ret1 == MSI_REBOOT_REQUIRED)
                                                {
                                                    // Deleting the old folder is tied to the item being
                                                    // enabled, so the new copy below starts from an
                                                    // empty folder.
                                                    if ("false".Equals(disabledStr.ToLower()))
                                                    {
                                                        deleteFolder = true;
                                                    }

                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (Path.GetExtension(file).Equals(".msi") && !Path.GetFileNameWithoutExtension(file).EndsWith("64"))
                                            {
                                                processDriver driver = new processDriver();
                                                int ret1 = driver.unInstallDriver(file);
                                                if (ret1 == 0 || ret1 == MSI_UNKNOWN_PRODUCT || ret1 == MSI_REBOOT_REQUIRED)
                                                {
                                                    if ("false".Equals(disabledStr.ToLower()))
                                                    {
                                                        deleteFolder = true;
                                                    }

                                                }

                                            }
                                        }


                                    }
                                    if (deleteFolder)
                                        FileHandle.deleteDirectory(Path.Combine(targetDir, "driver", readid));
                                }
                                else
                                    LogRecord.LogRec("can't find it in target folder,skip unInstall :" + readid);

                                // A disabled item stops here after the uninstall step, so it is
                                // neither copied nor installed.
                                if (!"false".Equals(disabledStr.ToLower()))
                                {
                                    LogRecord.LogRec("The file is disabled, " + readid);
                                    continue;
                                }
                                // A failed copy records ERROR_PREDEPLOY_DRIVER and moves on
                                // without installing.
                                bool bret1 = FileHandle.xCopy(Path.Combine(sourceDir, "driver", readid), Path.Combine(targetDir, "driver", readid));
                                if (!bret1)
                                {
                                    LogRecord.LogRec(String.Format("process_driver Copy fail {0}", readid));
                                    ret = Program.ERROR_CODE.ERROR_PREDEPLOY_DRIVER;
                                }
                                else
                                {


                                    string targetpath = Path.Combine(targetDir, "driver", readid, "resource");
                                    // The freshly copied resource folder must exist. If it does
                                    // not, GetFiles throws, the catch returns
                                    // ERROR_PREDEPLOY_DRIVER and the remaining drivers are
                                    // skipped.
                                    string[] files = Directory.GetFiles(targetpath);
                                    foreach (string file in files)
                                    {
                                        if (Environment.Is64BitOperatingSystem)
                                        {
                                            if (Path.GetExtension(file).Equals(".msi") && !Path.GetFileNameWithoutExtension(file).EndsWith("32"))
                                            {
                                                LogRecord.LogRec("process_driver Install driver: " + file);                                               
                                                processDriver driver = new processDriver();

                                                //force uninstall if installed already
                                                int ret2 = driver.unInstallDriver(file);

                                                // The uninstall result is overwritten without being
                                                // checked. Only the install result decides success:
                                                // 0 writes a history entry, and any other code sets
                                                // ERROR_INSTALL_DRIVER while the loop continues.
                                                ret2 = driver.InstallDriver(file);
                                                if (ret2 == 0)
                                                {
                                                    deployHistory.getInstance().recordHistory("driver", readid);
                                                }
                                                else
                                                {
                                                    LogRecord.LogRec(String.Format( "process_driver Install fail errorcode: {0}, driver={1}", ret2, readid));
                                                    ret = Program.ERROR_CODE.ERROR_INSTALL_DRIVER;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (Path.GetExtension(file).Equals(".msi") && !Path.GetFileNameWithoutExtension(file).EndsWith("64"))
                                            {
                                                LogRecord.LogRec("process_driver Install driver: " + file);
                                                processDriver driver = new processDriver();
                                                //force uninstall if installed already
                                                int ret2 = driver.unInstallDriver(file);

                                                ret2 = driver.InstallDriver(file);
                                                if (ret2 == 0)
                                                {
                                                    deployHistory.getInstance().recordHistory("driver", readid);
                                                }
                                                else
                                                {
                                                    LogRecord.LogRec(String.Format("process_driver Install fail errorcode: {0}, driver={1}", ret2, readid));
                                                    ret = Program.ERROR_CODE.ERROR_INSTALL_DRIVER;
                                                }
                                          
                                            }
                                        }


                                    }

                                }
                            }
                        }

                        LogRecord.LogRec("process_driver handle file list --");

                    }
                    else
                    {
                        LogRecord.LogRec("No driver need to be updated");
                    }
                }
                else
                {
                    LogRecord.LogRec("No driver is contained");
                }

            }
            catch (System.Exception e)
            {
                ret = Program.ERROR_CODE.ERROR_PREDEPLOY_DRIVER;
                LogRecord.LogRec("process driver exception " + e.ToString());

            }

            LogRecord.LogRec("process_driver --\n");
            return ret;
        }


        public Program.ERROR_CODE process_companySetting(string targetDir, XmlDocument sss)
        {
            // Writes server-provided settings into config.ini in targetDir under the section
            // configFromServer, one key per settings filelist item. Without a settings element, or
            // with an empty one, it only logs and returns NO_ERROR.
            Program.ERROR_CODE ret = Program.ERROR_CODE.NO_ERROR;
            try
            {
                LogRecord.LogRec("process_companySetting ++");

                XmlNode companySettingNode = sss.SelectSingleNode("/serversyncstatus/settings");
                if (companySettingNode != null && companySettingNode.HasChildNodes)
                {
                    string configfile = Path.Combine(targetDir, "config.ini");
                    // Only items under settings\filelist are read; a settings deletelist or
                    // version element is ignored.
                    XmlNodeList xl = companySettingNode.SelectNodes("./filelist/item");
                    foreach (XmlNode node in xl)
                    {
                        if (node != null && node.HasChildNodes)
                        {
                            // The key is the name of the item's first child, which must be an
                            // element. A first child that is text or a comment makes the cast
                            // yield null, the next line throws, and the result is
                            // ERROR_PROCESS_SETTING.
                            XmlElement childItem = node.FirstChild as XmlElement;
                            string key = childItem.Name;
                            // The value is the item's whole inner text, not only that first
                            // child's text. An item holding timeout 30 writes timeout=30, but an
                            // item holding a=1 and b=2 writes a=12.
                            string value = node.InnerText;

                            // A new INI helper is created for every item, and all items target the
                            // same config.ini, so a repeated key ends with the value of its last
                            // item.
                            operateINIFile inifile = new operateINIFile(configfile);

                            inifile.IniWriteValue("configFromServer", key, value);

                        }
                    }

                }
                else
                {
                    LogRecord.LogRec("No company settings need to be processed");
                }

            }
            catch (System.Exception e)
            {
                LogRecord.LogRec("process_companySetting exception " + e.ToString());
                ret = Program.ERROR_CODE.ERROR_PROCESS_SETTING;
            }
            LogRecord.LogRec("process_companySetting --\n");
            return ret;
        }


    }
}
