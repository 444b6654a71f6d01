/*
 * Command-line entry point that deploys a downloaded update into a project folder and returns an
 * ERROR_CODE as the process exit code. With -dotask it opens the optional log, requires
 * FDAutoUpdate.ini to report a finished download, then has envClass check the downloads and build
 * a temp deploy tree in a fixed order of steps. That tree is copied into the project, drivers are
 * processed, ClientStatus.json is rebuilt and swapped in, and icss.xml and fdbackup files are
 * copied. Every failure jumps to one exit label that closes the history writer and the log before
 * returning.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Xml;
using System.Configuration.Install;
namespace hydraDeploy
{
    class Program
    {
        /// <summary>
        /// Returned from Main as the process exit code; a run with -help returns NO_ERROR (0), and
        /// the unhandled-exception handler exits with 10000 instead, which is outside this range.
        /// </summary>
        public enum ERROR_CODE
        {
            NO_ERROR = 0,
            ERROR_MISSING_APST_HOME = 1,
            ERROR_MISSING_SOURCE_FOLDER = 2,
            ERROR_MISSING_TARGET_FOLDER = 3,
            ERROR_MISSING_CLIENT_STATUS = 4,
            ERROR_MISSING_SYNC_STATUS = 5,
            ERROR_MISSING_DOWNLOADED_FILES = 6,
            ERROR_PREPARE_DEPLOYING = 7,
            ERROR_CHECKFILE = 8,
            ERROR_DEPLOY = 9,
            ERROR_UNZIP = 10,
            ERROR_PREDEPLOY_FRAMEWORK = 11,
            ERROR_PREDEPLOY_DLL = 12,
            ERROR_PREDEPLOY_FIRMWARE = 13,
            ERROR_PREDEPLOY_FRL = 14,
            ERROR_PREDEPLOY_PHONETIPS = 15,
            ERROR_PREDEPLOY_DRIVER = 16,
            ERROR_INSTALL_DRIVER = 17,
            ERROR_PREDEPLOY_ICSS = 18,
            ERROR_PREDEPLOY_PACKAGE = 19,
            ERROR_WRONG_PARAMETER = 20,
            ERROR_COPYFAIL = 21,
            ERROR_EXCEPTION = 22,
            ERROR_FOLDER_EMPTY = 23,
            ERROR_UPDATEJSON_FAIL = 24,
            ERROR_FILE_NOTEXIST = 25,
            ERROR_DELETE_DLL = 26,
            ERROR_DELETE_PRL = 27,
            ERROR_DELETE_FIRMWARE = 28,
            ERROR_DELETE_DRIVER = 29,
            ERROR_PROCESS_SETTING = 30,
            ERROR_NO_UPDATE = 31,
            ERROR_DOWNLOAD = 32,
            ERROR_NO_INI = 33,
        };

        //for log trace, using .netframework 3.5 we could use TextWriterTraceListener to simpified the log record, BUT
        //.netframework 2.0 is the default .netframework version for vs2005, so use old method 
        public static TextWriterTraceListener logfile = null;
        /*
         * in order to reduce the dependence on hydra config, use GetCurrentProcess
        */
        public static string exePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

        static int Main(string[] args)
        {
            return Main_main(args);
        }

        /*
         *INPUT: [-debug] [-h | -help] [-dotask] [-log <OutputDebugString | printf | "file full path">]
         *dotask : main parameter 
         */
        static int Main_main(string[] args)
        {
            // Holds the result of the latest step; each failure branch sets it before jumping to
            // PreExitHandle, which returns it.
            ERROR_CODE envresult;
            envresult = ERROR_CODE.NO_ERROR;

            // Add the event handler for handling UI thread exceptions to the event. 
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            //using .netframework to parsing command parameter (for more dll help)
            //before GetExeVersion it need a InstallContext to filp parameters
            InstallContext inArg = new InstallContext(null, args);
            //if set -debug Parameter, will be hung on wait for debug
            if (inArg.IsParameterTrue("debug"))
            {
                Console.WriteLine("Wait for debug, press any key to continue...");
                Console.ReadKey();
            }

            //"-help" and "-h" are the same
            if (inArg.IsParameterTrue("help"))
            {
                usage();
                return (int)envresult;
            }


            //every time we need check the command parameter -dotask 
            if (inArg.IsParameterTrue("dotask"))
            {
                // A -log value is opened as a file path; if opening throws, the exception is
                // swallowed and the run goes on without the file listener.
                if (inArg.Parameters.ContainsKey("log"))
                {
                    string fileName = inArg.Parameters["log"];
                    try
                    {   
                        if (File.Exists(fileName))
                        {
                            FileInfo fileInfo = new FileInfo(fileName);
                            long filelength = fileInfo.Length;    
                            // 52428800 bytes is 50 MiB; a log longer than that is deleted so the
                            // append below starts a new file.
                            if (filelength > 52428800)
                            {
                                File.Delete(fileName);
                            }
                        }

                        // Opened for append and handed to a TextWriterTraceListener in
                        // Trace.Listeners; logFileClose flushes and closes it at the end of the
                        // run.
                        StreamWriter traceFile = new StreamWriter(fileName, true);
                        logfile = new TextWriterTraceListener(traceFile);
                        Trace.Listeners.Add(logfile);
                    }
                    catch (System.Exception)
                    {
                    }
                }
                LogRecord.LogRec(getVersionAndTime("Start"));

                //check AP5 config and status
                string apsthome = envClass.getInstance().getAPSTHome();

                // The ini in the APST home holds the download status; without it the run ends with
                // ERROR_NO_INI.
                string strConfigurate = Path.Combine(apsthome, "FDAutoUpdate.ini");
                //deploy of after update AP is only allowed when the download of this AP has been completed
                if (File.Exists(strConfigurate))
                {
                    operateINIFile config_file = new operateINIFile(strConfigurate);
                    string status = config_file.IniReadValue("config", "status");
                    // Only status "12" lets the deploy go on; "100" records a "No update" history
                    // entry and exits with ERROR_NO_UPDATE; any other value exits with
                    // ERROR_DOWNLOAD.
                    if (status.Equals("12"))
                    {
                        //normal right state
                        LogRecord.LogRec("download already complete");
                    }
                    else if (status.Equals("100"))
                    {
                        //no update just return
                        LogRecord.LogRec("No update");
                        FileHandle.mergeHistory("No update");
                        envresult = ERROR_CODE.ERROR_NO_UPDATE;
                        goto PreExitHandle;
                    }
                    else
                    {
                        LogRecord.LogRec("Cant deploy because download not complete");
                        envresult = ERROR_CODE.ERROR_DOWNLOAD;
                        goto PreExitHandle;
                    }
                }
                else
                {
                    LogRecord.LogRec("Cant find ini: " + strConfigurate);
                    envresult = ERROR_CODE.ERROR_NO_INI;
                    goto PreExitHandle;
                }


                // The command-line values are handed to envClass before envCheck, and the later
                // path lookups go through the same singleton.
                envClass.getInstance().saveParameters(inArg.Parameters);
                envresult = envClass.getInstance().envCheck();

                // Both XML documents, the project name and envCheck's result must all be valid
                // before anything is deleted or copied; otherwise the else branch below ends the
                // run.
                XmlDocument ServerSyncStatusxml = envClass.getInstance().prepareServerSyncStatus();
                XmlDocument iCSSxml = envClass.getInstance().prepareICSS();

                //get current project name
                string projectName = envClass.getInstance().getProjectName();
                if (envresult == ERROR_CODE.NO_ERROR && ServerSyncStatusxml != null && iCSSxml != null && !string.IsNullOrEmpty(projectName))
                {
                    
                    // Checks the downloaded files in envClass.sourcePath against the server sync
                    // status; any failure is reported as ERROR_CHECKFILE whatever code it
                    // returned.
                    envresult = envClass.getInstance().checkDownloadFiles(ServerSyncStatusxml, envClass.sourcePath);
                    string DeployTemp_Dir = string.Empty;
                    if (envresult == ERROR_CODE.NO_ERROR)
                    {
                        // The temp tree is built here and later copied from its projectName
                        // subfolder into envClass.projectPath.
                        DeployTemp_Dir = envClass.getInstance().getDeployTempDir();

                        try
                        {
                            //clear last deploy, every time begin to deploy clear the folder first
                            try
                            {
                                // Leftovers of an earlier run are removed first; both helpers
                                // catch their own exceptions, so the empty catch only adds a
                                // guard.
                                FileHandle.deleteFile(Path.Combine(exePath, "deployHistory.txt"));
                                FileHandle.deleteDirectory(DeployTemp_Dir);
                            }
                            catch (System.Exception)
                            {
                            }
                            // Recreated empty after the delete, so each run builds its temp tree
                            // from scratch.
                            Directory.CreateDirectory(DeployTemp_Dir);
                            //prepare create zip temp foder in DeployTemp_
                            if (!Directory.Exists(Path.Combine(DeployTemp_Dir, projectName)))
                            {
                                Directory.CreateDirectory(Path.Combine(DeployTemp_Dir, projectName));
                            }

                            //improve unzip sequece, new rule is package.zip only can unzip to temp_deploy_*, the other zip will unzip directly
                            envresult = envClass.getInstance().prepareDeploy(envClass.sourcePath, DeployTemp_Dir, ServerSyncStatusxml);
                            // The steps run in this order: package, DLL, firmware, PRL, phonetips.
                            // Each later step writes into DeployTemp_Dir\projectName, and the
                            // first failure stops the rest, keeping that step's code as the exit
                            // code.
                            if (envresult == ERROR_CODE.NO_ERROR)
                            {
                                envresult = envClass.getInstance().prepareDeploy_DLL(DeployTemp_Dir, Path.Combine(DeployTemp_Dir, projectName), ServerSyncStatusxml, iCSSxml);
                                if (envresult != ERROR_CODE.NO_ERROR)
                                {
                                    LogRecord.LogRec("envClass.getInstance().prepareDeploy_DLL fail");
                                    goto PreExitHandle;

                                }

                                envresult = envClass.getInstance().prepareDeploy_firmware(DeployTemp_Dir, Path.Combine(DeployTemp_Dir, projectName), ServerSyncStatusxml);
                                if (envresult != ERROR_CODE.NO_ERROR)
                                {
                                    LogRecord.LogRec("envClass.getInstance().pepareDeploy_firmware fail");
                                    goto PreExitHandle;
                                }

                                envresult = envClass.getInstance().prepareDeploy_prl(DeployTemp_Dir, Path.Combine(DeployTemp_Dir, projectName), ServerSyncStatusxml);
                                if (envresult != ERROR_CODE.NO_ERROR)
                                {
                                    LogRecord.LogRec("envClass.getInstance().pepareDeploy_prl fail");
                                    goto PreExitHandle;
                                }

                                envresult = envClass.getInstance().prepareDeploy_phonetips(DeployTemp_Dir, Path.Combine(DeployTemp_Dir, projectName), ServerSyncStatusxml);
                                if (envresult != ERROR_CODE.NO_ERROR)
                                {
                                    LogRecord.LogRec("envClass.getInstance().pepareDeploy_phonetips fail");
                                    goto PreExitHandle;
                                }

                            }
                            else
                            {
                                LogRecord.LogRec("envClass.getInstance().prepareDeploy fail");
                                // envresult keeps the code returned by prepareDeploy.
                                goto PreExitHandle;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Any exception during temp preparation, including creating the
                            // folders, is reported as ERROR_EXCEPTION.
                            envresult = ERROR_CODE.ERROR_EXCEPTION;
                            LogRecord.LogRec("prepare deploy exception " + ex.ToString());
                            goto PreExitHandle;
                        }
                    }
                    else
                    {
                        LogRecord.LogRec("envClass.getInstance().checkDownloadFiles fail");
                        envresult = ERROR_CODE.ERROR_CHECKFILE;
                        goto PreExitHandle;

                    }



                    //after finish prepare deploy temp folder, xcopy it to project
                    if (Directory.Exists(DeployTemp_Dir))
                    {
                        // Copies the prepared project subfolder over the live project folder.
                        string sourceDir = Path.Combine(DeployTemp_Dir, projectName);
                        string targetDir = envClass.projectPath;

                        LogRecord.LogRec(string.Format("xcopy full project files ++ from {0} to {1}", sourceDir, targetDir));

                        // Logs every file about to be copied, with versions for binaries; it has
                        // no effect on the result.
                        FileHandle.CountFiles(sourceDir);

                        // The library copy is tried first; only if it fails does the file-by-file
                        // XCopyProject run, with overwrite, over the same target.
                        bool bResult = FileHandle.xCopy(sourceDir, targetDir);
                        if (!bResult)
                        {
                            LogRecord.LogRec("FileHandle.xCopy fail,use XCopyProject retry copy project files ++ ");

                            if (FileHandle.XCopyProject(sourceDir, targetDir))
                            {
                                LogRecord.LogRec("use XCopyDirectory retry copy project files -- ");
                            }
                            else
                            {
                                envresult = ERROR_CODE.ERROR_DEPLOY;
                                LogRecord.LogRec("FileHandle.XCopyProject fail");
                                goto PreExitHandle;
                            }
                        }
                        //either copy succeeded, so drivers are processed
                        {
                            // Reached after either copy succeeds; a driver failure is reported as
                            // ERROR_INSTALL_DRIVER whatever process_driver returned.
                            LogRecord.LogRec("xcopy full project files --");

                            envresult = envClass.getInstance().process_driver(DeployTemp_Dir, envClass.projectPath, ServerSyncStatusxml);
                            if (envresult != ERROR_CODE.NO_ERROR)
                            {
                                LogRecord.LogRec(" envClass.getInstance().process_driver fail");
                                envresult = ERROR_CODE.ERROR_INSTALL_DRIVER;
                                goto PreExitHandle;
                            }
                        }


                    }
                    else
                    {
                        LogRecord.LogRec(" temp_deploy folder is Null");
                        envresult = ERROR_CODE.ERROR_FOLDER_EMPTY;
                        goto PreExitHandle;
                    }


                    // Both JSON files must exist; modifyJson merges them and the result is written
                    // to ClientStatus.json in the exe folder before it replaces the live one.
                    string syncpath = envClass.getInstance().getSyncStatus();
                    string clientPath = envClass.getInstance().getClientStatus();
                    if (File.Exists(syncpath) && File.Exists(clientPath))
                    {
                        updateJsonFile jsonfile = new updateJsonFile();
                        // An empty result is treated as a failure and ends the run with
                        // ERROR_UPDATEJSON_FAIL.
                        string tempjson = jsonfile.modifyJson(syncpath, clientPath);
                        if (!string.IsNullOrEmpty(tempjson))
                        {
                            // The file is overwritten, not appended, so it holds only this run's
                            // merged JSON.
                            StreamWriter strWriter = new StreamWriter(Path.Combine(exePath, "ClientStatus.json"));
                            strWriter.WriteLine(tempjson);
                            strWriter.Flush();
                            strWriter.Close();
                        }
                        else
                        {
                            LogRecord.LogRec(" modifyJson fail");
                            envresult = ERROR_CODE.ERROR_UPDATEJSON_FAIL;
                            goto PreExitHandle;
                        }
                    }
                    else
                    {
                        LogRecord.LogRec(string.Format("sycStatus.json {0} or clientStatus.json is not exist {1}", syncpath, clientPath));
                        envresult = ERROR_CODE.ERROR_FILE_NOTEXIST;
                        goto PreExitHandle;

                    }


                    // The current client status is moved aside to a .bak in the project folder, so
                    // the failure branch below can put it back.
                    string TempclientPath = Path.Combine(envClass.projectPath, "ClientStatus.json.bak");
                    // The result is not checked; if the move fails, the copy below replaces the
                    // current file anyway.
                    FileHandle.renameFile(clientPath, TempclientPath);
                    // copyFile returns true when its source is missing, so a missing icss.xml in
                    // the exe folder still counts as success here.
                    bool bclientStatus = FileHandle.copyFile(Path.Combine(exePath, "ClientStatus.json"), clientPath);
                    bool bicss = FileHandle.copyFile(Path.Combine(exePath, "icss.xml"), Path.Combine(envClass.projectPath, "icss.xml"));

                    bool bfdbackup = true;
                    //copy fdbackup to $apsthome
                    string fdbackupDir = Path.Combine(apsthome, "fdbackup");
                    // Each file in APST home\fdbackup is copied up one level into APST home and
                    // deleted from fdbackup only after its copy succeeded; a failed copy is kept
                    // and marks the run as failed.
                    if (Directory.Exists(fdbackupDir))
                    {
                        string[] files = Directory.GetFiles(fdbackupDir);
                        foreach (string srcFileName in files)
                        {
                            string destfilename = Path.GetFileName(srcFileName);

                            if (!FileHandle.copyFile(srcFileName, Path.Combine(apsthome, destfilename)))
                            {
                                bfdbackup = false;
                                LogRecord.LogRec(string.Format("copy {0} to {1} fail", srcFileName, Path.Combine(apsthome, destfilename)));
                            }
                            else
                            {
                                LogRecord.LogRec(string.Format("copy {0} to {1} successfully", srcFileName, Path.Combine(apsthome, destfilename)));
                                //delete file
                                File.Delete(srcFileName);
                            }

                        }
                    }
                    else
                    {
                        LogRecord.LogRec(string.Format("{0} is not exist,so don't need copy file", fdbackupDir));
                    }

                    // Only when the client status, icss and all fdbackup copies succeeded is the
                    // deploy committed: golden JSON generated, status written, history merged and
                    // temp files removed.
                    if (bclientStatus && bicss && bfdbackup)
                    {
                        //create goldenJson.json after deploy, this json use to copy gold json file to $adb_file
                        envClass.getInstance().generateGoldenjson(Path.Combine(DeployTemp_Dir, projectName));

                        //hydra update FDAutoupdate.ini, after deploy success, set deployed successful 
                        operateINIFile config_file = new operateINIFile(strConfigurate);
                        // The history writer is closed before the ini status is written and the
                        // history is read and merged, which also releases its handle on the
                        // deployHistory.txt that is deleted below.
                        deployHistory.getInstance().close();
                        // Writing status "0" marks the deploy as done in FDAutoUpdate.ini; this is
                        // the only place that status is written.
                        config_file.IniWriteValue("config", "status", "0");
                        LogRecord.LogRec("write deploy result: 0");

                        //deploy history file read conatin
                        string history_file = FileHandle.readDeployHistory();
                        //merge history file to one file history.txt
                        if (!string.IsNullOrEmpty(history_file))
                        {
                            //because deploy is successful, so it should never fail
                            if (FileHandle.mergeHistory(history_file))
                            {
                                // The per-deploy history is deleted only after it was appended to
                                // the update history, so a failed merge keeps it.
                                FileHandle.deleteFile(Path.Combine(exePath, "deployHistory.txt"));
                            }
                        }
                        //after backup clientstatus.json 
                        if (File.Exists(TempclientPath))
                        {
                            // The backup is no longer needed once the new ClientStatus.json has
                            // been committed.
                            FileHandle.deleteFile(TempclientPath);
                        }

                        // to avoid influent catch simulator download full package, so delecte after deploy successful
                        if (File.Exists(Path.Combine(exePath, "ClientStatus.json")))
                        {
                            FileHandle.deleteFile(Path.Combine(exePath, "ClientStatus.json"));
                        }

                        // The sync JSON, server sync XML and exe-folder icss.xml are removed after
                        // success; every helper call here ignores its result.
                        if (File.Exists(envClass.syncjsonPath))
                        {
                            FileHandle.deleteFile(envClass.syncjsonPath);
                        }

                        if (File.Exists(Path.Combine(exePath, "serverSyncStatus.xml")))
                        {
                            FileHandle.deleteFile(Path.Combine(exePath, "serverSyncStatus.xml"));
                        }

                        FileHandle.deleteFile(Path.Combine(exePath, "icss.xml"));
                        // Removes the temp tree and then the download folder; both results are
                        // ignored and the exit code stays as it was.
                        FileHandle.deleteDirectory(DeployTemp_Dir);
                        //delete downloadtemp folder
                        FileHandle.deleteDirectory(envClass.sourcePath);


                    }
                    else
                    {
                        // Restores the backed-up ClientStatus.json over the copied one, and the
                        // run returns ERROR_COPYFAIL; the ini status is left unchanged.
                        FileHandle.renameFile(TempclientPath, clientPath);
                        LogRecord.LogRec("copy clientStatus.json or icss fail or copy fdbackup file fail");
                        envresult = ERROR_CODE.ERROR_COPYFAIL;

                    }
                }
                else
                {
                    // envCheck's own failure code is kept; only if it passed, and the XML or
                    // project name was missing, is ERROR_WRONG_PARAMETER used.
                    if (envresult == ERROR_CODE.NO_ERROR)
                        envresult = ERROR_CODE.ERROR_WRONG_PARAMETER;
                    LogRecord.LogRec(string.Format("checkevn return: {0} project name {1}",envresult,projectName));
                }

            // Single exit for every -dotask path. getInstance constructs the history singleton if
            // nothing earlier has, which opens deployHistory.txt for append before close runs.
            PreExitHandle:
                deployHistory.getInstance().close();
                // Writes the final code into the log and closes the file listener.
                logFileClose("End with " + envresult);
                //add for ci
                return (int)envresult;
            }
            else
            {
                // Without -dotask nothing is done except printing usage, and the run returns
                // ERROR_WRONG_PARAMETER (20).
                usage();
                envresult = ERROR_CODE.ERROR_WRONG_PARAMETER;
                return (int)envresult;
            }

        }
        static private void usage()
        {
            Console.WriteLine("HydraDeploy.exe:");
            Console.WriteLine("-[debug]");
            Console.WriteLine("-[help], show help information");
            Console.WriteLine("-dotask,when call hydraDeploy.exe,this parameter is neccesary");
            Console.WriteLine("-[log] <OutputDebugString | printf | \"file full path\">, re-direct log to the target.");
            Console.WriteLine("-source=<download folder>, default the current exe folder, .\\DownloadTemp");
            Console.WriteLine("-target=<target folder>, default %apsthome%");
            Console.WriteLine("-syncstatus=<path to syncstatus.json>, default same foler as exe folder, .\\syncstatus.json");
            Console.WriteLine("-clientstatus=<path to ClientStatus.json>, defailt %apsthome%\\ClientStatus.json");
            Console.WriteLine("-projectName=<name of current project>,must input project name");

        }
        /// <summary>
        /// Logs the end line with time and assembly version, then flushes and closes the file
        /// listener if one was opened; the console or other listeners are not touched.
        /// </summary>
        static void logFileClose(string strTemp)
        {
            //make sure file close
            LogRecord.LogRec(getVersionAndTime(strTemp));
            LogRecord.LogRec("***********************************************************************************************\n");

            if (logfile != null)
            {

                logfile.Flush();
                logfile.Close();
            }
        }
        /// <summary>
        /// Builds "&lt;str&gt; on yyyy/MM/dd  HH:mm:ss version is: &lt;assembly version&gt;" from
        /// the local time.
        /// </summary>
        static private string getVersionAndTime(string str)
        {
            string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            DateTime timestart = DateTime.Now;
            return string.Format("{0} on {1} version is: {2}", str, timestart.ToString("yyyy/MM/dd  HH:mm:ss"), ver);
        }

        /// <summary>
        /// Last-chance handler for any exception not caught on the main path: it logs through
        /// Trace, closes the log file and ends the process.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender,
         UnhandledExceptionEventArgs e)
        {
            try
            {
                Trace.WriteLine("Unknown Exception happen" + "\n" + e.ExceptionObject);
            }
            catch (System.Exception)
            {
            }
            logFileClose("End with Unknown Exception");
            // Exit code 10000 lies outside ERROR_CODE, so callers can tell a crash from a reported
            // failure.
            Environment.Exit(10000);
        }

      
    }
}
