/*
 * Records client errors in two places: a file named errors.json in the log folder and a remote
 * logging endpoint. LogExceptionAsync flattens an exception's message chain into an ErrorData,
 * passes it to LogErrorAsync and returns the record's Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TeamRobot;

namespace garmetra
{
    public class ClientErrorLogger
    {
        private readonly ClientServices _services;
        private readonly string _logFolder;

        public ClientErrorLogger(ClientServices services, string logFolder)
        {
            _services = services;
            _logFolder = logFolder;
        }

        /// <summary>
        /// The file write comes first, so if it throws, the post is skipped. Every exception is
        /// swallowed, and callers never see a logging failure.
        /// </summary>
        public async Task LogErrorAsync(ErrorData error)
        {
            try
            {
                // Each record is followed by a comma and a line break, so the file holds a
                // comma-separated run of objects rather than one JSON document.
                var body = JsonUtility.SerializeObject(error, true, true, true) + ",\r\n";
                File.AppendAllText(Path.Combine(_logFolder, "errors.json"), body);

                body = JsonUtility.SerializeObject(error, false, true, true);
                using (await _services.HttpSimClient.Client.PostAsync("api/wow/client/logerror",
                    new StringContent(body, Encoding.UTF8, "application/json")))
                {

                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// For an AggregateException, each inner exception's chain is walked and the aggregate's
        /// own message is left out. Each chain adds at most 10 messages, so a 12-deep chain yields
        /// 10. A null exception gives an empty message and a null type and stack trace.
        /// </summary>
        public async Task<string> LogExceptionAsync(Exception ex)
        {
            var messages = new List<string>();

            if (ex != null)
            {
                if (ex is AggregateException agg)
                {
                    foreach (Exception inner in agg.InnerExceptions)
                    {
                        int j = 0;
                        Exception faulted = inner;
                        while (faulted != null)
                        {
                            messages.Add(faulted.Message);
                            faulted = faulted.InnerException;
                            j++;
                            if (j >= 10)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    int j = 0;
                    Exception faulted = ex;
                    while (faulted != null)
                    {
                        messages.Add(faulted.Message);
                        faulted = faulted.InnerException;
                        j++;
                        if (j >= 10)
                        {
                            break;
                        }
                    }
                }
            }

            // The stack trace falls back to the inner exception's when the outer one has none.
            var error = new ErrorData
            {
                Message = String.Join("\r\n ", messages),
                Type = ex?.GetType().FullName,
                StackTrace = ex?.StackTrace ?? ex?.InnerException?.StackTrace
            };

            await LogErrorAsync(error);
            return error.Id;
        }
    }
}
