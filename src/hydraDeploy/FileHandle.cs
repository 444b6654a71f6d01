/*
 * Copies a prepared project tree into place, counts and logs what it holds, and does the
 * single-file delete, copy, rename and history-log work for the deploy run. The bulk copy is tried
 * first as one library call (xCopy); on failure, XCopyProject walks the tree file by file through
 * XCopyDirectory, skipping names read from skiplist.ini. The recursive copy and count report
 * through the static fields bCopy, copyCount and fileCount, which the entry methods reset, so
 * calls must not overlap. Most helpers catch every exception, log it and report failure through a
 * bool or an empty string instead of throwing.
 */
using System;
using System.Collections;
using System.IO;
using System.Diagnostics;
using Microsoft.VisualBasic;
using Newtonsoft.Json;

namespace hydraDeploy
{
    class FileHandle
    {
        /// <summary>
        /// Failure flag for the recursive copy: XCopyProject sets it to true before walking, and
        /// any failed file or directory clears it without stopping the walk.
        /// </summary>
        public static bool bCopy = true;
        /// <summary>
        /// File names (not paths) that XCopyDirectory leaves out at every level of the tree;
        /// getSkipList only appends to it and nothing here clears it, so repeated loads can add
        /// duplicates, which Contains ignores.
        /// </summary>
        public static ArrayList skipList = new ArrayList();
        /// <summary>
        /// Files copied by XCopyDirectory since the last XCopyProject; that method logs the total
        /// and then resets it to 0.
        /// </summary>
        public static int copyCount = 0;
        /// <summary>
        /// Files counted by DirFiles; CountFiles logs the total and then resets it to 0.
        /// </summary>
        public static int fileCount = 0;
        /*
         * xcopy the folder, since the folder will also be zipped, no need to use high level method to copy
         * we can use .netframework 2.0 method xcopy.
         * return value:
         *      true: copy correctly
         *      false: fail to copy
         */
        public static bool xCopy(string sourcePath, string targetPath)
        {
            bool result = true;

            try
            {
                // Copies the whole tree with overwrite set to true, so files already in the target
                // are replaced. A failure part way can leave a partial copy, and the file-by-file
                // fallback also overwrites, so it can run over that partial copy.
                Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(sourcePath, targetPath, true);
            }
            catch (PathTooLongException ex)
            {
                // Each exception type is only logged with its own prefix; all three give the same
                // false result.
                result = false;
                LogRecord.LogRec("PathTooLongException happen xcopy " + ex.ToString());

            }
            catch (IOException ex)
            {
                LogRecord.LogRec("IOException happen xcopy " + ex.ToString());
                result = false;
            }
            catch (Exception ex)
            {
                LogRecord.LogRec("Exception happen xcopy " + ex.ToString());
                result = false;
            }
            return result;
        }
      

        /// <summary>
        /// Recursively copies one directory level: files first, then each subdirectory through a
        /// call to itself. It never throws; per-file errors and whole-level errors both set bCopy
        /// to false, and in the per-file case the loop goes on with the next file.
        /// </summary>
        public static void XCopyDirectory(string originalDirectory, string newDirectory)
        {
            try
            {
                // Creates the target level before copying into it, because File.Copy does not
                // create missing directories.
                if (!Directory.Exists(newDirectory))
                    Directory.CreateDirectory(newDirectory);

                DirectoryInfo Current = new DirectoryInfo(originalDirectory);

                // copy the files in the current directory
                FileInfo[] Files = Current.GetFiles();
                foreach (FileInfo File in Files)
                {
                    try
                    {
                        //as white list jason file is in zip file,so pass this file
                        if (skipList != null && skipList.Count != 0)
                        {
                            // The match is on the bare file name, so a listed name is skipped in
                            // every subdirectory, not only at the root.
                            if (skipList.Contains(File.Name))
                            {
                                LogRecord.LogRec(string.Format("skip to copy {0},because it is in skiplist", File.FullName));
                                continue;
                            }
                        }
                        string original = File.FullName;
                        // Joins with a backslash instead of Path.Combine; for example newDirectory
                        // "D:\proj" and file "a.dll" give "D:\proj\a.dll".
                        string target = newDirectory + @"\" + File.Name;

                        //log version for binary
                        string version = string.Empty;
                        // Case-insensitive compare, so ".EXE" and ".Dll" also match; the version
                        // is read from the source file before the copy so it can be logged with
                        // it.
                        if (string.Compare(File.Extension, ".exe", true) == 0 || string.Compare(File.Extension, ".dll", true) == 0)
                        {
                            FileVersionInfo ver = FileVersionInfo.GetVersionInfo(File.FullName);
                            version = ver.FileVersion;
                        }

                        // Overwrite is true, so an existing target file is replaced rather than
                        // raising an error.
                        System.IO.File.Copy(original, target, true);
                        //log
                        if (!string.IsNullOrEmpty(version))
                        {
                            LogRecord.LogRec(string.Format("copy {0} To {1} Version={2}", original, target, version));
                        }
                        else
                        {
                            LogRecord.LogRec(string.Format("copy {0} To {1}", original, target));
                        }
                        // Counted only after the copy returns, so skipped and failed files are not
                        // included in the total.
                        copyCount++;

                    }
                    catch (Exception ex)
                    {
                        LogRecord.LogRec("Exception happen File.copy " + ex.ToString());
                        // Catching here keeps one bad file from stopping the rest of the
                        // directory.
                        bCopy = false;
                    }
                }

                // Copy subdirectories in the current directory + recursion
                DirectoryInfo[] DirectoryArray = Current.GetDirectories();

                // Each subdirectory becomes the same name under newDirectory, and the recursive
                // call creates it if missing.
                foreach (DirectoryInfo DynamicDirectory in DirectoryArray)
                {
                    string original = DynamicDirectory.FullName;
                    string target = newDirectory + @"\" + DynamicDirectory.Name;

                    XCopyDirectory(original, target);
                }
            }
            catch (Exception ex)
            {

                LogRecord.LogRec("Exception happen XCopyDirectory " + ex.ToString());
                // Reached when the level itself fails, for example when listing its files or
                // subdirectories throws; that level's remaining files and subdirectories are not
                // copied.
                bCopy = false;
            }
        }

