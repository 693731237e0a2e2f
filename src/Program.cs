/*
 * A console updater that takes an executable name and an install directory, waits briefly, and
 * unpacks firmware/newApp.zip from that directory over the install directory. It then tries to
 * delete the zip and starts the named executable. Extraction strips a folder shared by every entry
 * from entry paths and rejects any entry whose path resolves outside the target. An extraction
 * failure stops before launching; launch and delete failures are only reported.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Linq;
using System.Diagnostics;

namespace Updater
{
    internal class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Updater.exe <exeName> <installDir>");
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
                return;
            }

            string exeName = args[0];
            string installDir = args[1];

            Console.WriteLine("Waiting for main app to close...");
            // The pause is a fixed second; nothing here checks that the app's process has actually
            // exited.
            Thread.Sleep(1000); // Wait so app has time to close

            Console.WriteLine("Extracting update...");
            try
            {
                ExtractZipContentsToTarget(installDir + "/firmware/newApp.zip", installDir);
                Console.WriteLine("Update extracted.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to extract update: " + ex.Message);
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
                return;
            }

            Console.WriteLine("Launching updated app...");
            // Launching happens only after extraction succeeded, because the extraction catch
            // returns early.
            string exePath = Path.Combine(installDir, exeName);
            try
            {
                Process.Start(exePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to launch app: " + ex.Message);
            }

            Console.WriteLine("Update complete.");
        }

        static void ExtractZipContentsToTarget(string zipPath, string targetDir)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                // Optionally detect and strip a common top-level root folder from all entries
                string commonRootFolder = GetRootFolderName(archive);

                // The trailing separator makes the later prefix check reject siblings, e.g. target
                // "C:\App\" does not match "C:\AppOld\x.dll".
                string targetRoot = Path.GetFullPath(targetDir);
                if (!targetRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    targetRoot += Path.DirectorySeparatorChar;

                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries such as "app/bin/"; folders
                    // are instead created on demand below.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    string entryPath = entry.FullName;
                    // With root "app/", "app/bin/x.dll" becomes "bin/x.dll" and lands directly in
                    // the install directory.
                    if (!string.IsNullOrEmpty(commonRootFolder) && entryPath.StartsWith(commonRootFolder))
                    {
                        entryPath = entryPath.Substring(commonRootFolder.Length);
                    }

                    // GetFullPath resolves ".." segments, so an entry like "../x.exe" ends outside
                    // targetRoot and throws, aborting the loop and leaving files already extracted
                    // in place.
                    string destinationPath = Path.GetFullPath(Path.Combine(targetDir, entryPath));
                    if (!destinationPath.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Entry is outside the target directory: " + entry.FullName);
                    string destinationDir = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
                        Directory.CreateDirectory(destinationDir);

                    // Existing files are overwritten.
                    entry.ExtractToFile(destinationPath, true);
                }
            }

            // After extraction, delete the ZIP file
            try
            {
                // Reached only if every entry extracted, since any exception above leaves this
                // method first.
                File.Delete(zipPath);
                Console.WriteLine("Update ZIP deleted.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to delete ZIP: " + ex.Message);
            }
        }

        // Detect a single root folder that holds all entries; none when a file lies at the top
        static string GetRootFolderName(ZipArchive archive)
        {
            var rootFolders = archive.Entries
                .Where(e => e.FullName.Contains('/'))
                .Select(e => e.FullName.Substring(0, e.FullName.IndexOf('/')))
                .Distinct()
                .ToArray();

            // Entries "app/" and "app/a.dll" give "app/"; adding "readme.txt" fails the All check
            // and yields an empty string.
            return rootFolders.Length == 1 && archive.Entries.All(e => e.FullName.Contains('/')) ? rootFolders[0] + "/" : string.Empty;
        }
    }
}
