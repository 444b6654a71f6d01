/*
 * Gives each test its own temporary home folder, runs the built program against it and captures
 * its standard output, then deletes the folder on Dispose. WriteIni prepares the updater state,
 * the indexer maps relative paths into the home, and Run returns the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// the program keeps its work files beside itself: one run at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HydraDeploy.Tests
{
    // Starts the launcher from its output folder, as the auto-updater does, with APSTHOME set to a fresh folder.
    public class Launcher : IDisposable
    {
        /// <summary>
        /// Read from assembly metadata keyed "LauncherDir"; First throws if the key is absent.
        /// </summary>
        public static readonly string Dir = typeof(Launcher).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "LauncherDir").Value;

        /// <summary>
        /// A new GUID per instance keeps tests from sharing files.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "hydra-" + Guid.NewGuid().ToString("N"));
        public string Output = string.Empty;

        public Launcher()
        {
            Directory.CreateDirectory(Home);
        }

        public string this[string relative]
        {
            get { return Path.Combine(Home, relative); }
        }

        public void WriteIni(string status)
        {
            // The exact text, '\n' endings included, is compared after a run that must leave the
            // ini alone.
            File.WriteAllText(this["FDAutoUpdate.ini"], "[config]\nstatus=" + status + "\n");
        }

        public int Run(params string[] args)
        {
            // Quoting keeps each argument, such as a path with spaces, as one argument.
            var start = new ProcessStartInfo(Path.Combine(Dir, "HydraDeploy"), string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            start.EnvironmentVariables["APSTHOME"] = Home;
            using (var process = Process.Start(start))
            {
                // a key for -debug
                process.StandardInput.Write("x");
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // process.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            // Recursive, so everything the program wrote under the home goes too.
            Directory.Delete(Home, true);
        }
    }
}
