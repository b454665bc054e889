/*
 * Drives the client end to end in Terminal sessions against the StandIn server. It covers driver
 * installs, the single-instance check, sign-in and token reuse, performance modes, connection
 * limits, a lost connection and the main menu. Each test starts the client in its own copied
 * folder, presses keys and waits for screen text. It then checks the exit code, the settings.json
 * the client wrote in the folder's parent, and the state the StandIn server reports. The one test
 * that raises the announced version puts it back in a finally block, because every test in the
 * collection shares one server.
 */
using System.IO;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using TeamRobot.Wow.Simulator.Data;
using Xunit;

namespace garmetra.Tests
{
    /// <summary>
    /// The driver, sign-in, connect, keep-alive and menu jobs, run in a terminal against the stand-ins.
    /// </summary>
    [Collection("StandIns")]
    public class SessionJobTests
    {
        /// <summary>
        /// Returns the ClientUserSettings object from the settings.json at Terminal.SettingsPath.
        /// If that file is missing, SettingsJson is empty and JObject.Parse throws, so call this
        /// only after the client has saved its settings.
        /// </summary>
        private static JObject Settings(Terminal t)
        {
            return (JObject)JObject.Parse(t.SettingsJson)["ClientUserSettings"];
        }

        /// <summary>
        /// The folder above the terminal's, holding the client's build too: a driver runs in the
        /// folder that its workers keep their settings in.
        /// </summary>
        private static string DriverFolder(Terminal t)
        {
            // A driver keeps settings.json in its own folder, and Terminal.SettingsPath points at
            // the parent of Folder. Running the driver in that parent makes both name the same
            // file.
            var driver = Path.GetDirectoryName(t.Folder);
            // Puts a copy of the build next to the terminal's folder, so garmetra.dll can be
            // started from the parent as the driver.
            TeamRobot.TrUtil.CopyDirectory(t.Folder, driver);
            return driver;
        }

        [Fact]
        public void DriverInstallsTheAnnouncedVersionAndStartsItsWorker()
        {
            var version = StandIn.AnnouncedVersion();
            using (var t = new Terminal())
            {
                var driver = DriverFolder(t);
                // An empty version0 folder gives the driver an older install to find. The last
                // assertion expects the driver to have removed it after installing the announced
                // version.
                Directory.CreateDirectory(Path.Combine(driver, "version0"));
                // Empty args start the driver instead of Start's default "worker 1".
                t.Start("", driver);
                t.WaitFor("DraneNix client checking for latest version...");
                // Allows 240 s because the driver has to install the announced version before its
                // worker loads.
                t.WaitFor($"Gear Simulator client version {version} loaded.", 240);
                t.WaitFor("username:");
                Assert.True(File.Exists(Path.Combine(driver, "version" + version, "garmetra.dll")));
                Assert.False(Directory.Exists(Path.Combine(driver, "version0")));
            }
        }

        [Fact]
        public void DebugDriverRunsItsOwnBuildAsTheLatestVersion()
        {
            var version = StandIn.AnnouncedVersion();
            using (var t = new Terminal())
            {
                var driver = DriverFolder(t);
                // With "debug", the test expects the announced version's folder to hold
                // garmetra.dll once that version has loaded.
                t.Start("debug", driver);
                t.WaitFor($"Gear Simulator client version {version} loaded.");
                Assert.True(File.Exists(Path.Combine(driver, "version" + version, "garmetra.dll")));
            }
        }

