/*
 * Runs the worker-mode console session. It prints the version, checks the connection,
 * authenticates, and shows the saved run mode or asks for one. It then connects and hands control
 * to the services' worker loop, which reports back through status and run-finished callbacks.
 * Meanwhile a background task waits for a key and opens a menu to exit, change the run mode, log
 * out, or set the Global Network mode and daily schedule. Drawing follows the layout Program
 * keeps: clear the temporary region, write at CursorOffset, record the rows written in
 * TemporaryHeight. One CancellationTokenSource stops the keep-alive task and suppresses later
 * status drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TeamRobot;
using TeamRobot.Wow;
using TeamRobot.Wow.Simulator;
using TeamRobot.Wow.Simulator.Data;
using TeamRobot.Wow.Simulator.Services;

namespace garmetra
{
    public class Worker
    {
        readonly ClientServices _services;
        readonly string _appBasePath;
        readonly string _csvFolder;
        readonly int _driverVersion;
        /// <summary>
        /// Guards _inMenu and the status drawing, so the menu does not open while the status is
        /// being drawn.
        /// </summary>
        readonly Object _printLock = new Object();
        /// <summary>
        /// Row of the two-line run-mode block, which WriteRunMode rewrites in place after each mode
        /// change.
        /// </summary>
        int _runModeCursorOffset;
        /// <summary>
        /// While true, WriteStatus draws nothing, so callbacks from the worker loop cannot
        /// overwrite the open menu.
        /// </summary>
        bool _inMenu;
        /// <summary>
        /// Last status text shown; null is displayed as "initializing...".
        /// </summary>
        string _status;
        SimReport _lastReport;
        long _lastRunTime;
        /// <summary>
        /// Created in RunWorker; WriteStatus, the menu and RequestCancellation all read it, so they
        /// must run only after RunWorker has started.
        /// </summary>
        CancellationTokenSource _tokenSource;

        public Worker(ClientServices services, string appPath, string csvFolder, int driverVersion)
        {
            _services = services;
            _appBasePath = appPath;
            _csvFolder = csvFolder;
            _driverVersion = driverVersion;
        }

        /// <summary>
        /// If authentication fails it returns true with nothing more shown. If ConnectAsync returns
        /// false, the final expression is true without running RunWorker; otherwise the result of
        /// RunWorker is returned.
        /// </summary>
        public bool Start()
        {
            Console.WriteLine();
            ConsoleUtil.WriteInfoMessage("Gear Simulator client ", $"version {_services.WowOptions.SimVersion}", " loaded.");
            Console.WriteLine();
            // Authentication output starts at this row and is later overwritten by the "User
            // connected" line.
            Program.CursorOffset = Console.CursorTop;
            Console.WriteLine();
            _services.CheckConnectionAsync().Wait();
            var auth = new Authenticator(_services, _appBasePath);
            if (!auth.Authenticate())
            {
                return true;
            }
            Console.SetCursorPosition(0, Program.CursorOffset);
            ConsoleUtil.WriteInfoMessage("User ", _services.UserOptions.Username, " connected.");
            Console.WriteLine();
            // The run-mode block starts here, and persistent output continues from the same row.
            Program.CursorOffset = _runModeCursorOffset = Console.CursorTop;
            if (_services.UserOptions.RunMode == RunModes.None)
            {
                ChooseRunMode(true);
            }
            else
            {
                WriteRunMode();
            }
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine();
            // Three blank rows are left for the run-mode block before the live status area begins.
            Program.CursorOffset = Console.CursorTop;
            Program.TemporaryTop = Program.CursorOffset;
            return !ConnectAsync().Result || RunWorker();
        }

        /// <summary>
        /// "Connecting..." is a one-row temporary region and is erased whatever the result. On
        /// refusal the message stays permanent, the offsets move below it, and ExitOnKeyPress makes
        /// Exit wait for a key. Services are initialized only after a successful connect.
        /// </summary>
        async Task<bool> ConnectAsync()
        {
            Program.TemporaryHeight = 1;
            Console.WriteLine("Connecting...");
            var success = await _services.ConnectAsync(_appBasePath);
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            Console.SetCursorPosition(0, Program.CursorOffset);
            if (!success)
            {
                ConsoleUtil.WriteColoredLine("Could not connect: too many clients already connected.", ConsoleColor.Red);
                Console.WriteLine();
                Console.WriteLine("Free users can have one client, premium can have 100 clients connected.");
                Console.WriteLine();
                Program.CursorOffset = Program.TemporaryTop = Console.CursorTop;
                Program.ExitOnKeyPress = true;
                return false;
            }
            await _services.InitializeAsync();
            return true;
        }

        /// <summary>
        /// The keep-alive task shares the token source, so cancelling it from the menu or after
        /// Worker.Run returns stops both. Worker.Run blocks until the worker loop ends. An upgrade
        /// exception clears the console, shows the notice and is rethrown for Program's exit code
        /// 1. Cancellation exceptions end the method normally.
        /// </summary>
        private bool RunWorker()
        {
            _tokenSource = new CancellationTokenSource();
            using (_tokenSource)
            {
                try
                {
                    var keepAliveTask = _services.KeepAliveAsync(_appBasePath, _tokenSource);
                    WriteStatus();
                    WaitForMenu();
                    string chunkQueueName = null, chunkTableName = null;
                    // The chunk names are read under QueueLock and passed only when both the queue
                    // and its info are present; otherwise both stay null.
                    lock (_services.QueueLock)
                    {
                        if (_services.DbChunkQueue != null && _services.ChunkQueueInfo != null)
                        {
                            chunkQueueName = _services.ChunkQueueInfo.Name;
                            chunkTableName = _services.ChunkTableInfo.Name;
                        }
                    }
                    _services.Worker.Run(HandleRunFinished, SimpleStatus, HandleStatus, chunkQueueName, chunkTableName, _csvFolder, _tokenSource.Token);
                    _tokenSource.Cancel();
                    // Cancelling before waiting is required, or the Wait would block on a
                    // keep-alive loop that never ends.
                    keepAliveTask.Wait();
                    return true;
                }
                catch (Exception ex) when (ex.IsOfTypes(typeof(SimUpgradeException)))
                {
                    Program.ClearEntireConsole();
                    ShowUpdateMessage();
                    throw;
                }
                catch (Exception ex) when (ex.IsCancellation())
                {
                    // pass
                }
            }
            return true;
        }

        /// <summary>
        /// The notice becomes a one-row temporary region, and the one-second pause keeps it visible
        /// before the process exits.
        /// </summary>
        private void ShowUpdateMessage()
        {
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            Console.SetCursorPosition(0, Program.CursorOffset);
            ConsoleUtil.WriteColoredLine("An update is required to continue simulating. Exiting and checking for update...", ConsoleColor.Yellow);
            Program.TemporaryHeight = 1;
            Task.Delay(1000).Wait();
        }

        /// <summary>
        /// Only a non-empty text that differs from the current one causes a redraw, so repeated
        /// messages do not make the screen flicker.
        /// </summary>
        private void SimpleStatus(string status)
        {
            if (!string.IsNullOrEmpty(status) && _status != status)
            {
                _status = status;
                WriteStatus();
            }
        }

        /// <summary>
        /// Runtime is recorded only when both TotalMs and Iterations are positive. Messages
        /// starting "status_" or "summary_" are replaced by readable text; other non-empty messages
        /// are shown as they are.
        /// </summary>
        private void HandleStatus(SimStatusMessage status)
        {
            if (status.TotalMs > 0 && status.Iterations > 0)
            {
                _services.RecordClientRuntime(status.TotalMs, status.Iterations, status.SubSpec, status.Boss, status.IsGlobalNetwork);
            }
            var stext = status.Message;
            if (!string.IsNullOrEmpty(stext))
            {
                if (stext.StartsWith("status_"))
                {
                    if (status.IsGlobalNetwork)
                    {
                        stext = "Running global network sim (your own sims will automatically cancel this)...";
                    }
                    else
                    {
                        if (status.ChunkNumber > 0)
                        {
                            stext = $"{status.Count} setups of chunk {status.ChunkNumber} processed...";
                        }
                        else
                        {
                            stext = $"{status.Count} setups processed...";
                        }
                    }
                }
                else if (stext.StartsWith("summary_"))
                {
                    if (status.IsGlobalNetwork)
                    {
                        stext = "Running global network sim (your own sims will automatically cancel this)...";
                    }
                    else
                    {
                        // Example: "summary_40_100" splits into summary, 40 and 100 and shows "40
                        // of 100 setups processed...". With fewer than two underscores, parts[2]
                        // throws IndexOutOfRangeException.
                        var parts = stext.Split('_');
                        stext = parts[1] + " of " + parts[2] + " setups processed...";
                    }
                }
                if (_status != stext)
                {
                    _status = stext;
                    WriteStatus();
                }
            }
        }

        private void HandleRunFinished(SimReport report, long runTimeMs)
        {
            _status = "Simulation complete!";
            _lastReport = report;
            _lastRunTime = runTimeMs;
            WriteStatus();
        }

        /// <summary>
        /// The two rows become the temporary region. Once the token is cancelled, WriteStatus
        /// returns early, so this message stays on screen until Exit clears it.
        /// </summary>
        private void RequestCancellation()
        {
            Program.TemporaryHeight = 2;
            Console.SetCursorPosition(0, Program.CursorOffset);
            ConsoleUtil.WriteColoredLine("cancelling and exiting, please wait...", ConsoleColor.Yellow);
            Console.WriteLine();
            _tokenSource.Cancel();
        }

        /// <summary>
        /// Runs under _printLock so the menu cannot open mid-draw. The status block is 4 rows, or 9
        /// when a last report is shown, and TemporaryHeight is set to match so the next redraw
        /// erases exactly that. Success is green, Error red, any other status yellow.
        /// </summary>
        private void WriteStatus()
        {
            lock (_printLock)
            {
                if (_inMenu)
                {
                    return;
                }
                if (_tokenSource.IsCancellationRequested)
                {
                    return;
                }
                Program.ClearTemporary();
                Console.SetCursorPosition(0, Program.CursorOffset);
                Program.TemporaryHeight = 4;
                ConsoleUtil.WriteColoredLine("Press any key to open the main menu at any time.", ConsoleColor.White);
                Console.WriteLine();
                Console.WriteLine(_status ?? "initializing...");
                Console.WriteLine();
                if (_lastReport != null)
                {
                    Program.TemporaryHeight += 5;
                    Console.WriteLine("last completed run:");
                    Console.Write("  status:   ");
                    ConsoleUtil.WriteColored(_lastReport.Status.ToString(), _lastReport.Status == SimRunStatuses.Success ? ConsoleColor.Green : (_lastReport.Status == SimRunStatuses.Error ? ConsoleColor.Red : ConsoleColor.Yellow));
                    Console.WriteLine();
                    Console.WriteLine("  url:      https://" + _services.WowOptions.SimWebHost + "/wow/simulator/report/" + _lastReport.Id);
                    // Milliseconds are shown as seconds with three decimals, e.g. 12345 becomes
                    // "12.345 sec".
                    Console.WriteLine("  run time: " + (_lastRunTime / 1000.0).ToString("F3") + " sec");
                    Console.WriteLine();
                }
            }
        }

        /// <summary>
        /// Only one key listener exists at a time: ChooseMenuOption starts the next one after the
        /// menu closes, unless cancellation was requested. If ExitOnKeyPress is already set, the
        /// key is consumed and no menu opens.
        /// </summary>
        private void WaitForMenu()
        {
            Task.Run(() =>
            {
                Console.ReadKey(true);
                if (Program.ExitOnKeyPress)
                {
                    return;
                }
                lock (_printLock)
                {
                    // Setting the flag under the lock lets a status draw already in progress
                    // finish before the menu clears the area; later draws are skipped.
                    _inMenu = true;
                }
                ChooseMenuOption();
            });
        }

        private void ChooseMenuOption()
        {
            Program.ClearTemporary();
            Console.SetCursorPosition(0, Program.CursorOffset);
            Console.WriteLine("Choose a menu option:");
            Console.WriteLine();
            // ReadMenuChoice returns a zero-based index. Index 4, Cancel, matches no case and only
            // closes the menu.
            int choice = ConsoleUtil.ReadMenuChoice(0, true,
                "1. Exit           (cancel current simulation then exit)",
                "2. Change Mode    (choose faster sims or less computer slowdown)",
                "3. Change User    (log out and exit -- restart the client to re-login)",
                "4. Global Network (contribute idle CPU time to the Cause!)",
                "5. Cancel         (close this menu without doing anything)");
            switch (choice)
            {
                case 0:
                    RequestCancellation();
                    break;
                case 1:
                    ChooseRunMode(false);
                    break;
                case 2:
                    // Clearing the saved username and token and saving them means the next start
                    // asks for a login again. The key wait keeps the message readable before exit.
                    _services.UserOptions.Username = null;
                    _services.UserOptions.Token = null;
                    _services.SaveUserSettings(_appBasePath, true);
                    Console.SetCursorPosition(0, Program.CursorOffset);
                    ConsoleUtil.WriteColoredLine("You have been logged out.", ConsoleColor.Cyan);
                    Console.WriteLine();
                    Program.CursorOffset = Program.TemporaryTop = Console.CursorTop;
                    Program.ExitOnKeyPress = true;
                    RequestCancellation();
                    break;
                case 3:
                    ChooseGlobalNetworkMode(false);
                    break;
            }
            // The flag is cleared before redrawing, or WriteStatus would return without drawing.
            lock (_printLock)
            {
                _inMenu = false;
            }
            WriteStatus();
            if (!_tokenSource.IsCancellationRequested)
            {
                WaitForMenu();
            }
        }

        /// <summary>
        /// The cursor row is saved and restored, so rewriting the header higher up does not move
        /// where other output continues. The schedule is a flat list of start and end hours. For
        /// example, [0, 6, 22, 24] prints "0000-0600, 2200-2400".
        /// </summary>
        private void WriteRunMode()
        {
            var currentOffset = Console.CursorTop;
            Console.SetCursorPosition(0, _runModeCursorOffset);
            ConsoleUtil.ClearRegion(_runModeCursorOffset, 2);
            if (_services.UserOptions.RunMode == RunModes.Custom)
            {
                ConsoleUtil.WriteInfoMessage("Running on ", _services.UserOptions.Threads, " thread(s).");
            }
            else
            {
                ConsoleUtil.WriteInfoMessage("Running in ", _services.UserOptions.RunMode, " performance mode.");
            }
            Console.WriteLine();
            if (_services.UserOptions.GlobalNetworkRunMode == RunModes.None)
            {
                ConsoleUtil.WriteInfoMessage("Global Network is ", "disabled", ".");
            }
            else
            {
                ConsoleUtil.WriteInfoMessage("Global Network is ", "enabled", ", ");
                if (_services.UserOptions.GlobalNetworkRunMode == RunModes.Custom)
                {
                    ConsoleUtil.WriteInfoMessage("", _services.UserOptions.GlobalNetworkThreads, " threads, ");
                }
                else
                {
                    ConsoleUtil.WriteInfoMessage("", _services.UserOptions.GlobalNetworkRunMode, " mode, ");
                }
                if (_services.UserOptions.GlobalNetworkSchedule?.Count > 0)
                {
                    var schedule = new List<string>();
                    var gnSchedule = _services.UserOptions.GlobalNetworkSchedule;
                    for (var i = 0; i < gnSchedule.Count; i += 2)
                    {
                        schedule.Add(HourToMilitaryString(gnSchedule[i]) + "-" + HourToMilitaryString(gnSchedule[i + 1]));
                    }
                    ConsoleUtil.WriteInfoMessage("", string.Join(", ", schedule), ".");
                }
                else
                {
                    ConsoleUtil.WriteInfoMessage("", "always on", ".");
                }
            }
            Console.SetCursorPosition(0, currentOffset);
        }

        /// <summary>
        /// Menu indices 0 to 3 map to RunModes values 1 to 4. Custom asks for a thread count
        /// between 1 and ProcessorCount until the input is valid; other modes store 0 threads. The
        /// choice is applied through SetThreadCount with false, saved, and the header redrawn.
        /// </summary>
        private void ChooseRunMode(bool topSpace)
        {
            Program.ClearTemporary();
            Program.TemporaryHeight = 2 + (topSpace ? 1 : 0);
            Console.SetCursorPosition(0, Program.CursorOffset);
            if (topSpace)
            {
                Console.WriteLine();
            }
            Console.WriteLine("Choose the performance mode you want your client to use:");
            Console.WriteLine();
            var choice = (int)_services.UserOptions.RunMode;
            // Example: Max (3) preselects index 2; None (0) preselects index 1, Normal.
            choice = choice == 0 ? 1 : choice - 1;
            var index = ConsoleUtil.ReadMenuChoice(choice, false,
                "1. Background  (long simulations but your computer won't slow down)",
                "2. Normal      (medium speed simulations, gaming at the same time will slow down)",
                "3. Max         (fast simulations but your computer will be slow while simulating)",
                "4. Custom      (specify thread count manually)");
            _services.UserOptions.RunMode = (RunModes)(index + 1);
            if (_services.UserOptions.RunMode == RunModes.Custom)
            {
                var max = Math.Max(1, Environment.ProcessorCount);
                var done = false;
                var customOffset = Console.CursorTop;
                // The prompt row is added to the temporary height so the ClearTemporary after the
                // menu erases it.
                Program.TemporaryHeight += 1;
                while (!done)
                {
                    ConsoleUtil.ClearRegion(customOffset, 1);
                    Console.Write("Enter a thread count between ");
                    ConsoleUtil.WriteColored("1", ConsoleColor.White);
                    Console.Write(" and ");
                    ConsoleUtil.WriteColored(max.ToString(), ConsoleColor.White);
                    Console.Write(": ");
                    if (int.TryParse(Console.ReadLine(), out var threads) && threads >= 1 && threads <= max)
                    {
                        _services.UserOptions.Threads = threads;
                        done = true;
                    }
                }
            }
            else
            {
                _services.UserOptions.Threads = 0;
            }
            _services.SetThreadCount(false, _services.UserOptions.RunMode, _services.UserOptions.Threads);
            _services.SaveUserSettings(_appBasePath, true);
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            WriteRunMode();
        }

        /// <summary>
        /// Here the menu index equals the RunModes value, since option 1, Disabled, is index 0,
        /// None. Custom asks for a thread count, and any enabled mode then asks for a schedule
        /// until ParseSchedule accepts it. The mode, threads, schedule and SetThreadCount with true
        /// are set together under QueueLock.
        /// </summary>
        private void ChooseGlobalNetworkMode(bool topSpace)
        {
            Program.ClearTemporary();
            Program.TemporaryHeight = 2 + (topSpace ? 1 : 0);
            Console.SetCursorPosition(0, Program.CursorOffset);
            if (topSpace)
            {
                Console.WriteLine();
            }
            Console.WriteLine("Choose a Global Network mode:");
            Console.WriteLine();
            var mode = ConsoleUtil.ReadMenuChoice((int)_services.UserOptions.GlobalNetworkRunMode, false,
                "1. Disabled    (do not run Global Network simulations on this computer)",
                "2. Background  (long simulations but your computer won't slow down)",
                "3. Normal      (medium speed simulations, gaming at the same time will slow down)",
                "4. Max         (fast simulations but your computer will be slow while simulating)",
                "5. Custom      (specify thread count manually)");
            RunModes choice = (RunModes)mode;
            var threadCount = 0;
            var gnSchedule = new List<double>();
            if (choice == RunModes.Custom)
            {
                var max = Math.Max(1, Environment.ProcessorCount);
                var done = false;
                var customOffset = Console.CursorTop;
                Program.TemporaryHeight += 1;
                while (!done)
                {
                    ConsoleUtil.ClearRegion(customOffset, 1);
                    Console.Write("Enter a thread count between ");
                    ConsoleUtil.WriteColored("1", ConsoleColor.White);
                    Console.Write(" and ");
                    ConsoleUtil.WriteColored(max.ToString(), ConsoleColor.White);
                    Console.Write(": ");
                    if (int.TryParse(Console.ReadLine(), out var threads) && threads >= 1 && threads <= max)
                    {
                        threadCount = threads;
                        done = true;
                    }
                }
            }
            else
            {
                threadCount = 0;
            }
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            if (choice != RunModes.None)
            {
                if (topSpace)
                {
                    Console.WriteLine();
                }
                Console.WriteLine("Enter a Global Network daily schedule:");
                Console.WriteLine("Leave blank for always on, or enter pairs of start and end times (see examples).");
                Console.WriteLine("Use military format, in the time zone of this computer.");
                ConsoleUtil.WriteColoredLine("example 1: 2200-0600              10pm to 6am daily", ConsoleColor.DarkGray);
                ConsoleUtil.WriteColoredLine("example 2: 0000-0700, 1000-1730   midnight to 7am, and 10am to 5:30pm daily", ConsoleColor.DarkGray);
                Console.WriteLine();
                // The six instruction rows plus the optional top space, then two more for the
                // prompt row and the row used for the error message.
                Program.TemporaryHeight = 6 + (topSpace ? 1 : 0);
                var done = false;
                var scheduleOffset = Console.CursorTop;
                Program.TemporaryHeight += 2;
                Console.WriteLine();
                while (!done)
                {
                    Console.Write("schedule: ");
                    var scheduleRaw = Console.ReadLine().Trim();
                    try
                    {
                        gnSchedule = ParseSchedule(scheduleRaw);
                        done = true;
                    }
                    catch (FormatException)
                    {
                        // On invalid input the two rows from the prompt down are cleared and the
                        // error shown; the loop then prompts again.
                        ConsoleUtil.ClearRegion(scheduleOffset, 2);
                        ConsoleUtil.WriteColoredLine("Invalid format. See examples or ask for help on our forums.", ConsoleColor.Red);
                    }
                }
                Program.ClearTemporary();
                Program.TemporaryHeight = 0;
            }
            lock (_services.QueueLock)
            {
                _services.UserOptions.GlobalNetworkRunMode = choice;
                _services.UserOptions.GlobalNetworkThreads = threadCount;
                _services.UserOptions.GlobalNetworkSchedule = gnSchedule;
                _services.SetThreadCount(true, choice, threadCount);
            }
            _services.SaveUserSettings(_appBasePath, true);
            WriteRunMode();
        }

        /// <summary>
        /// Blank input gives an empty list, meaning always on. In each comma-separated range the
        /// colons are removed, and the first and last tokens of a split on spaces and hyphens must
        /// be four digits each. A range that wraps past midnight splits in two, e.g. 2200-0600
        /// gives (0, 6) and (22, 24). A range with equal start and end adds nothing. Ranges are
        /// then merged and flattened to start, end, start, end.
        /// </summary>
        private List<double> ParseSchedule(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new List<double>();
            }
            var pairs = new List<Tuple<double, double>>();
            raw = raw.Trim();
            foreach (var range in raw.Split(','))
            {
                // Example: "10:00 - 17:30" becomes "1000 - 1730" and splits to "1000", "", "",
                // "1730"; only the first and last tokens are used.
                var items = range.Trim().Replace(":", "").Split(' ', '-');
                if (items.Length < 2)
                {
                    throw new FormatException();
                }
                var startRaw = items[0];
                var endRaw = items[items.Length - 1];
                if (startRaw.Length != 4 || endRaw.Length != 4 || startRaw.Any(x => !char.IsDigit(x)) || endRaw.Any(x => !char.IsDigit(x)))
                {
                    throw new FormatException();
                }
                var start = ParseMilitaryHour(startRaw);
                var end = ParseMilitaryHour(endRaw);
                // A -1 from ParseMilitaryHour becomes a FormatException, which the schedule prompt
                // catches.
                if (start < 0 || end < 0)
                {
                    throw new FormatException();
                }
                if (start > end)
                {
                    pairs.Add(Tuple.Create(0.0, end));
                    pairs.Add(Tuple.Create(start, 24.0));
                }
                else if (start < end)
                {
                    pairs.Add(Tuple.Create(start, end));
                }
            }
            // Sorting by start and then merging each range into the one before it joins
            // overlapping or touching ranges. For example, 0000-0700 and 0600-0900 become 0-9.
            pairs.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            for (var i = 1; i < pairs.Count; i++)
            {
                var item = pairs[i];
                var previous = pairs[i - 1];
                if (item.Item1 <= previous.Item2)
                {
                    pairs[i - 1] = Tuple.Create(previous.Item1, Math.Max(previous.Item2, item.Item2));
                    pairs.RemoveAt(i);
                    // Stepping i back after RemoveAt compares the next range with the newly merged
                    // one, so chains of overlaps collapse into one range.
                    i--;
                }
            }
            var result = new List<double>();
            foreach (var item in pairs)
            {
                result.Add(item.Item1);
                result.Add(item.Item2);
            }
            return result;
        }

        /// <summary>
        /// The caller has already checked for four digits. Hours may be 0 to 24, minutes 0 to 59,
        /// and 24 only with 00. The result is fractional hours, e.g. "1730" gives 17.5 and "2400"
        /// gives 24; any invalid value gives -1.
        /// </summary>
        private double ParseMilitaryHour(string raw)
        {
            var hStr = raw.Substring(0, 2);
            if (hStr[0] == '0')
            {
                hStr = hStr.Substring(1);
            }
            if (!int.TryParse(hStr, out var h))
            {
                return -1;
            }
            var mStr = raw.Substring(2);
            if (mStr[0] == '0')
            {
                mStr = mStr.Substring(1);
            }
            if (!int.TryParse(mStr, out var m))
            {
                return -1;
            }
            if (h > 24)
            {
                return -1;
            }
            if (m > 59)
            {
                return -1;
            }
            if (h == 24 && m != 0)
            {
                return -1;
            }
            return h + (m / 60.0);
        }

        /// <summary>
        /// The reverse of ParseMilitaryHour: 17.5 gives "1730" and 24 gives "2400". Convert.ToInt32
        /// rounds the minutes, so small floating-point errors do not drop a minute.
        /// </summary>
        private string HourToMilitaryString(double hour)
        {
            int h = (int)hour;
            int m = Convert.ToInt32((hour - h) * 60);
            return h.ToString().PadLeft(2, '0') + m.ToString().PadLeft(2, '0');
        }
    }

    /// <summary>
    /// The values serve both as stored options and as menu positions. The Global Network menu uses
    /// them directly, while the run-mode menu subtracts one because it has no None entry.
    /// </summary>
    public enum RunModes
    {
        None = 0,
        Background = 1,
        Normal = 2,
        Max = 3,
        Custom = 4,
    }
}
