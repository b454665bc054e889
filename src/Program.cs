/*
 * Runs the client's startup and shutdown. The first argument selects worker mode, or debug mode
 * for the Driver; an attached debugger forces worker mode. Startup sets the invariant culture,
 * deletes .pdb files and takes an exclusive handle on a lock file in the application folder so a
 * second copy cannot run there. It then builds configuration and services and hands control to a
 * Worker or a Driver. Each exception kind becomes an exit code, and Exit disconnects, saves
 * settings and prints any error before ending the process. Static cursor fields track where
 * persistent console output ends and which rows form a temporary region that can be erased.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using TeamRobot;
using TeamRobot.Wow;
using TeamRobot.Wow.Simulator;
using TeamRobot.Wow.Simulator.Data;
using TeamRobot.Wow.Simulator.Services;

namespace garmetra
{
    /// <summary>
    /// Static state here is shared with Worker, which reads and advances the cursor fields and sets
    /// the exit flags.
    /// </summary>
    public class Program
    {
        public const string WEB_HOST = "www.simreports.example";
        public const string CLIENT_ENDPOINT_HOST = "sim-client.example";
        public const string NOTIFY_HOST = "sim-notify.example";
        public const int GLONET_IDLE_MS = 180000;

        private static ClientServices _services;
        private static string _appBasePath;
        private static string _csvFolder;
        private static string _logFolder;
        /// <summary>
        /// Console row where this process's output began; ClearEntireConsole erases everything from
        /// here down to CursorOffset.
        /// </summary>
        public static int OriginalCursorOffset;
        /// <summary>
        /// Row where the next persistent block is written; Worker moves it down as messages become
        /// permanent.
        /// </summary>
        public static int CursorOffset;
        /// <summary>
        /// Top row of the erasable region; TemporaryHeight is its row count, and zero means
        /// ClearTemporary does nothing.
        /// </summary>
        public static int TemporaryTop;
        public static int TemporaryHeight;

        /// <summary>
        /// Passed to Environment.Exit: 0 normal, 1 upgrade required, 2 Ctrl+C, 3 error or failed
        /// worker, 4 network failure or keep-alive ping error.
        /// </summary>
        private static int ExitCode;
        public static string ExitError;
        /// <summary>
        /// When set, Exit skips both the "Disconnecting..." banner and the error message.
        /// </summary>
        public static bool ExitSilent;
        /// <summary>
        /// Makes Exit wait for a key before ending, so a final message stays readable.
        /// </summary>
        public static bool ExitOnKeyPress;
        /// <summary>
        /// True when the error implements INonCriticalException; the support-request hint is then
        /// left out.
        /// </summary>
        public static bool ExitErrorIsChill;

        public static void Main(string[] args)
        {
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
            var isWorker = args != null && args.Length > 0 && args[0] == "worker";
            var debug = args != null && args.Length > 0 && args[0] == "debug";
            // Under a debugger the real arguments are replaced, and the simulator version from a
            // fresh WowSettings becomes the id parsed below.
            if (Debugger.IsAttached)
            {
                isWorker = true;
                args = new[] { "worker", new WowSettings().SimVersion.ToString() };
            }
            FileStream fileLock = null;
            ExitCode = 0;
            try
            {
                // Ctrl+C sets code 2 and calls Exit with fromCancel true, which skips console
                // redrawing, settings saving and error printing. Environment.Exit inside Exit ends
                // the process from the handler.
                Console.CancelKeyPress += (sender, e) =>
                {
                    ExitCode = 2;
                    Exit(isWorker, true);
                };
                _appBasePath = TrUtil.ApplicationBasePath();
                var lockFile = Path.Combine(_appBasePath, "zamr");
                // The file must exist because the exclusive open below uses FileMode.Open.
                if (!File.Exists(lockFile))
                {
                    File.WriteAllText(lockFile, "");
                }
                foreach (var pdb in Directory.GetFiles(_appBasePath, "*.pdb"))
                {
                    try
                    {
                        File.Delete(pdb);
                    }
                    catch { }
                }
                if (isWorker)
                {
                    // Trailing separators are trimmed first; otherwise GetParent would return the
                    // application folder itself instead of its parent.
                    var dir = Directory.GetParent(_appBasePath.TrimEnd('\\').TrimEnd('/'));
                    foreach (var pdb in dir.GetFiles("*.pdb"))
                    {
                        try
                        {
                            pdb.Delete();
                        }
                        catch { }
                    }
                }
                try
                {
                    // FileShare.None makes a second instance started from the same folder fail
                    // here. The handle stays open until the finally block disposes it.
                    fileLock = File.Open(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch
                {
                    throw new ChillInvalidOperationException("The GARMETRA client is already running. If you want to run multiple on the same machine, copy the entire client folder to another folder and start it from there.");
                }
                Console.ForegroundColor = ConsoleColor.Gray;
                OriginalCursorOffset = Console.CursorTop;
                Initialize(isWorker);
                if (isWorker)
                {
                    // The second argument is parsed as the id passed to Worker; a missing or
                    // non-numeric value throws and ends with code 3.
                    var id = int.Parse(args[1]);
                    var worker = new Worker(_services, _appBasePath, _csvFolder, id);
                    if (!worker.Start())
                    {
                        ExitCode = 3;
                    }
                }
                else
                {
                    var driver = new Driver(_services, _appBasePath, debug);
                    driver.StartAsync().Wait();
                }
            }
            catch (Exception ex) when (ex.IsOfTypes(typeof(SimUpgradeException)))
            {
                ExitCode = 1;
            }
            catch (Exception ex) when (ex.IsNetwork())
            {
                // Network failures clear all client output and are logged. A failure while logging
                // is swallowed so Exit still runs.
                ClearEntireConsole();
                ExitCode = 4;
                try
                {
                    _services?.Logger?.LogExceptionAsync(ex).Wait();
                }
                catch { }
            }
            catch (Exception ex)
            {
                // The message comes from GetFirstReal's result, but ex itself is logged, and only
                // for errors that are not INonCriticalException.
                var real = ex.GetFirstReal();
                ExitCode = 3;
                ExitError = real.Message;
                ExitErrorIsChill = real is INonCriticalException;
                if (!(real is INonCriticalException))
                {
                    try
                    {
                        _services?.Logger?.LogExceptionAsync(ex).Wait();
                    }
                    catch { }
                }
            }
            finally
            {
                // The lock is released here because Exit ends the process through Environment.Exit
                // and never returns.
                fileLock?.Dispose();
                Exit(isWorker, false);
            }
        }

        /// <summary>
        /// Depends on _appBasePath being set. The optional JSON settings file is added after the
        /// in-memory defaults, so any host values it contains override them. Also creates the logs
        /// and cache folders under the application folder.
        /// </summary>
        private static void Initialize(bool worker)
        {
            var settingsPath = ClientUserSettings.SettingsPath(_appBasePath, worker);
            var config = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string>()
                {
                    { "WowSettings:SimNotifierHost", NOTIFY_HOST },
                    { "WowSettings:SimWebHost", WEB_HOST }
                })
                .SetBasePath(_appBasePath)
                .AddJsonFile(settingsPath, true)
                .Build();
            _logFolder = Path.Combine(_appBasePath, "logs");
            if (!Directory.Exists(_logFolder))
            {
                Directory.CreateDirectory(_logFolder);
            }
            _services = new ClientServices(config, _logFolder, CLIENT_ENDPOINT_HOST);
            _csvFolder = Path.Combine(_appBasePath, "cache");
            if (!Directory.Exists(_csvFolder))
            {
                Directory.CreateDirectory(_csvFolder);
            }
        }

        /// <summary>
        /// Order matters: the temporary region is cleared, services are disconnected, worker
        /// settings are saved and services disposed before the error is printed at CursorOffset.
        /// Then comes the optional key wait, console reset and process exit. With fromCancel every
        /// drawing and saving step is skipped.
        /// </summary>
        private static void Exit(bool worker, bool fromCancel)
        {
            if (worker && !fromCancel)
            {
                ClearTemporary();
                TemporaryHeight = 0;
            }
            if (_services != null)
            {
                if (worker && !ExitSilent && !fromCancel)
                {
                    // The two lines become the temporary region, so the ClearTemporary after
                    // disconnecting erases them.
                    Console.SetCursorPosition(0, CursorOffset);
                    TemporaryTop = CursorOffset;
                    TemporaryHeight = 2;
                    Console.WriteLine("Disconnecting...");
                    Console.WriteLine();
                }
                _services.DisconnectAsync().Wait();
                if (worker && !fromCancel)
                {
                    ClearTemporary();
                    TemporaryHeight = 0;
                    try
                    {
                        // Save failures are ignored so shutdown always reaches Environment.Exit.
                        _services.SaveUserSettings(_appBasePath, true);
                    }
                    catch { }
                }
                _services.Dispose();
            }
            if (ExitError != null && !ExitSilent && !fromCancel)
            {
                Console.SetCursorPosition(0, CursorOffset);
                Console.WriteLine();
                ConsoleUtil.WriteColoredLine(ExitError, ConsoleColor.Red);
                Console.WriteLine();
                if (!ExitErrorIsChill)
                {
                    Console.WriteLine("Please go to the Contact page at simreports.example and submit a technical support request if this error persists.");
                    Console.WriteLine();
                }
            }
            // A worker that ends on the keep-alive's ping error gets exit code 4, the same as a
            // network failure.
            if (ExitCode == 0 && worker && ExitError == ClientServices.PING_ERROR_MESSAGE)
            {
                ExitCode = 4;
            }
            if (ExitOnKeyPress)
            {
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey(true);
            }
            Console.CursorVisible = true;
            Console.ResetColor();
            Environment.Exit(ExitCode);
        }

        /// <summary>
        /// Erases only the region recorded in TemporaryTop and TemporaryHeight; callers reset the
        /// height themselves.
        /// </summary>
        public static void ClearTemporary()
        {
            if (TemporaryHeight > 0)
            {
                ConsoleUtil.ClearRegion(TemporaryTop, TemporaryHeight);
            }
        }

        /// <summary>
        /// Example: OriginalCursorOffset 5 and CursorOffset 12 clear rows 5 to 11. Both offsets
        /// then point back to row 5.
        /// </summary>
        public static void ClearEntireConsole()
        {
            ClearTemporary();
            TemporaryHeight = 0;
            Console.SetCursorPosition(0, OriginalCursorOffset);
            ConsoleUtil.ClearRegion(OriginalCursorOffset, CursorOffset - OriginalCursorOffset);
            CursorOffset = OriginalCursorOffset;
            TemporaryTop = CursorOffset;
        }
    }

    /// <summary>
    /// Wraps an HttpClient. Configure points it at the client endpoint host over HTTPS and asks for
    /// gzip responses.
    /// </summary>
    public class SimClientHttpClient
    {
        public HttpClient Client { get; }

        public SimClientHttpClient(HttpClient client)
        {
            Client = client;
        }

        public static void Configure(HttpClient client)
        {
            client.BaseAddress = new Uri($"https://{Program.CLIENT_ENDPOINT_HOST}/");
            client.DefaultRequestHeaders.Add("Accept-Encoding", "gzip");
        }
    }
}