        [Fact]
        public void NewerVersionMessageMakesTheDriverInstallAndRunIt()
        {
            var version = StandIn.AnnouncedVersion();
            // The finally restores the announced version, since later tests start workers with
            // StandIn.AnnouncedVersion().
            try
            {
                using (var t = new Terminal())
                {
                    var driver = DriverFolder(t);
                    t.Start("", driver);
                    t.SignIn("premium", "premiumpass");
                    t.WaitFor("Choose the performance mode");
                    t.Keys("Enter");
                    t.WaitFor("Ready to simulate");
                    // The announced version is raised before the job is submitted, so the simulate
                    // job is for version + 1 while the running worker is still on version. The
                    // test expects the driver to load version + 1, run the job and delete the old
                    // version folder.
                    StandIn.SetVersion(version + 1);
                    var id = (string)StandIn.Submit("simulate", new { Username = "premium", Version = version + 1, Setup = SetupJson.Run() })["Id"];
                    t.WaitFor($"Gear Simulator client version {version + 1} loaded.", 300);
                    t.WaitFor("report/" + id, 120);
                    Assert.Equal(SimRunStatuses.Success, StandIn.Report(id)["Report"]["Status"].ToObject<SimRunStatuses>());
                    Assert.False(Directory.Exists(Path.Combine(driver, "version" + version)));
                }
            }
            finally
            {
                StandIn.SetVersion(version);
            }
        }

        [Fact]
        public void SecondClientInTheSameFolderIsToldItIsRunning()
        {
            using (var first = new Terminal())
            using (var second = new Terminal(first.Folder))
            {
                first.Start();
                first.WaitFor("username:");
                second.Start();
                // The second client ends on its own with exit code 3 and the already-running
                // message. The technical support text must not appear.
                Assert.Equal(3, second.WaitExit());
                var screen = second.Screen();
                Assert.Contains("The GARMETRA client is already running.", screen);
                Assert.DoesNotContain("technical support", screen);
            }
        }

        [Fact]
        public void SignInChecksFieldsAndPasswordThenKeepsTheToken()
        {
            using (var t = new Terminal())
            {
                t.Start();
                // Both fields left empty are rejected before any password check.
                t.SignIn("", "");
                t.WaitFor("username and password are required.");
                t.SignIn("free", "wrong");
                t.WaitFor("The username or password is not correct.");
                // The password is masked, and backspace takes back what it erases.
                t.WaitFor("username:");
                t.TypeLine("free");
                t.WaitFor("password:");
                // Types "x", then erases it. Sign-in can only succeed if the backspace removed the
                // "x" from the masked input.
                t.Keys("x", "BSpace");
                t.TypeLine("freepass");
                t.WaitFor("User free connected.");
                // The typed password must never show on the screen.
                Assert.DoesNotContain("freepass", t.Screen());
                var token = (string)Settings(t)["Token"];
                Assert.Equal("free", (string)Settings(t)["Username"]);
                Assert.False(string.IsNullOrEmpty(token));
                t.WaitFor("Choose the performance mode");
                t.Keys("C-c");
                // Ctrl+C at the mode prompt ends the client with code 2.
                Assert.Equal(2, t.WaitExit());
            }
            using (var t = new Terminal())
            {
                // The saved token signs in without asking; one the server no longer knows is dropped.
                File.WriteAllText(t.SettingsPath, "{\"ClientUserSettings\":{\"Username\":\"free\",\"Token\":\"unknown\",\"RunMode\":\"Normal\"}}");
                // This terminal has a fresh folder, so the only token it has is the unknown one
                // written just above.
                t.Start();
                t.WaitFor("Your saved credentials have expired.");
                t.SignIn("free", "freepass");
                t.WaitFor("Ready to simulate");
                t.Keys("C-c");
                t.WaitExit();
            }
        }

        [Fact]
        public void SavedTokenSignsInWithoutAsking()
        {
            // ReadyWorker has already signed in, so settings.json now holds a token.
            using (var t = Terminal.ReadyWorker("premium"))
            {
                var token = (string)Settings(t)["Token"];
                t.Keys("C-c");
                Assert.Equal(2, t.WaitExit());
                // Reusing t.Folder makes this client read the same settings.json.
                using (var again = new Terminal(t.Folder))
                {
                    // A prompt for the password would wait here for ever.
                    again.Start("worker " + StandIn.AnnouncedVersion());
                    again.WaitFor("Ready to simulate");
                    // The token differs after the silent sign-in, so the client saved a new one.
                    Assert.NotEqual(token, (string)Settings(again)["Token"]);
                }
            }
        }

