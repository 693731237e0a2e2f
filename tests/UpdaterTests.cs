/*
 * Tests the built Updater by starting it as a child process through dotnet with an app name and an
 * install directory, then checking what it printed and what it left on disk. Each test makes its
 * own temporary install directory holding old.txt and a firmware zip, so tests share no files. Run
 * closes stdin and reads both output streams before waiting for exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// When run, the script writes ran.txt beside itself, which lets a test see that the
        /// updated app was started.
        /// </summary>
        const string Script = "#!/bin/sh\necho ran > \"$(dirname \"$0\")/ran.txt\"\n";

        // Runs the built Updater as the application to be updated starts it; returns what it printed.
        static string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Updater.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // Closing stdin means the child gets end-of-input at once if it reads; stderr is
                // read and discarded.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // Makes a new installDir holding old.txt and firmware/newApp.zip with the given entries, all executable.
        static string MakeInstallDir(params (string Name, string Text)[] entries)
        {
            // The random folder sits above "install", so "../outside.txt" would resolve into that
            // unique folder rather than a shared one.
            string installDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "install");
            Directory.CreateDirectory(Path.Combine(installDir, "firmware"));
            File.WriteAllText(Path.Combine(installDir, "old.txt"), "old");
            using (ZipArchive zip = ZipFile.Open(Path.Combine(installDir, "firmware", "newApp.zip"), ZipArchiveMode.Create))
            {
                foreach (var (name, text) in entries)
                {
                    ZipArchiveEntry entry = zip.CreateEntry(name);
                    // Octal 755 is 493; shifted into the upper 16 bits, it marks each entry as
                    // rwxr-xr-x in the zip's Unix mode field.
                    entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                    using (var writer = new StreamWriter(entry.Open()))
                        writer.Write(text);
                }
            }
            return installDir;
        }

        /// <summary>
        /// Entries sit either under an app/ top folder or at the zip root; both cases must land
        /// directly in installDir.
        /// </summary>
        [Theory]
        [InlineData("app/")]
        [InlineData("")]
        public void AppliesUpdateAndStartsApp(string top)
        {
            string installDir = MakeInstallDir((top + "old.txt", "new"), (top + "sub/lib.txt", "lib"), (top + "run.sh", Script));

            string output = Run("run.sh", installDir);

            Assert.Contains("Update complete.", output);
            Assert.Equal("new", File.ReadAllText(Path.Combine(installDir, "old.txt")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(installDir, "sub", "lib.txt")));
            Assert.False(Directory.Exists(Path.Combine(installDir, "app")));
            Assert.False(File.Exists(Path.Combine(installDir, "firmware", "newApp.zip")));
            string marker = Path.Combine(installDir, "ran.txt");
            // The app is started without being awaited, so this polls up to 100 times at 100 ms,
            // about ten seconds.
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void PrintsUsageWithOneArgument()
        {
            Assert.Contains("Usage: Updater.exe <exeName> <installDir>", Run("run.sh"));
        }

        [Fact]
        public void RefusesEntryOutsideInstallDir()
        {
            string installDir = MakeInstallDir(("app/run.sh", Script), ("../outside.txt", "outside"));

            string output = Run("app/run.sh", installDir);

            Assert.Contains("Failed to extract update: Entry is outside the target directory: ../outside.txt", output);
            // The refused entry must not exist in the random parent folder.
            Assert.False(File.Exists(Path.Combine(installDir, "..", "outside.txt")));
            Assert.DoesNotContain("Launching updated app...", output);
        }

        [Fact]
        public void ReportsAppThatCannotStart()
        {
            string installDir = MakeInstallDir(("app/old.txt", "new"));

            string output = Run("missing.sh", installDir);

            Assert.Contains("Failed to launch app:", output);
            // Even when launching fails, "Update complete." is still the last line printed.
            Assert.EndsWith("Update complete." + Environment.NewLine, output);
        }
    }
}
