/*
 * Logs the console user into the remote account service and saves the resulting username and token
 * in the user options. The public Authenticate records the cursor row, then calls the private
 * recursive overload. That overload reuses saved credentials when both username and token exist,
 * or else prompts for them, posts them as JSON and acts on the status code. A failed attempt
 * re-enters the overload with a red message, while a fatal response prints a persistent error and
 * returns false. Lines written during an attempt are tallied in Program.TemporaryHeight.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TeamRobot;

namespace garmetra
{
    public class Authenticator
    {
        private readonly ClientServices _services;
        private readonly string _appBasePath;

        public Authenticator(ClientServices services, string appBasePath)
        {
            _services = services;
            _appBasePath = appBasePath;
        }

        /// <summary>
        /// Request body for the login POST; IsToken true means Password holds a saved token rather
        /// than a typed password.
        /// </summary>
        public class LoginModel
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public bool IsToken { get; set; }
        }

        /// <summary>
        /// Records the cursor row in TemporaryTop before the first attempt; the finally block
        /// clears and zeroes the temporary area whether the attempts succeed, fail or throw.
        /// </summary>
        public bool Authenticate()
        {
            try
            {
                Program.TemporaryTop = Console.CursorTop;
                return Authenticate(false, 0, null);
            }
            finally
            {
                Program.ClearTemporary();
                Program.TemporaryHeight = 0;
            }
        }

        /// <summary>
        /// Runs one attempt and recurses for the next. Starting at 0, each failed login passes
        /// count + 1, so the sixth failure re-enters with count 6 and returns false, giving six
        /// attempts in all; a call with isRetry false skips the limit.
        /// </summary>
        private bool Authenticate(bool isRetry, int count, string infoMessage, ConsoleColor? infoColor = null)
        {
            // Each attempt first clears what the previous attempt wrote, so only the latest
            // message and prompt stay on screen.
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;

            if (isRetry && count > 5)
            {
                return false;
            }

            if (!String.IsNullOrEmpty(infoMessage))
            {
                // Two lines: the message and the blank line after it.
                Program.TemporaryHeight += 2;
                if (infoColor != null)
                {
                    ConsoleUtil.WriteColoredLine(infoMessage, (ConsoleColor)infoColor);
                }
                else
                {
                    Console.WriteLine(infoMessage);
                }
                Console.WriteLine();
            }

            var model = new LoginModel();
            KeyValuePair<string, string> pair;

            // Saved credentials are used only when both username and token are set; otherwise the
            // user is prompted.
            if (!String.IsNullOrEmpty(_services.UserOptions.Username) && !String.IsNullOrEmpty(_services.UserOptions.Token))
            {
                model.Username = _services.UserOptions.Username.ToLowerInvariant();
                model.Password = _services.UserOptions.Token;
                model.IsToken = true;
            }
            else
            {
                Program.TemporaryHeight += 2;
                ConsoleUtil.WriteColoredLine("Please log in to your gearadvisor.example account.", ConsoleColor.Cyan);
                Console.WriteLine();

                pair = ReadLogin(isRetry);
                // An empty username or password counts as a failed attempt without contacting the
                // server.
                if (String.IsNullOrEmpty(pair.Key) || String.IsNullOrEmpty(pair.Value))
                {
                    return Authenticate(true, count + 1, "username and password are required.", ConsoleColor.Red);
                }

                model.Username = pair.Key.ToLowerInvariant();
                model.Password = pair.Value;
            }

            Program.TemporaryHeight += 2;
            Console.WriteLine("Authenticating...");
            Console.WriteLine();

            string body;

            // Any exception in this block, such as a failed connection or a response body that is
            // not JSON, falls to the catch and ends authentication with false.
            try
            {
                body = JsonUtility.SerializeObject(model, false, true, true);
                using (var response = _services.HttpGarmetra.Client.PostAsync("account/loginclient", new StringContent(body, Encoding.UTF8, "application/json")).Result)
                {
                    // Conflict is checked first, so it ends authentication even when a saved token
                    // was sent.
                    if (response.StatusCode == HttpStatusCode.Conflict)
                    {
                        WritePersistentError("You have entered the wrong username/password too many times. Please wait a few minutes and try again.");
                        return false;
                    }
                    else if (model.IsToken && response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        // An expired token is cleared and saved before re-entering with isRetry
                        // false and the same count, so the user is prompted for a password and the
                        // attempt count does not advance.
                        _services.UserOptions.Username = null;
                        _services.UserOptions.Token = null;
                        _services.SaveUserSettings(_appBasePath, true);
                        return Authenticate(false, count, "Your saved credentials have expired.");
                    }
                    else if (response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        WritePersistentError("There was an unexpected error on the server. Please contact technical support if this problem persists.");
                        return false;
                    }

                    // Other failing status codes still have their body parsed as JSON, and its
                    // Message, when present, becomes the retry text.
                    body = response.Content.ReadAsStringAsync().Result;
                    var data = JObject.Parse(body);

                    if (!response.IsSuccessStatusCode)
                    {
                        var message = (string)data["Message"];
                        if (String.IsNullOrEmpty(message))
                        {
                            message = "The provided username/password could not be authenticated.";
                        }
                        return Authenticate(true, count + 1, message, ConsoleColor.Red);
                    }

                    // On success the lowercased username and the returned Token replace the saved
                    // credentials.
                    _services.UserOptions.Username = model.Username.ToLowerInvariant();
                    _services.UserOptions.Token = (string)data["Token"];
                    _services.SaveUserSettings(_appBasePath, true);
                    return true;
                }
            }
            catch
            {
                WritePersistentError("There was an error contacting the web server. Please check your connection, and contact technical support if this problem persists.");
                return false;
            }
        }

        /// <summary>
        /// Clears the temporary area, prints the message in red, moves CursorOffset and
        /// TemporaryTop to the row below it, and sets ExitOnKeyPress.
        /// </summary>
        private void WritePersistentError(string msg)
        {
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            ConsoleUtil.WriteColoredLine(msg, ConsoleColor.Red);
            Console.WriteLine();
            Program.CursorOffset = Program.TemporaryTop = Console.CursorTop;
            Program.ExitOnKeyPress = true;
        }

        /// <summary>
        /// Adds three lines to TemporaryHeight: the username line, the password line ended by
        /// ReadPassword, and the trailing blank line. The username is returned as Key and the
        /// password as Value.
        /// </summary>
        private KeyValuePair<string, string> ReadLogin(bool isRetry)
        {
            Program.TemporaryHeight++;
            ConsoleUtil.WriteColored("username: ", ConsoleColor.White);
            string username = Console.ReadLine();

            Program.TemporaryHeight++;
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("password: ");
            Console.ForegroundColor = ConsoleColor.Gray;
            string password = ReadPassword();

            Program.TemporaryHeight++;
            Console.WriteLine();

            return new KeyValuePair<string, string>(username, password);
        }

        /// <summary>
        /// Reads keys without echo until Enter, printing an asterisk for each key and erasing one
        /// on Backspace while the buffer is not empty.
        /// </summary>
        private string ReadPassword()
        {
            var buffer = new StringBuilder();
            while (true)
            {
                var key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Enter)
                {
                    break;
                }
                else if (key.Key == ConsoleKey.Backspace)
                {
                    if (buffer.Length > 0)
                    {
                        // Backspace, space, backspace blanks the last asterisk and leaves the
                        // cursor where it was.
                        Console.Write("\b \b");
                        buffer.Remove(buffer.Length - 1, 1);
                    }
                }
                else
                {
                    Console.Write("*");
                    // ignore control characters
                    if (!Char.IsControl(key.KeyChar))
                    {
                        buffer.Append(key.KeyChar);
                    }
                }
            }

            Console.WriteLine();
            return buffer.ToString();
        }
    }
}
