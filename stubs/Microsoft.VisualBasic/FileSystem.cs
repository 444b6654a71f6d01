// Stand-in for Microsoft.VisualBasic.FileIO.FileSystem of the .NET Framework (Debian's Mono has no run-time
// Microsoft.VisualBasic.dll): only CopyDirectory(source, destination, overwrite), which FileHandle.xCopy calls.
using System.IO;

namespace Microsoft.VisualBasic.FileIO
{
    public static class FileSystem
    {
        // copies the tree, merging into an existing destination; an existing file is replaced only when overwrite is set
        public static void CopyDirectory(string sourceDirectoryName, string destinationDirectoryName, bool overwrite)
        {
            DirectoryInfo source = new DirectoryInfo(sourceDirectoryName);
            if (!source.Exists)
                throw new DirectoryNotFoundException("Could not find directory " + sourceDirectoryName);

            Directory.CreateDirectory(destinationDirectoryName);
            foreach (FileInfo file in source.GetFiles())
                file.CopyTo(Path.Combine(destinationDirectoryName, file.Name), overwrite);
            foreach (DirectoryInfo folder in source.GetDirectories())
                CopyDirectory(folder.FullName, Path.Combine(destinationDirectoryName, folder.Name), overwrite);
        }
    }
}
