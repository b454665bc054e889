/*
 * Polls the user's own simulation queue and, when that is empty, the user's chunk queue, handing
 * each dequeued report or chunk to caller-supplied callbacks. After a stretch with no work, and
 * only if the user options and schedule allow it, it starts a background loop that takes chunks
 * from a global-network queue. Any of the user's own work cancels and awaits that loop before
 * running. Queue names and options are read under the services' QueueLock. Failed messages are
 * either deleted after repeated dequeues or made visible again at once. A version mismatch either
 * fails the report or raises SimUpgradeException, which ends the listener.
 */
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json;
using TeamRobot;
using TeamRobot.Wow.Simulator.Batch;
using TeamRobot.Wow.Simulator.Data;
using TeamRobot.Wow.Simulator.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace garmetra
{
    public class ClientSimulationSource : ISimulationSource
    {
        private readonly ClientServices _services;
        /// <summary>
        /// Queue holding the user's own simulation requests, each a "version;reportId" string.
        /// </summary>
        private readonly IWowSimQueueDatabase _db;
        /// <summary>
        /// Queue and table for the user's own chunks, tried only when the main queue returns
        /// nothing.
        /// </summary>
        private readonly IWowSimChunkQueueDatabase _chunkDb;
        private readonly IWowSimChunkTableDatabase _chunkTableDb;

        /// <summary>
        /// The global-network queue and its lock table use fixed names in CheckForGnChunkAsync
        /// rather than names read from the services' queue info.
        /// </summary>
        private readonly IWowSimGlobalNetworkDatabase _gnChunkDb;
        private readonly IWowSimGlobalNetworkDatabase _gnLockTableDb;

        public ClientSimulationSource(ClientServices services)
        {
            _services = services;
            _db = _services.DbQueue;
            _chunkDb = _services.DbChunkQueue;
            _chunkTableDb = _services.DbChunkTable;
            _gnChunkDb = _services.DbGnChunkQueue;
            _gnLockTableDb = _services.DbGnLockTable;
        }
        /// <summary>
        /// This source only consumes from the queues, so both enqueue overloads throw
        /// NotSupportedException.
        /// </summary>
        public Task AddAsync(SimReport report)
        {
            throw new NotSupportedException();
        }
        public Task<bool> AddAsync(Guid userId, string username, string reportId)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Blocks the calling thread until ListenAsync ends; because Wait is used, its exceptions
        /// arrive wrapped in an AggregateException.
        /// </summary>
        public void Listen(Func<int, string, CancellationToken, Task> action, Func<SimBatchQueueMessage, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller)
        {
            ListenAsync(action, chunkAction, status, canceller).Wait();
        }

        /// <summary>
        /// Runs until cancellation or until a callback, version check or global-network task
        /// throws. Each pass tries the own queue, then the chunk queue, then idles with back-off.
        /// The global-network task is always cancelled and awaited before own work runs, and before
        /// a cancellation propagates.
        /// </summary>
        public async Task ListenAsync(Func<int, string, CancellationToken, Task> action, Func<SimBatchQueueMessage, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller)
        {
            canceller.ThrowIfCancellationRequested();
            // Idle delay starts at 4 s and doubles at most once per 5 minutes without work: 4000 →
            // 8000 after 5 minutes → 16000 after 10 minutes, then stays there because doubling
            // requires delayMs < delayMax.
            int delayMin = 4000;
            int delayMax = 16000;
            int delayMs = delayMin;
            // Idle time before global-network work may start; shortened to 10 s when a debugger is
            // attached.
            int idleMs = Program.GLONET_IDLE_MS;
            if (Debugger.IsAttached)
            {
                idleMs = 10 * 1000;
            }
            var lastMessage = DateTime.UtcNow;
            // gloNetTokenSource is cancelled by this loop to stop the background task.
            // gloNetTaskSource links it with the outer canceller, so either one stops it.
            // gloNetTask is null whenever no background task has been started.
            CancellationTokenSource gloNetTokenSource = null;
            CancellationTokenSource gloNetTaskSource = null;
            Task gloNetTask = null;
            try
            {
                while (true)
                {
                    // CheckForGnChunkAsync rethrows SimUpgradeException, so a faulted background
                    // task is checked for one each pass and it is rethrown here to stop the
                    // listener.
                    var upgradeEx = gloNetTask?.Exception?.GetFirstRealOfType<SimUpgradeException>();
                    if (upgradeEx != null)
                    {
                        throw upgradeEx;
                    }
                    string queueName;
                    string chunkQueueName;
                    string chunkTableName;
                    // All three names are copied under one lock so a pass uses a consistent set;
                    // the chunk names may be null, which disables the chunk check.
                    lock (_services.QueueLock) // This is why QueueLock is here lol, easier than doing a read-write lock
                    {
                        queueName = _services.QueueInfo.Name;
                        chunkQueueName = _services.ChunkQueueInfo?.Name;
                        chunkTableName = _services.ChunkTableInfo?.Name;
                    }
                    // Own simulations get the configured maximum run time plus 30 s as the message
                    // timeout.
                    var siteTimeout = TimeSpan.FromSeconds(_services.WowOptions.SimulationMaxTimeSec + 30);
                    var msg = await TrQueueMessage.GetQueueMessageOnceAsync(queueName, chunkTableName, _db, _chunkTableDb, _services.UserOptions.ClientId, 4000, siteTimeout);
                    if (msg == null)
                    {
                        var chunkRan = false;
                        if (!string.IsNullOrEmpty(chunkQueueName) && _services.DbChunkQueue != null)
                        {
                            // CheckForChunkAsync cancels and awaits any running global-network
                            // task before it runs a chunk. On success only disposal and reset are
                            // left here, and lastMessage restarts the idle clock.
                            chunkRan = await CheckForChunkAsync(chunkQueueName, chunkTableName, chunkAction, status, canceller, gloNetTokenSource, gloNetTask);
                            if (chunkRan)
                            {
                                gloNetTokenSource?.Dispose();
                                gloNetTokenSource = null;

                                gloNetTaskSource?.Dispose();
                                gloNetTaskSource = null;

                                gloNetTask = null;

                                delayMs = delayMin;
                                lastMessage = DateTime.UtcNow;
                            }
                        }
                        // Idle path: possibly start global-network work, grow the delay, then
                        // sleep.
                        if (!chunkRan)
                        {
                            if (DateTime.UtcNow > lastMessage.AddMilliseconds(idleMs))
                            {
                                if (gloNetTask != null)
                                {
                                    // A finished background task is cleared so that a new one can
                                    // be started in the same pass if settings still allow it.
                                    if (gloNetTask.IsCompleted) // Run it again (if needed) to avoid it stopping
                                    {
                                        gloNetTokenSource?.Dispose();
                                        gloNetTokenSource = null;
                                        gloNetTaskSource?.Dispose();
                                        gloNetTaskSource = null;
                                        gloNetTask = null;
                                    }
                                }

                                if (gloNetTask == null)
                                {
                                    bool doit;
                                    lock (_services.QueueLock) // Why is there no ReadLock-WriteLock solution already in .NET :(
                                    {
                                        doit = _services.UserOptions.GlobalNetworkRunMode != RunModes.None && IsInGloNetActiveHours(_services.UserOptions.GlobalNetworkSchedule);
                                    }
                                    if (doit)
                                    {
                                        gloNetTokenSource = new CancellationTokenSource();
                                        gloNetTaskSource = CancellationTokenSource.CreateLinkedTokenSource(gloNetTokenSource.Token, canceller);
                                        // The task is started without awaiting; its faults are
                                        // read back at the top of the loop.
                                        gloNetTask = GloNetListenAsync(chunkAction, status, gloNetTaskSource.Token);
                                    }
                                }
                            }
                            if (delayMs < delayMax && DateTime.UtcNow > lastMessage.AddMinutes(5))
                            {
                                lastMessage = DateTime.UtcNow;
                                delayMs = delayMs * 2;
                            }

                            // While global-network work is running it reports its own status, so
                            // the ready message is shown only when it is absent or finished.
                            if (gloNetTask == null || gloNetTask.IsCompleted)
                            {
                                status("Ready to simulate, go to https://" + _services.WowOptions.SimWebHost + "/wow/simulator to submit a simulation...");
                            }

                            // Passing canceller makes the delay throw on cancellation, which lands
                            // in the cancellation handler below.
                            await Task.Delay(delayMs, canceller);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Message format is "version;reportId": "7;abc" gives simVersion 7 and
                            // reportId "abc". A bad number throws into the catch below.
                            var toks = msg.String.Split(';');

                            var simVersion = int.Parse(toks[0]);
                            var reportId = toks[1];

                            status("Running simulation " + reportId + "...");

                            // Own simulations take priority: background work is cancelled and
                            // fully awaited so both do not run at once.
                            if (gloNetTask != null)
                            {
                                gloNetTokenSource.Cancel();
                                await gloNetTask;
                                gloNetTokenSource?.Dispose();
                                gloNetTokenSource = null;

                                gloNetTaskSource?.Dispose();
                                gloNetTaskSource = null;

                                gloNetTask = null;
                            }

                            // Runs before the delete. If CheckVersionAsync throws
                            // SimUpgradeException the message is not deleted, and the catch below
                            // makes it visible again for an upgraded client. When it returns
                            // false, the report has already been marked failed and the message is
                            // only deleted.
                            var versionOk = await CheckVersionAsync(simVersion, reportId);
                            try
                            {
                                // The message is removed before the action runs, so the action's
                                // own outcome does not decide whether it is retried.
                                // StorageException on delete is ignored.
                                await _db.DeleteQueueMessageAsync(queueName, msg);
                            }
                            catch (Exception storageEx) when (storageEx.IsOfTypes(typeof(StorageException))) { }
                            if (versionOk)
                            {
                                await action(simVersion, reportId, canceller);
                            }
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // Non-upgrade failures drop the message once it has been dequeued
                                // three times. Otherwise visibility is reset to zero so it can be
                                // taken again immediately. The exception is then rethrown and ends
                                // ListenAsync.
                                if (msg.DequeueCount >= 3 && !(ex is SimUpgradeException))
                                {
                                    await _db.DeleteQueueMessageAsync(queueName, msg);
                                }
                                else
                                {
                                    await _db.UpdateMessageVisibilityAsync(queueName, msg, TimeSpan.Zero);
                                }
                            }
                            catch { }

                            throw;
                        }
                        // Work was done, so the back-off and the idle clock start over.
                        delayMs = delayMin;
                        lastMessage = DateTime.UtcNow;
                    }
                    canceller.ThrowIfCancellationRequested();
                }
            }
            catch (Exception ex) when (ex.IsCancellation())
            {
                // Background work is cancelled and awaited before the cancellation propagates. The
                // finally block then disposes both token sources on every exit path.
                if (gloNetTask != null)
                {
                    gloNetTokenSource.Cancel();
                    await gloNetTask;
                    gloNetTokenSource?.Dispose();
                    gloNetTokenSource = null;

                    gloNetTaskSource?.Dispose();
                    gloNetTaskSource = null;

                    gloNetTask = null;
                }
                throw;
            }
            finally
            {
                gloNetTokenSource?.Dispose();
                gloNetTokenSource = null;
                gloNetTaskSource?.Dispose();
                gloNetTaskSource = null;
                gloNetTask = null;
            }
        }
        /// <summary>
        /// Returns true when a chunk message was taken and handled, including one whose chunk was
        /// cancelled. Returns false when there is no message or its text cannot be decompressed;
        /// such a message is left in the queue untouched. Failures other than chunk cancellation
        /// are rethrown after the retry policy is applied.
        /// </summary>
        private async Task<bool> CheckForChunkAsync(string chunkQueueName, string chunkTableName, Func<SimBatchQueueMessage, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller, CancellationTokenSource gloNetTokenSource, Task gloNetTask)
        {
            // Chunks get MAX_CHUNK_TIME_MS plus two minutes as the message timeout.
            var siteTimeout = TimeSpan.FromMilliseconds(SimulationProcessor.MAX_CHUNK_TIME_MS + 120 * 1000);
            var msg = await TrQueueMessage.GetQueueMessageOnceAsync(chunkQueueName, chunkTableName, _chunkDb, _chunkTableDb, _services.UserOptions.ClientId, 4000, siteTimeout);
            SimBatchQueueMessage chunk = null;
            try
            {
                var str = msg?.String;
                if (!string.IsNullOrEmpty(str))
                {
                    chunk = SimBatchQueueMessage.Decompress(str);
                }
            }
            catch { }
            if (chunk == null)
            {
                return false;
            }

            try
            {
                status(string.Format("Running simulation {0}, chunk {1}", chunk.ReportId, chunk.ChunkNumber));

                // Only cancels and awaits the background task; the caller disposes and clears it
                // after a true result.
                if (gloNetTask != null)
                {
                    gloNetTokenSource.Cancel();
                    await gloNetTask;
                }
                await chunkAction(chunk, canceller);
                try
                {
                    await _chunkDb.DeleteQueueMessageAsync(chunkQueueName, msg);
                }
                catch (Exception storageEx) when (storageEx.IsOfTypes(typeof(StorageException))) { }

                return true;
            }
            catch (Exception ex) when (ex.GetFirstRealOfType<SimChunkCancelledException>() != null)
            {
                try
                {
                    await _chunkDb.DeleteQueueMessageAsync(chunkQueueName, msg);
                }
                catch { }
                canceller.ThrowIfCancellationRequested();
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    // Same three-dequeue rule as own simulations; an upgrade failure always keeps
                    // the message for another client.
                    if (msg.DequeueCount >= 3 && ex.GetFirstRealOfType<SimUpgradeException>() == null)
                    {
                        await _chunkDb.DeleteQueueMessageAsync(chunkQueueName, msg);
                    }
                    else
                    {
                        await _chunkDb.UpdateMessageVisibilityAsync(chunkQueueName, msg, TimeSpan.Zero);
                    }
                }
                catch { }

                throw;
            }
        }

        /// <summary>
        /// The schedule is a flat list of hour pairs measured from local midnight, with inclusive
        /// bounds. For example, [8, 17.5, 20, 23] is active from 08:00 to 17:30 and from 20:00 to
        /// 23:00 local time. A null or empty list means always active.
        /// </summary>
        private bool IsInGloNetActiveHours(List<double> schedule)
        {
            if (schedule?.Count > 0)
            {
                var now = DateTime.Now;
                var today = now.Date;
                for (var i = 0; i < schedule.Count; i += 2)
                {
                    var start = today.AddHours(schedule[i]);
                    var end = today.AddHours(schedule[i + 1]);
                    if (now >= start && now <= end)
                    {
                        return true;
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Processes global-network chunks back to back while the token is live and the run mode
        /// and schedule still allow it. After an empty poll it waits 30 s (10 s under a debugger).
        /// Cancellation ends the loop normally instead of throwing; SimUpgradeException is the
        /// exception CheckForGnChunkAsync lets through.
        /// </summary>
        private async Task GloNetListenAsync(Func<SimBatchQueueMessage, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller)
        {
            var delayMs = Debugger.IsAttached ? 10 * 1000 : 30 * 1000;

            while (true)
            {
                if (canceller.IsCancellationRequested)
                {
                    break;
                }
                // Settings are re-read every pass under QueueLock, so a mode change or the end of
                // an active window stops the loop after its current chunk.
                bool dontstop;
                lock (_services.QueueLock) // Why is there no ReadLock-WriteLock solution already in .NET :(
                {
                    dontstop = _services.UserOptions.GlobalNetworkRunMode != RunModes.None && IsInGloNetActiveHours(_services.UserOptions.GlobalNetworkSchedule);
                }
                if (!dontstop)
                {
                    break;
                }
                var chunkRan = await CheckForGnChunkAsync(chunkAction, status, canceller);
                if (canceller.IsCancellationRequested)
                {
                    break;
                }
                if (!chunkRan)
                {
                    status("Ready to simulate, go to https://" + _services.WowOptions.SimWebHost + "/wow/simulator to submit a simulation...");
                    try
                    {
                        await Task.Delay(delayMs, canceller);
                    }
                    catch (Exception ex) when (ex.IsCancellation())
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same take-decode-run-delete flow as CheckForChunkAsync, but on fixed queue and
        /// lock-table names. ret is set once a chunk is taken, so a later logged failure still
        /// returns true and the caller polls again without waiting.
        /// </summary>
        private async Task<bool> CheckForGnChunkAsync(Func<SimBatchQueueMessage, CancellationToken, Task> chunkAction, Action<string> status, CancellationToken canceller)
        {
            var ret = false;
            try
            {
                var siteTimeout = TimeSpan.FromMilliseconds(SimulationProcessor.MAX_CHUNK_TIME_MS + 120 * 1000);
                var msg = await TrQueueMessage.GetQueueMessageOnceAsync("wowsim-gn-chunk", "WowGnLock", _gnChunkDb, _gnLockTableDb, _services.UserOptions.ClientId, 4000, siteTimeout);
                SimBatchQueueMessage chunk = null;
                try
                {
                    var str = msg?.String;
                    if (!string.IsNullOrEmpty(str))
                    {
                        chunk = SimBatchQueueMessage.Decompress(str);
                    }
                }
                catch { }
                if (chunk == null)
                {
                    return ret;
                }

                ret = true;

                try
                {
                    // Own simulations cancel this work via gloNetTokenSource, which surfaces as a
                    // chunk cancellation below.
                    status("Running global network sim (your own sims will automatically cancel this)...");
                    await chunkAction(chunk, canceller);
                    try
                    {
                        await _gnChunkDb.DeleteQueueMessageAsync("wowsim-gn-chunk", msg);
                    }
                    catch (Exception storageEx) when (storageEx.IsOfTypes(typeof(StorageException))) { }

                    return true;
                }
                catch (Exception ex) when (ex.GetFirstRealOfType<SimChunkCancelledException>() != null)
                {
                    try
                    {
                        await _gnChunkDb.DeleteQueueMessageAsync("wowsim-gn-chunk", msg);
                    }
                    catch { }
                    // A thrown cancellation here is caught by the outer handler, which returns
                    // true without logging.
                    canceller.ThrowIfCancellationRequested();
                    return true;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // More tolerant than the user's queues: ten dequeues before a message is
                        // dropped, and a cancellation or upgrade never drops it.
                        if (msg.DequeueCount >= 10 && !ex.IsCancellation() && !ex.IsOfTypes(typeof(SimUpgradeException)))
                        {
                            await _gnChunkDb.DeleteQueueMessageAsync("wowsim-gn-chunk", msg);
                        }
                        else
                        {
                            await _gnChunkDb.UpdateMessageVisibilityAsync("wowsim-gn-chunk", msg, TimeSpan.Zero);
                        }
                    }
                    catch { }
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (ex.GetFirstRealOfType<SimUpgradeException>() != null)
                {
                    throw;
                }
                if (!ex.IsCancellation())
                {
                    await _services.Logger.LogExceptionAsync(ex);
                }
                return ret;
            }
        }

        /// <summary>
        /// With L the local version, M the message version and S the server version: M == L passes.
        /// Otherwise S is fetched. If S == L, or S matches neither, the report is marked
        /// cancelled-by-update, completion is broadcast, and false is returned. If S == M != L, the
        /// client is outdated and SimUpgradeException(S) is thrown. For example, L=5, M=6, S=6
        /// throws; L=5, M=4, S=5 returns false.
        /// </summary>
        private async Task<bool> CheckVersionAsync(int simVersion, string reportId)
        {
            if (simVersion != _services.WowOptions.SimVersion)
            {
                int ver = await GetSimulatorVersionAsync();
                if (_services.WowOptions.SimVersion == ver || ver != simVersion)
                {
                    try
                    {
                        // Failures while marking or notifying are swallowed; the result is false
                        // either way, so the message is still deleted.
                        var oldReport = await _services.Provider.GetReportAsync(reportId);
                        oldReport.SetErrorState(SimRunErrorTypes.CancelledFromUpdate, null, "The simulator was updated before this simulation was able to run. Please try starting a new run.");
                        await _services.Provider.UpdateReportAsync(oldReport);
                        try
                        {
                            await _services.Notifier.BroadcastCompleteAsync(oldReport.Id);
                        }
                        catch { }
                    }
                    catch { }
                    return false;
                }
                throw new SimUpgradeException(ver);
            }

            return true;
        }

        /// <summary>
        /// The endpoint returns the current version as plain integer text; a non-integer body
        /// throws FormatException.
        /// </summary>
        private async Task<int> GetSimulatorVersionAsync()
        {
            return int.Parse(await _services.HttpGarmetra.Client.GetStringAsync("api/wow/sim/version2"));
        }
    }
}
