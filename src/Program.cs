/*
 * Unpacks downloaded zip archives over the application folder, then starts Agent.dll through the
 * dotnet host. The first argument picks the mode: "-plugins" extracts each zip in every subfolder
 * of Plugins, and "-32" or "-64" extracts the newest zip in the application folder. Any other
 * argument goes straight to the launch. Both modes use Unzip, which keeps entries inside the
 * target folder and retries failed writes. Each step goes through Log into one in-memory string,
 * which is saved to update_log.txt after the agent starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace CoreUpdater
{
    internal class Program
    {
        private static readonly string Ds = Path.DirectorySeparatorChar.ToString();
        private static readonly string Dsa = Path.AltDirectorySeparatorChar.ToString();
        /// <summary>
        /// Caches the normalised base directory; the empty string means it has not been worked out
        /// yet.
        /// </summary>
        private static string _apppath = "";
        /// <summary>
        /// Starts as null; adding text to null gives just the text, so the first Log call needs no
        /// setup.
        /// </summary>
        private static string _log;

        private static void Main(string[] args)
        {
            // With no argument the process exits here, so nothing is logged, extracted or
            // launched.
            if (args.Length == 0)
            {
                Console.WriteLine(@"You cannot call this executable directly");
                Environment.Exit(0);
            }

            try
            {
                Log("args: " + args[0]);

                switch (args[0])
                {
                    case "-plugins":
                        InstallPlugins();
                        break;

                    case "-32":
                    case "-64":
                        InstallUpdate();
                        break;
                }
            }
            catch (Exception exception)
            {
                // Errors from either mode end up here, and the agent launch below still runs.
                Log("Error: " + exception.Message);
            }

            Thread.Sleep(2000);
            Log("Starting " + ExePath + "Agent.dll");

            // Quoting keeps a folder path that contains spaces as one argument to dotnet.
            Process.Start("dotnet", "\"" + ExePath + "Agent.dll\"");

            try
            {
                File.WriteAllText(ExePath + "update_log.txt", _log);
            }
            catch
            {
                try
                {
                    // If the usual log file can't be written, a uniquely named file is tried, and
                    // a failure there is dropped.
                    File.WriteAllText(ExePath + "update_log_" + Guid.NewGuid() + ".txt", _log);
                }
                catch
                {
                    // ignored
                }
            }
        }

        private static void InstallUpdate()
        {
            var filename = "";
            // If there are no zips, filename stays empty, so File.Exists gets the bare directory
            // path, returns false and "not found" is logged.
            var files = new DirectoryInfo(AppPath).GetFiles("*.zip").ToList();
            if (files.Count > 0)
            {
                filename = files.OrderByDescending(p => p.CreationTime)
                    .First()
                    .Name;
            }

            var path = AppPath;

            if (File.Exists(path + filename))
            {
                Log("Unzipping " + path + filename);

                try
                {
                    Unzip(path, filename);

                    Log("Deleting zip file");
                    try
                    {
                        // The zip is deleted once Unzip returns. Unzip logs failed entries without
                        // throwing, so a partly extracted archive is still deleted.
                        File.Delete(path + filename);
                    }
                    catch (Exception exception)
                    {
                        Log("Error: " + exception.Message);
                    }
                }
                catch (Exception e)
                {
                    Log("Error: " + e.Message);
                }
            }
            else
            {
                Log("Update " + path + filename + " not found");
            }
        }

        private static string AppPath
        {
            get
            {
                // Only the first call does the work below; later calls return the cached value.
                if (_apppath != "") return _apppath;

                _apppath = ExePath;
                Log("ExePath: " + ExePath);
                _apppath = _apppath.Replace(Dsa, Ds);

                if (!_apppath.EndsWith(Ds))
                    _apppath = _apppath + Ds;

                // First use also changes the process's current directory to the application
                // folder.
                Directory.SetCurrentDirectory(_apppath);
                return _apppath;
            }
        }

        private static string ExePath => AppDomain.CurrentDomain.BaseDirectory;

        private static void Unzip(string path, string name)
        {
            using var archive = ZipFile.OpenRead(path + name);
            // The trailing separator stops the StartsWith check from accepting sibling folders: a
            // base of /app/ does not match /app2/x.
            var basePath = Path.GetFullPath(path);
            if (!basePath.EndsWith(Ds))
                basePath = basePath + Ds;

            foreach (var entry in archive.Entries)
            {
                // GetFullPath resolves ".." segments, so an entry named "../x" lands outside
                // basePath and is skipped.
                var dest = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                if (!dest.StartsWith(basePath, StringComparison.Ordinal))
                {
                    Log("Error: entry " + entry.FullName + " is outside " + basePath);
                    continue;
                }

                var dir = Path.GetDirectoryName(dest);
                if (dir != null)
                {
                    Directory.CreateDirectory(dir);

                    // Up to five attempts, one second apart: i only grows after a failure, and
                    // success leaves through break.
                    for (var i = 0; i < 5;)
                    {
                        try
                        {
                            // Folder entries have no file name and are skipped, but still logged
                            // as extracted; empty files are written like any other.
                            if (entry.Name != "") entry.ExtractToFile(dest, true);
                            Log("Message: extracted " + dest);
                            break;
                        }
                        catch (Exception e)
                        {
                            Log("Error: " + dest + " : " + e.Message);
                            i++;
                            Thread.Sleep(1000);
                            if (i == 5) Log("Giving up on: " + dest);
                        }
                    }
                }
                else
                {
                    Log("Error: directory " + dest + " is null");
                }
            }
        }

        private static void InstallPlugins()
        {
            Log("Checking for plugin updates");
            // GetDirectories throws if Plugins does not exist, and Main logs that error.
            var path = AppPath + "Plugins" + Path.DirectorySeparatorChar;
            Log("Looking in " + path);

            var directories = Directory.GetDirectories(path);

            foreach (string directory in directories)
            {
                Log("Checking: " + directory);
                var zipFiles = Directory.GetFiles(directory, "*.zip");

                foreach (var zipFile in zipFiles)
                {
                    Log("Found: " + zipFile);
                    FileInfo fi = new FileInfo(zipFile);
                    var d = fi.Directory.FullName;

                    Log("Unzipping " + fi.Name + " to " + d);

                    // An exception from Unzip, such as from an unreadable archive, is not caught
                    // here. It ends the loop over the remaining plugins.
                    Unzip(d + Ds, fi.Name);

                    try
                    {
                        Log("Deleting " + zipFile);
                        File.Delete(zipFile);
                    }
                    catch (Exception e)
                    {
                        Log("Error deleting plugin zip: " + e.Message);
                    }
                }
            }
        }

        private static void Log(string txt)
        {
            // Text is printed only when output is not redirected, but it is always added to the
            // saved log.
            if (!Console.IsOutputRedirected) Console.WriteLine(txt);
            _log = _log + txt + Environment.NewLine;
        }
    }
}
