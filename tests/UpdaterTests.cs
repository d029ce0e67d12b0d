/*
 * Runs the built updater as a child process with `dotnet` in a new temporary install folder for
 * each test, then checks the files and the update_log.txt it leaves behind. xUnit makes a new
 * instance for each test, so the constructor sets up the folder and Dispose deletes it. Run marks
 * any call with arguments as one that restarts the agent, and Dispose then waits for agent.log
 * before deleting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace CoreUpdater.Tests
{
    /// <summary>
    /// Runs the built updater as the agent does: from a fresh install folder, in a child process.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A Guid keeps test folders apart; the install folder sits one level below, so an entry
        /// such as ../x.txt would land inside _root, where the test can check for it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "coreupdater-" + Guid.NewGuid());
        private readonly string _dir;
        private bool _agentStarted;

        public UpdaterTests()
        {
            _dir = Path.Combine(_root, "install");
            Directory.CreateDirectory(_dir);
            // These files are taken from the test's output folder; each runtimeconfig.json is
            // needed so that `dotnet` can start its dll.
            foreach (var file in new[] { "CoreUpdater.dll", "CoreUpdater.runtimeconfig.json", "Agent.dll", "Agent.runtimeconfig.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(_dir, file));
        }

        public void Dispose()
        {
            // The updater does not wait for the agent that it restarts: let the agent write its
            // line before the folder is deleted under it.
            if (_agentStarted) WaitForAgent();
            Directory.Delete(_root, true);
        }

        private bool WaitForAgent()
        {
            var agentLog = Path.Combine(_dir, "agent.log");
            // Polls up to 100 times at 100 ms, about ten seconds, and returns false if the agent
            // never wrote its line.
            for (var i = 0; i < 100 && !File.Exists(agentLog); i++) Thread.Sleep(100);
            return File.Exists(agentLog);
        }

        private (int ExitCode, string Output) Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = _dir, RedirectStandardOutput = true };
            info.ArgumentList.Add("CoreUpdater.dll");
            foreach (var arg in args) info.ArgumentList.Add(arg);
            using var process = Process.Start(info)!;
            // Set before the output is read, so Dispose still waits for the agent if a later step
            // throws.
            _agentStarted = args.Length > 0;
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>
        /// Throws if the updater wrote no log, so the no-argument test checks the file's absence
        /// directly.
        /// </summary>
        private string Log => File.ReadAllText(Path.Combine(_dir, "update_log.txt"));

        private static void Zip(string path, params string[] names)
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var name in names)
            {
                // Each entry's writer is disposed before the next entry is created.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write("content of " + name);
            }
        }

        [Fact]
        public void NoArgument_PrintsThatItCannotBeCalled_AndWritesNoLog()
        {
            var (exitCode, output) = Run();

            Assert.Equal(0, exitCode);
            Assert.Contains("You cannot call this executable directly", output);
            Assert.False(File.Exists(Path.Combine(_dir, "update_log.txt")));
        }

        [Fact]
        public void Update_UnpacksOnlyTheNewestZip_SkipsEntriesOutside_AndRestartsTheAgent()
        {
            Zip(Path.Combine(_dir, "old.zip"), "old.txt");
            // Gives new.zip a later timestamp than old.zip, so the updater must choose it as the
            // newest.
            Thread.Sleep(200);
            Zip(Path.Combine(_dir, "new.zip"), "sub/new.txt", "../x.txt");
            File.WriteAllText(Path.Combine(_dir, "emptied.txt"), "old");
            // Adds an empty entry, so unpacking must overwrite the existing emptied.txt with zero
            // bytes.
            using (var zip = ZipFile.Open(Path.Combine(_dir, "new.zip"), ZipArchiveMode.Update)) zip.CreateEntry("emptied.txt");

            Assert.Equal(0, Run("-64").ExitCode);

            Assert.Equal("content of sub/new.txt", File.ReadAllText(Path.Combine(_dir, "sub", "new.txt")));
            Assert.Equal("", File.ReadAllText(Path.Combine(_dir, "emptied.txt")));
            Assert.False(File.Exists(Path.Combine(_dir, "new.zip")));
            Assert.True(File.Exists(Path.Combine(_dir, "old.zip")));
            Assert.False(File.Exists(Path.Combine(_dir, "old.txt")));
            // ../x.txt would resolve to _root, one level above the install folder.
            Assert.False(File.Exists(Path.Combine(_root, "x.txt")));
            Assert.Contains("Error: entry ../x.txt is outside", Log);

            // The restart must be the last thing logged.
            var lastLine = Log.TrimEnd().Split(Environment.NewLine).Last();
            Assert.Equal("Starting " + _dir + Path.DirectorySeparatorChar + "Agent.dll", lastLine);
            Assert.True(WaitForAgent());
        }

        [Fact]
        public void Update_WithoutZip_LogsNotFound_AndEndsNormally()
        {
            Assert.Equal(0, Run("-32").ExitCode);

            // The logged path is the install folder with a trailing separator.
            Assert.Contains("Update " + _dir + Path.DirectorySeparatorChar + " not found", Log);
        }

        [Fact]
        public void Plugins_UnpacksEachZipIntoItsOwnFolder_AndDeletesIt()
        {
            var one = Directory.CreateDirectory(Path.Combine(_dir, "Plugins", "one")).FullName;
            var two = Directory.CreateDirectory(Path.Combine(_dir, "Plugins", "two")).FullName;
            Zip(Path.Combine(one, "a.zip"), "a.txt", "lib/a2.txt");
            Zip(Path.Combine(two, "b.zip"), "b.txt");

            Assert.Equal(0, Run("-plugins").ExitCode);

            Assert.True(File.Exists(Path.Combine(one, "a.txt")));
            Assert.True(File.Exists(Path.Combine(one, "lib", "a2.txt")));
            Assert.True(File.Exists(Path.Combine(two, "b.txt")));
            Assert.False(File.Exists(Path.Combine(one, "a.zip")));
            Assert.False(File.Exists(Path.Combine(two, "b.zip")));
        }

        [Fact]
        public void Log_WhenUpdateLogCannotBeWritten_LandsInAUniqueFile()
        {
            // A folder named update_log.txt stops the updater from writing that file, so its log
            // must go to a fallback file.
            Directory.CreateDirectory(Path.Combine(_dir, "update_log.txt"));

            Run("-32");

            var fallback = Assert.Single(Directory.GetFiles(_dir, "update_log_*.txt"));
            Assert.Contains("args: -32", File.ReadAllText(fallback));
        }

        [Fact]
        public void Replace_UsesTheComparison_AndDoesNotLoopWhenNewValueHoldsOld()
        {
            // Case-insensitive matching replaces both "a" and "A"; the search continues after each
            // inserted "[a]", so its own "a" is not replaced again, giving "[a]-[a]-b".
            Assert.Equal("[a]-[a]-b", Extensions.Replace("a-A-b", "a", "[a]", StringComparison.OrdinalIgnoreCase));
        }
    }
}
