/*
 * Extracts a zip archive into a folder, creating the folder and any subfolders as needed. Each
 * entry's target path is resolved to a full path and compared with the destination root before
 * anything is written. Entries that would land outside the root are skipped. A failure on one
 * entry is logged and the loop moves on, and every error goes only to the log, never to the
 * caller.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Quavilor.SecondScreen.Usb
{
    public class Compression
    {
        public static void ExtractFile(string zipFilePath, string destFolderPath, bool overWrite)
        {
            Diagnostics.Log.Write($"(+) zipFilePath = {zipFilePath}");
            Diagnostics.Log.Write($"destFolderPath = {destFolderPath}");
            try
            {
                if (!Directory.Exists(destFolderPath))
                {
                    Directory.CreateDirectory(destFolderPath);
                }

                // The trailing separator makes the prefix test below exact: with root C:\out\, the
                // path C:\out2\a.txt does not match, though it starts with C:\out.
                string destRoot = Path.GetFullPath(destFolderPath);
                if (!destRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    destRoot += Path.DirectorySeparatorChar;
                }

                using (ZipArchive archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // GetFullPath collapses any .. segments in the entry name, so for root
                        // C:\out\ the entry ../x.txt resolves to C:\x.txt and fails the test
                        // below.
                        string destinationPath = Path.GetFullPath(Path.Combine(destRoot, entry.FullName));
                        if (!destinationPath.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            Diagnostics.Log.Write($"Skipping entry outside destination folder : {entry.FullName}");
                            continue;
                        }

                        // Ensure the directory for the file exists
                        string directoryPath = Path.GetDirectoryName(destinationPath);
                        if (!Directory.Exists(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        // Extract the file
                        try
                        {
                            // An empty Name marks a directory entry such as sub/, whose folder was
                            // already created above from the resolved path.
                            if (entry.Name != "")
                                entry.ExtractToFile(destinationPath, overWrite);
                        }
                        catch (Exception e)
                        {
                            Diagnostics.Log.Write($"Exception : {e.Message}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when the folder cannot be created or the archive cannot be opened; the
                // method still returns normally, so callers cannot tell a failed extraction from a
                // successful one.
                Diagnostics.Log.Write($"Exception : {e.Message}");
            }
        }
    }
}
