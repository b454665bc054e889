// Replaces part of the maker's TeamRobot library (no registry serves it): taking one queue message and
// recording which client holds it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Queue;
using TeamRobot.Wow.Simulator.Data;

namespace TeamRobot
{
    public class TrQueueMessage
    {
        public TrQueueMessage()
        {
        }

        public TrQueueMessage(CloudQueueMessage message)
        {
            Id = message.Id;
            PopReceipt = message.PopReceipt;
            String = message.AsString;
            DequeueCount = message.DequeueCount;
        }

        public string Id { get; set; }
        public string PopReceipt { get; set; }
        public string String { get; set; }
        public int DequeueCount { get; set; }

        /// <summary>
        /// Takes at most one message, hidden from other clients for visibilityTimeout. When a lock
        /// table is given, a row keyed by queue name and message id records the client that took it.
        /// Returns null when the queue is empty.
        /// </summary>
        public static async Task<TrQueueMessage> GetQueueMessageOnceAsync(string queueName, string lockTableName, IWowSimQueueDatabase queueDb,
            IWowSimChunkTableDatabase lockTableDb, string clientId, int timeoutMs, TimeSpan visibilityTimeout)
        {
            var message = await queueDb.GetQueueMessageAsync(queueName, visibilityTimeout, timeoutMs);
            if (message != null && lockTableDb != null && !string.IsNullOrEmpty(lockTableName))
            {
                await lockTableDb.InsertOrReplaceEntityAsync(lockTableName, queueName, message.Id, new Dictionary<string, string>
                {
                    { "ClientId", clientId },
                    { "DequeueCount", message.DequeueCount.ToString() }
                });
            }
            return message;
        }
    }
}
