/*
 * Launches the client in a loop. It asks the server for the latest version number, installs that
 * build into a "version{N}" folder under the app path, and runs the newest installed folder as a
 * child worker process. The worker's exit code decides what happens next: update, wait and retry,
 * or stop. Console output is kept to a temporary area tracked by Program.CursorOffset and
 * Program.TemporaryHeight.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using TeamRobot;

namespace garmetra
{
    public class Driver
    {
        private const string STATIC_URL = "https://static2.dranenix.com/wowsite/client/";

        private readonly ClientServices _services;
        private readonly string _appPath;
        private readonly bool _debug;

        public Driver(ClientServices services, string appPath, bool debug)
        {
            _services = services;
            _appPath = appPath;
            _debug = debug;
        }

        private string VersionFolder(int ver)
        {
            return Path.Combine(_appPath, string.Format("version{0}", ver));
        }

        /// <summary>
        /// Exit code 0 ends the loop, and so does any negative code. Code 1 updates and reruns;
        /// code 4 waits two minutes; any other positive code waits 60 s. Both waits drop to 10 s
        /// under a debugger.
        /// </summary>
        public async Task StartAsync()
        {
            Console.WriteLine();
            Program.CursorOffset = Console.CursorTop;
            Program.TemporaryTop = Console.CursorTop;
            await UpdateAsync();
            int exitCode;
            do
            {
                Console.SetCursorPosition(0, Program.CursorOffset);
                Program.ClearTemporary();
                Program.TemporaryHeight = 0;
                var ver = FindLatestInstalledVersion();
                exitCode = RunVersion(ver);
                if (exitCode == 1)
                {
                    await UpdateAsync();
                }
                else if (exitCode == 4)
                {
                    Console.SetCursorPosition(0, Program.CursorOffset);
                    Program.ClearTemporary();
                    Program.TemporaryHeight = 1;
                    Console.WriteLine("Connection/transient error, waiting a couple minutes to try reconnecting...");
                    await Task.Delay(Debugger.IsAttached ? 10 * 1000 : 120 * 1000);
                }
                else if (exitCode != 0)
                {
                    Console.SetCursorPosition(0, Program.CursorOffset);
                    Program.ClearTemporary();
                    Program.TemporaryHeight = 1;
                    Console.WriteLine("An unexpected error happened, the client will automatically restart in 60 seconds...");
                    await Task.Delay(Debugger.IsAttached ? 10 * 1000 : 60 * 1000);
                }
            } while (exitCode > 0);
        }

        /// <summary>
        /// Prefers a native garmetra.exe in the version folder and otherwise runs garmetra.dll
        /// through dotnet. It passes "worker" and this process's SimVersion, then blocks until the
        /// child exits and returns its exit code.
        /// </summary>
        private int RunVersion(int ver)
        {
            ProcessStartInfo info;
            var exe = Path.Combine(VersionFolder(ver), "garmetra.exe");
            if (!File.Exists(exe))
            {
                var dll = Path.Combine(VersionFolder(ver), "garmetra.dll");
                info = new ProcessStartInfo("dotnet")
                {
                    UseShellExecute = false,
                    Arguments = string.Format("\"{0}\" worker {1}", dll, _services.WowOptions.SimVersion)
                };
            }
            else
            {
                info = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    Arguments = string.Format("worker {0}", _services.WowOptions.SimVersion)
                };
            }
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// The latest-version request starts before the local folder scan so the two overlap.
        /// Version folders other than the latest are removed first; failures there are ignored.
        /// Installation happens when the versions differ, or always in debug mode, with up to three
        /// attempts and a random 3–7 s wait between them. The finally block restores the cursor to
        /// CursorOffset.
        /// </summary>
        private async Task UpdateAsync()
        {
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            Console.WriteLine("DraneNix client checking for latest version...");
            Program.TemporaryHeight++;
            try
            {
                var latestVer = GetLatestVersionAsync();
                var installedVer = FindLatestInstalledVersion();
                var ver = await latestVer;

                try
                {
                    DeleteOldVersions(ver);
                }
                catch { }

                if (ver != installedVer || _debug)
                {
                    var retry = 3;
                    while (retry > 0)
                    {
                        try
                        {
                            Program.ClearTemporary();
                            Program.TemporaryHeight = 0;
                            Console.WriteLine(string.Format("Updating to version {0}...", ver));
                            Program.TemporaryHeight++;

                            var verFolder = VersionFolder(ver);

                            // In debug mode a garmetra.dll that cannot be deleted ends the update
                            // quietly instead of retrying.
                            if (_debug)
                            {
                                try
                                {
                                    var dll = Path.Combine(verFolder, "garmetra.dll");
                                    if (File.Exists(dll))
                                    {
                                        File.Delete(dll);
                                    }
                                }
                                catch
                                {
                                    return;
                                }
                            }

                            TrUtil.EmptyOrCreateDirectory(verFolder);
                            await Task.Delay(300);

                            if (_debug)
                            {
                                // Debug mode copies this running build into the folder, so it must
                                // already be the server's latest version.
                                if (_services.WowOptions.SimVersion != ver) // Sanity check that this is actually the latest version
                                {
                                    throw new InvalidOperationException("Cannot used debug mode unless this is the latest version.");
                                }
                                CopySelfAsVersion(ver);
                            }
                            else
                            {
                                await InstallLatestVersionAsync(ver);
                            }

                            break;
                        }
                        catch
                        {
                            retry--;
                            Program.ClearTemporary();
                            Program.TemporaryHeight = 0;
                            if (retry <= 0)
                            {
                                throw new ChillInvalidOperationException("Could not update. Try exiting and manually deleting any versionXXX folders, then start again.");
                            }
                            Console.WriteLine("Retrying update, file was in use...");
                            Program.TemporaryHeight++;
                            await Task.Delay(new Random().Next(3000, 7000));
                        }
                    }
                }
            }
            finally
            {
                Program.ClearTemporary();
                Program.TemporaryHeight = 0;
                Console.SetCursorPosition(0, Program.CursorOffset);
            }
        }

        /// <summary>
        /// Parses the suffix after the seven-character "version" prefix, so "version12" gives 12.
        /// Returns 0 when no such folder exists; a non-numeric suffix throws FormatException.
        /// </summary>
        private int FindLatestInstalledVersion()
        {
            var maxVer = 0;
            var di = new DirectoryInfo(_appPath);

            var dirs = di.GetDirectories();
            foreach (var dir in dirs)
            {
                if (dir.Name.StartsWith("version"))
                {
                    maxVer = Math.Max(maxVer, int.Parse(dir.Name.Substring(7)));
                }
            }

            return maxVer;
        }

        private async Task<int> GetLatestVersionAsync()
        {
            using (var response = await _services.HttpGarmetra.Client.GetAsync("api/wow/sim/version2"))
            {
                return int.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Deletes every version folder whose number differs from latest, including the currently
        /// installed one when a newer version exists; UpdateAsync then installs the new one.
        /// </summary>
        private void DeleteOldVersions(int latest)
        {
            var di = new DirectoryInfo(_appPath);

            var dirs = di.GetDirectories();
            foreach (var dir in dirs)
            {
                if (dir.Name.StartsWith("version"))
                {
                    if (int.Parse(dir.Name.Substring(7)) != latest)
                    {
                        dir.Delete(true);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the app folder's top-level files and every subfolder except the target version
        /// folder and "cache" into the version folder.
        /// </summary>
        private void CopySelfAsVersion(int ver)
        {
            var folder = VersionFolder(ver);
            // The lock file "zamr" is held open by this process, so it cannot be copied.
            foreach (var f in Directory.GetFiles(_appPath).Where(x => Path.GetFileName(x) != "zamr"))
            {
                File.Copy(f, Path.Combine(folder, Path.GetFileName(f)));
            }

            var di = new DirectoryInfo(_appPath);

            var dirs = di.GetDirectories();
            foreach (var dir in dirs)
            {
                if (dir.Name != string.Format("version{0}", ver) && dir.Name != "cache")
                {
                    TrUtil.CopyDirectory(dir.FullName, Path.Combine(folder, dir.Name));
                }
            }
        }

        private async Task InstallLatestVersionAsync(int ver)
        {
            var verFolder = VersionFolder(ver);

            string filename;
            // A native exe beside the launcher selects the Windows package; otherwise the portable
            // package is downloaded.
            if (File.Exists(Path.Combine(_appPath, "garmetra.exe")))
            {
                filename = string.Format("DraneNixClient-win-{0}.zip", ver);
            }
            else
            {
                filename = string.Format("DraneNixClient-any-{0}.zip", ver);
            }

            string zipPath = Path.Combine(_appPath, filename);
            using (var stream = await _services.HttpCdn.Client.GetStreamAsync(filename))
            {
                using (var fileStream = File.Create(zipPath))
                {
                    stream.CopyTo(fileStream);
                }
            }

            var tempFolder = Path.Combine(_appPath, "temp");
            TrUtil.EmptyOrCreateDirectory(tempFolder);
            await Task.Delay(300);
            // The archive is extracted into a scratch "temp" folder. Its DraneNixClient subfolder
            // becomes the version folder, then the scratch folder and the zip are removed.
            ZipFile.ExtractToDirectory(zipPath, tempFolder);
            TrUtil.CopyDirectory(Path.Combine(tempFolder, "DraneNixClient"), verFolder);
            TrUtil.EmptyOrCreateDirectory(tempFolder);
            await Task.Delay(300);
            Directory.Delete(tempFolder);
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
        }
    }
}
