/*
 * Runs ClientErrorLogger against a new temporary folder for each test instance, then reads
 * errors.json back to check what each entry holds. Each test logs one or more exceptions through
 * LogAsync, parses the file with ReadEntries, and compares ids, types, stack traces and messages.
 * Expected messages come from Chain and Joined, which build nested exceptions and the
 * separator-joined text the logger writes. Dispose removes the folder, so no test sees another's
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace garmetra.Tests
{
    /// <summary>
    /// errors.json as ClientErrorLogger writes it. The post to the server cannot succeed here and
    /// is swallowed by the logger.
    /// </summary>
    public class ErrorLoggerTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps every test instance's errors.json apart, since xUnit builds a new
        /// instance for each test.
        /// </summary>
        private readonly string _logFolder = Path.Combine(Path.GetTempPath(), "garmetra-logs-" + Guid.NewGuid().ToString("N"));
        private readonly ClientServices _services;
        private readonly ClientErrorLogger _logger;

        public ErrorLoggerTests()
        {
            Directory.CreateDirectory(_logFolder);
            _services = ThreadCountTests.CreateServices();
            _logger = new ClientErrorLogger(_services, _logFolder);
        }

        public void Dispose()
        {
            _services.Dispose();
            Directory.Delete(_logFolder, true);
        }

        private async Task<string> LogAsync(Exception ex)
        {
            // The race against a 10-second delay makes a stuck server post fail the test instead
            // of hanging it; awaiting task again afterwards returns its id or rethrows its
            // exception.
            var task = _logger.LogExceptionAsync(ex);
            var finished = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(10)));
            Assert.True(finished == task, "LogExceptionAsync did not finish within 10 seconds.");
            return await task;
        }

        /// <summary>
        /// The entries are objects each followed by a comma, not an array.
        /// </summary>
        private JObject[] ReadEntries()
        {
            // Trimming whitespace and then the last comma turns "{a},{b}," into "{a},{b}", which
            // becomes a valid array once wrapped in brackets.
            var text = File.ReadAllText(Path.Combine(_logFolder, "errors.json")).Trim().TrimEnd(',');
            return JArray.Parse("[" + text + "]").Cast<JObject>().ToArray();
        }

        /// <summary>
        /// m0 wrapping m1 wrapping ... m(count - 1).
        /// </summary>
        private static Exception Chain(int count)
        {
            Exception ex = null;
            // Building from the innermost outward leaves m0 outermost, so Chain(3) gives m0
            // wrapping m1 wrapping m2.
            for (var i = count - 1; i >= 0; i--)
            {
                ex = new Exception("m" + i, ex);
            }
            return ex;
        }

        private static string Joined(params string[] messages)
        {
            // Carriage return, line feed and a space: the separator expected between chain
            // messages.
            return string.Join("\r\n ", messages);
        }

        [Fact]
        public async Task EntriesAreAppendedWithTheReturnedIds()
        {
            var first = await LogAsync(new Exception("first"));
            // A null exception still logs an entry, with no message and no type.
            var second = await LogAsync(null);

            var entries = ReadEntries();
            Assert.Equal(2, entries.Length);
            Assert.Equal(first, (string)entries[0]["Id"]);
            Assert.Equal("first", (string)entries[0]["Message"]);
            Assert.Equal(second, (string)entries[1]["Id"]);
            Assert.Equal("", (string)entries[1]["Message"]);
            Assert.Null(entries[1]["Type"]);
        }

        [Fact]
        public async Task MessageJoinsTheChainInOrderUnderTheOuterType()
        {
            Exception middle;
            try
            {
                throw new ArgumentException("middle", new FormatException("inner"));
            }
            catch (Exception ex)
            {
                middle = ex;
            }

            await LogAsync(new InvalidOperationException("outer", middle));

            var entry = ReadEntries().Single();
            Assert.Equal(Joined("outer", "middle", "inner"), (string)entry["Message"]);
            Assert.Equal(typeof(InvalidOperationException).FullName, (string)entry["Type"]);
            // The outer exception was never thrown, so the first inner one's trace is kept.
            Assert.Equal(middle.StackTrace, (string)entry["StackTrace"]);
        }

        [Fact]
        public async Task ChainStopsAtTenMessages()
        {
            await LogAsync(Chain(12));

            // Chain(12) holds m0 to m11, but only m0 to m9 are expected.
            var expected = Joined(Enumerable.Range(0, 10).Select(i => "m" + i).ToArray());
            Assert.Equal(expected, (string)ReadEntries().Single()["Message"]);
        }

        [Fact]
        public async Task AggregateWalksEachInnerChainWithItsOwnLimit()
        {
            await LogAsync(new AggregateException("outer", Chain(12), new Exception("solo")));

            var entry = ReadEntries().Single();
            // The aggregate's own "outer" is not expected; the 12-deep chain still stops at m9,
            // and "solo" follows it.
            var expected = Joined(Enumerable.Range(0, 10).Select(i => "m" + i).Append("solo").ToArray());
            Assert.Equal(expected, (string)entry["Message"]);
            Assert.Equal(typeof(AggregateException).FullName, (string)entry["Type"]);
        }
    }
}