        /// <summary>
        /// Appends the names listed under key "whitelist" of section "config" in skiplist.ini next
        /// to the executable to skipList, splitting the value on ':'. A missing file is only
        /// logged, and the list stays as it was.
        /// </summary>
        private static void getSkipList()
        {
            try
            {
                string skipfilepath = Path.Combine(Program.exePath, "skiplist.ini");
                operateINIFile inifile = new operateINIFile(skipfilepath);
                if (File.Exists(skipfilepath))
                {
                    string whitelist = inifile.IniReadValue("config", "whitelist");
                    // For example a value "a.json:b.ini" adds "a.json" and "b.ini".
                    string[] temp = whitelist.Split(':');

                    foreach (string item in temp)
                    {
                        skipList.Add(item);
                    }

                }
                else
                {
                    LogRecord.LogRec(string.Format("getSkipList {0} is not exist ", skipfilepath));
                }
            }
            catch (System.Exception ex)
            {
                LogRecord.LogRec("getSkipList exception " + ex.ToString());
            }
        }

        /// <summary>
        /// Fallback copy: resets bCopy, loads the skip list, walks the tree and returns true only
        /// if no file or directory failed.
        /// </summary>
        public static bool XCopyProject(string originalDirectory, string newDirectory)
        {
            LogRecord.LogRec("XCopyProject ++");
            // Must be reset here because XCopyDirectory only ever clears it.
            bCopy = true;

            getSkipList();

            XCopyDirectory(originalDirectory, newDirectory);

            LogRecord.LogRec(string.Format("XCopyProject total {0} files", copyCount));
            LogRecord.LogRec(string.Format("XCopyProject -- ret = {0}", bCopy));
            // Reset after logging, so the next call starts counting from zero.
            copyCount = 0;

            return bCopy;
        }


        /*
         * CountFiles count the file information and log it
         */
        public static void CountFiles(string originalDir)
        {

            LogRecord.LogRec("CountFiles ++ ");
            try
            {

                // DirFiles catches its own exceptions, so this catch only covers the log call
                // above.
                DirFiles(originalDir);

                LogRecord.LogRec(string.Format("After unzip there is total {0} files\n", fileCount));
            }
            catch (System.Exception ex)
            {
                LogRecord.LogRec("CountFiles exception " + ex.ToString());
            }
            // Reset whether or not the walk succeeded, so the next count starts from zero.
            fileCount = 0;
            LogRecord.LogRec("CountFiles --");
        }

