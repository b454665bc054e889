using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace garmetra.Tests
{
    /// <summary>
    /// Runs the client from a copy of its build in a tmux pane, the way a user runs it in a terminal,
    /// and reads what it draws. Each instance has its own folder, so its lock file and settings.json
    /// are its own.
    /// </summary>
    public sealed class Terminal : IDisposable
    {
        private const string SOCKET = "garmetra-tests";
        private static int _count;
        private readonly string _session;

        public Terminal(string folder = null)
        {
            _session = "t" + Process.GetCurrentProcess().Id + "_" + Interlocked.Increment(ref _count);
            Folder = folder ?? CopyClient();
        }

        public string Folder { get; }

        public string SettingsJson => File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : "";

        /// <summary>
        /// A worker keeps its settings in its folder's parent, where the driver that starts it runs.
        /// </summary>
        public string SettingsPath => Path.Combine(Path.GetDirectoryName(Folder), "settings.json");

        /// <summary>
        /// Everything the client wrote to the terminal since Start, escape sequences included, so
        /// also what was drawn over since.
        /// </summary>
        public string Drawn => File.Exists(DrawnPath) ? File.ReadAllText(DrawnPath) : "";

        private string DrawnPath => Path.Combine(Folder, "terminal.log");

        /// <summary>
        /// A new folder (or folder, made) holding the client's build output; a new one is "client" in a
        /// new folder of its own, which holds its settings.
        /// </summary>
        public static string CopyClient(string folder = null)
        {
            var build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin",
                new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0"));
            folder = folder ?? Path.Combine(Path.GetTempPath(), "garmetra-" + Guid.NewGuid().ToString("N"), "client");
            TeamRobot.TrUtil.CopyDirectory(build, folder);
            return folder;
        }

        /// <summary>
        /// Starts "dotnet garmetra.dll args" in folder (default: this terminal's); its exit code is
        /// printed as "EXIT=n" when it ends.
        /// </summary>
        public Terminal Start(string args = "worker 1", string folder = null)
        {
            var command = $"cd '{folder ?? Folder}' && dotnet garmetra.dll {args}; echo EXIT=$?; sleep 3600";
            Tmux("new-session", "-d", "-s", _session, "-x", "160", "-y", "50", command);
            Tmux("pipe-pane", "-t", _session, "-o", $"cat >> '{DrawnPath}'");
            return this;
        }

        public string Screen()
        {
            return Tmux("capture-pane", "-p", "-t", _session);
        }

        /// <summary>
        /// Waits until the screen shows text; fails with the screen otherwise.
        /// </summary>
        public string WaitFor(string text, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            string screen;
            while (!(screen = Screen()).Contains(text))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException($"\"{text}\" not shown in {seconds} s. Screen:\n{screen}");
                }
                Thread.Sleep(250);
            }
            return screen;
        }

        /// <summary>
        /// Waits until the client has drawn text at some time, even if it is drawn over by now.
        /// </summary>
        public void WaitForDrawn(string text, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!Drawn.Contains(text))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException($"\"{text}\" not drawn in {seconds} s. Screen:\n{Screen()}");
                }
                Thread.Sleep(250);
            }
        }

        public int WaitExit(int seconds = 60)
        {
            var screen = WaitFor("EXIT=", seconds);
            var at = screen.IndexOf("EXIT=", StringComparison.Ordinal) + 5;
            // The line may go on with what the client drew there before it ended.
            return int.Parse(new string(screen.Substring(at).TakeWhile(char.IsDigit).ToArray()));
        }

        /// <summary>
        /// Types text literally, then presses Enter.
        /// </summary>
        public void TypeLine(string text)
        {
            if (text.Length > 0)
            {
                Tmux("send-keys", "-t", _session, "-l", text);
            }
            Keys("Enter");
        }

        /// <summary>
        /// Presses tmux key names such as Enter, Down, Escape, BSpace or C-c.
        /// </summary>
        public void Keys(params string[] keys)
        {
            foreach (var key in keys)
            {
                Tmux("send-keys", "-t", _session, key);
                Thread.Sleep(150);
            }
        }

        /// <summary>
        /// A worker in a new folder, signed in as username (password: username + "pass"), in the
        /// Normal performance mode and connected.
        /// </summary>
        public static Terminal ReadyWorker(string username)
        {
            var t = new Terminal();
            try
            {
                t.Start("worker " + StandIn.AnnouncedVersion());
                t.SignIn(username, username + "pass");
                t.WaitFor("Choose the performance mode");
                t.Keys("Enter");
                t.WaitFor("Ready to simulate, go to https://www.simreports.example/wow/simulator");
                return t;
            }
            catch
            {
                t.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Signs in on the login prompt.
        /// </summary>
        public void SignIn(string username, string password)
        {
            WaitFor("username:");
            TypeLine(username);
            WaitFor("password:");
            TypeLine(password);
        }

        /// <summary>
        /// Presses Ctrl+C first, so that a connected client frees its slot, then ends the session.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!Screen().Contains("EXIT="))
                {
                    Keys("C-c");
                    WaitExit(10);
                }
            }
            catch (Exception)
            {
            }
            try
            {
                Tmux("kill-session", "-t", _session);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static string Tmux(params string[] args)
        {
            var info = new ProcessStartInfo("tmux") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add("-L");
            info.ArgumentList.Add(SOCKET);
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("tmux " + string.Join(" ", args) + ": " + error);
                }
                return output;
            }
        }
    }
}