        [Fact]
        public void CustomModeAsksForAThreadCountInRangeAndIsSaved()
        {
            using (var t = new Terminal())
            {
                t.Start();
                t.SignIn("premium", "premiumpass");
                t.WaitFor("Choose the performance mode");
                // Two Downs move to the third entry, the Custom mode.
                t.Keys("Down", "Down", "Enter");
                t.WaitFor("Enter a thread count between 1 and");
                // 0 is below the range of 1 to N, so it is refused and the prompt stays. 1 is then
                // accepted.
                t.TypeLine("0");
                t.TypeLine("1");
                t.WaitFor("Running on 1 thread(s).");
                t.WaitFor("Ready to simulate");
                Assert.Equal("Custom", (string)Settings(t)["RunMode"]);
                Assert.Equal(1, (int)Settings(t)["Threads"]);
            }
        }

        [Fact]
        public void SecondClientOfAFreeAccountCannotConnect()
        {
            // The first client already holds free2's connection, so the second sign-in to the same
            // account succeeds but cannot connect. That client exits with 0 after a key press.
            using (var first = Terminal.ReadyWorker("free2"))
            using (var second = new Terminal())
            {
                second.Start();
                second.SignIn("free2", "free2pass");
                second.WaitFor("Choose the performance mode");
                second.Keys("Enter");
                second.WaitFor("Could not connect: too many clients already connected.");
                second.WaitFor("Press any key to exit...");
                second.Keys("Enter");
                Assert.Equal(0, second.WaitExit());
            }
        }

        [Fact]
        public void LostConnectionEndsTheWorkerWithCodeFour()
        {
            using (var t = Terminal.ReadyWorker("premium"))
            {
                var settings = Settings(t);
                // Uses the username, token and ClientId the worker saved, the same values it would
                // use to identify its own connection.
                var query = $"username={settings["Username"]}&token={settings["Token"]}&clienttoken={settings["ClientId"]}";
                using (var http = new HttpClient())
                {
                    // Deletes the worker's connection on the server side. The worker is expected
                    // to notice within 120 s and exit with code 4.
                    http.DeleteAsync("https://sim-client.example/api/wow/client/connect?" + query).Result.EnsureSuccessStatusCode();
                }
                Assert.Equal(4, t.WaitExit(120));
                Assert.Contains("There was an error connecting to the server, or you may need to log out and back in.", t.Screen());
            }
        }

        [Fact]
        public void MenuClosesChangesModeAndExitsDisconnected()
        {
            using (var t = Terminal.ReadyWorker("premium"))
            {
                var clientId = (string)Settings(t)["ClientId"];
                // While connected, the client's ClientId is listed under its user in the server
                // state.
                Assert.Contains(clientId, StandIn.State()["Clients"]["premium"].ToString());
                t.Keys("Space");
                t.WaitFor("Choose a menu option:");
                t.Keys("Escape");
                t.WaitFor("Press any key to open the main menu");
                // Space reopens the menu after Escape closed it. Down and Enter pick the second
                // option, which opens the mode choice.
                t.Keys("Space", "Down", "Enter");
                t.WaitFor("Choose the performance mode");
                // One Down from the first mode selects Max.
                t.Keys("Down", "Enter");
                t.WaitFor("Running in Max performance mode.");
                // Enter on the first menu option exits the client with code 0.
                t.Keys("Space", "Enter");
                Assert.Equal(0, t.WaitExit());
                // The null-conditionals let the check pass whether the user's entry is gone
                // entirely or only no longer lists this ClientId.
                Assert.DoesNotContain(clientId, StandIn.State()["Clients"]?["premium"]?.ToString() ?? "");
                Assert.Equal("Max", (string)Settings(t)["RunMode"]);
            }
        }

        [Fact]
        public void ChangeUserLogsOut()
        {
            using (var t = Terminal.ReadyWorker("premium"))
            {
                // Picks the third menu option. It logs out and leaves settings.json without a
                // Token.
                t.Keys("Space", "Down", "Down", "Enter");
                t.WaitFor("You have been logged out.");
                t.WaitFor("Press any key to exit...");
                t.Keys("Enter");
                Assert.Equal(0, t.WaitExit());
                Assert.Null(Settings(t)["Token"]);
            }
        }
    }
}