        /*
         * DirFiles: read directory, get files
         */
        public static void DirFiles(string originalDirectory)
        {
            // Logs each file's full path, with its file version for .exe and .dll, and adds it to
            // fileCount, then recurses into subdirectories. Errors are logged and skipped at file
            // or level scope; nothing is thrown.
            try
            {
                DirectoryInfo Current = new DirectoryInfo(originalDirectory);
                // find the files in the current directory
                FileInfo[] Files = Current.GetFiles();
                foreach (FileInfo File in Files)
                {
                    try
                    {
                        if (string.Compare(File.Extension, ".exe", true) == 0 || string.Compare(File.Extension, ".dll", true) == 0)
                        {
                            FileVersionInfo ver = FileVersionInfo.GetVersionInfo(File.FullName);
                            string version = ver.FileVersion;
                            LogRecord.LogRec(string.Format("This file is: {0} version:{1}", File.FullName, version));
                        }
                        else
                        {
                            string target = File.FullName;
                            LogRecord.LogRec(string.Format("This file is: {0}", target));
                        }
                        // Only files whose details were logged without an exception are counted.
                        fileCount++;
                    }
                    catch (Exception ex)
                    {
                        LogRecord.LogRec("DirFiles foreach read file info exception" + ex.ToString());
                    }

                }


                //recrusive call dirfile
                DirectoryInfo[] DirectoryArray = Current.GetDirectories();

                foreach (DirectoryInfo DynamicDirectory in DirectoryArray)
                {

                    string target = DynamicDirectory.FullName;
                    DirFiles(target);

                }
            }
            catch (System.Exception ex)
            {
                LogRecord.LogRec("DirFiles exception " + ex.ToString());
            }

        }

        /// <summary>
        /// Deletes the directory and everything in it. Returns true when it is already absent, and
        /// false only when an exception is thrown.
        /// </summary>
        public static bool deleteDirectory(string directoryPath)
        {
            bool bresult = true;

            try
            {

                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }

                // A second delete attempt if the directory is still present after the first one.
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }


            }
            catch (Exception ex)
            {
                bresult = false;
                LogRecord.LogRec("exception happen when delete Directory " + ex);

            }

            return bresult;
        }

        /// <summary>
        /// Same pattern as deleteDirectory for one file: true when absent or deleted, false only on
        /// an exception.
        /// </summary>
        public static bool deleteFile(string filePath)
        {
            bool bresult = true;

            try
            {

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

            }
            catch (Exception ex)
            {
                bresult = false;
                LogRecord.LogRec("exception happen when delete file " + ex);

            }

            return bresult;
        }

        /// <summary>
        /// Copies with overwrite. A missing source is not an error: nothing is copied and the
        /// result is still true, so callers cannot tell that case from a real copy.
        /// </summary>
        public static bool copyFile(string sourceFile, string targetFile)
        {
            bool bresult = true;

            try
            {

                if (File.Exists(sourceFile))
                {
                    File.Copy(sourceFile, targetFile, true);
                }
            }
            catch (Exception ex)
            {
                bresult = false;
                LogRecord.LogRec("exception happen when copy file " + ex);

            }

            return bresult;
        }

        /// <summary>
        /// Moves sourceFile to targetFile, replacing any existing target. Returns false if the
        /// delete or the move throws.
        /// </summary>
        public static bool renameFile(string sourceFile, string targetFile)
        {
            bool bresult = true;
            try
            {

                // The existing target is deleted first, because File.Move raises an error when the
                // destination already exists.
                if (File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                }

                File.Move(sourceFile, targetFile);
            }
            catch (Exception ex)
            {
                bresult = false;
                LogRecord.LogRec("exception happen when renameFile " + ex);

            }
            return bresult;
        }

        /// <summary>
        /// Returns the whole text of the deploy history file named by envClass, or an empty string
        /// when the file is missing or reading fails, so callers treat empty as nothing to merge.
        /// </summary>
        public static string readDeployHistory()
        {
            string readStr = string.Empty;
            try
            {
                string sDeployHistoryFile = envClass.getInstance().getdeployHistory();
                if (File.Exists(sDeployHistoryFile))
                {
                    using (StreamReader reader = new StreamReader(sDeployHistoryFile))
                    {
                        readStr = reader.ReadToEnd();
                    }
                }
                else
                {
                    LogRecord.LogRec("Can't find deploy history file");
                }
            }
            catch (System.Exception ex)
            {
                readStr = string.Empty;
                LogRecord.LogRec("read history file " + ex.ToString());
            }
            return readStr;
        }

        /// <summary>
        /// Appends a separator line with the current local time, then the message, to the update
        /// history file. Returns false if opening or writing throws.
        /// </summary>
        public static bool mergeHistory(string message)
        {
            bool bresult = true;
            try
            {
                string updateHistory = envClass.getInstance().getUpdateHistory();

                // The second argument true opens the file for appending and creates it if absent,
                // so earlier entries are kept.
                using (StreamWriter history_writer = new StreamWriter(updateHistory, true))
                {
                    history_writer.WriteLine(string.Format("===============================Update History {0} ===============================",
                        System.DateTime.Now.ToString("yyyy-MM-dd  HH:mm:ss")));
                    history_writer.WriteLine(message);
                    history_writer.Flush();
                    history_writer.Close();
                }
            }
            catch (System.Exception ex)
            {
                bresult = false;
                LogRecord.LogRec("merge history fail " + ex.ToString());
            }
            return bresult;
        }
    }
}
