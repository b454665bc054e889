// Replaces part of the maker's TeamRobot library (no registry serves it): the Azure Storage queue and
// table store, over WindowsAzure.Storage, signed in with one SAS token per queue or table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using TeamRobot.Wow.Simulator.Data;

namespace TeamRobot.Azure
{
    /// <summary>
    /// A shared access signature for one queue or table, as the server hands it out.
    /// </summary>
    public class SasInfo
    {
        public string Account { get; set; }
        public string Name { get; set; }
        public string Token { get; set; }
        public DateTime Expiration { get; set; }
    }

    public class AzureCredentials
    {
        public AzureCredentials(string account, string sasToken, string accountKey)
        {
            Account = account;
            SasToken = sasToken;
            AccountKey = accountKey;
        }

        public string Account { get; }
        public string SasToken { get; }
        public string AccountKey { get; }
    }

    public class AzureNoSqlDatabase : IWowSimQueueDatabase, IWowSimChunkQueueDatabase, IWowSimChunkTableDatabase, IWowSimGlobalNetworkDatabase
    {
        private readonly ILogger _logger;
        private readonly object _lock = new object();
        private CloudQueueClient _queues;
        private CloudTableClient _tables;

        public AzureNoSqlDatabase(AzureCredentials credentials, ILogger logger)
        {
            _logger = logger;
            RefreshCredentials(credentials);
        }

        /// <summary>
        /// Later calls use the new credentials; calls already in flight finish with the old ones.
        /// </summary>
        public void RefreshCredentials(AzureCredentials credentials)
        {
            var storageCredentials = credentials.AccountKey != null
                ? new StorageCredentials(credentials.Account, credentials.AccountKey)
                : new StorageCredentials(credentials.SasToken);
            var account = new CloudStorageAccount(storageCredentials, credentials.Account, "core.windows.net", true);
            lock (_lock)
            {
                _queues = account.CreateCloudQueueClient();
                _tables = account.CreateCloudTableClient();
            }
        }

        private CloudQueue Queue(string name)
        {
            lock (_lock)
            {
                return _queues.GetQueueReference(name);
            }
        }

        private CloudTable Table(string name)
        {
            lock (_lock)
            {
                return _tables.GetTableReference(name);
            }
        }

        public async Task<TrQueueMessage> GetQueueMessageAsync(string queueName, TimeSpan visibilityTimeout, int timeoutMs)
        {
            var options = new QueueRequestOptions { ServerTimeout = TimeSpan.FromMilliseconds(timeoutMs) };
            var message = await Queue(queueName).GetMessageAsync(visibilityTimeout, options, null);
            return message == null ? null : new TrQueueMessage(message);
        }

        public Task AddQueueMessageAsync(string queueName, string text)
        {
            return Queue(queueName).AddMessageAsync(new CloudQueueMessage(text));
        }

        public Task DeleteQueueMessageAsync(string queueName, TrQueueMessage message)
        {
            return Queue(queueName).DeleteMessageAsync(message.Id, message.PopReceipt);
        }

        public async Task UpdateMessageVisibilityAsync(string queueName, TrQueueMessage message, TimeSpan visibilityTimeout)
        {
            var cloudMessage = new CloudQueueMessage(message.Id, message.PopReceipt);
            await Queue(queueName).UpdateMessageAsync(cloudMessage, visibilityTimeout, MessageUpdateFields.Visibility);
            message.PopReceipt = cloudMessage.PopReceipt;
        }

        public async Task InsertOrReplaceEntityAsync(string tableName, string partitionKey, string rowKey, IDictionary<string, string> properties)
        {
            var entity = new DynamicTableEntity(partitionKey, rowKey);
            foreach (var property in properties)
            {
                entity.Properties[property.Key] = EntityProperty.GeneratePropertyForString(property.Value);
            }
            await Table(tableName).ExecuteAsync(TableOperation.InsertOrReplace(entity));
        }

        /// <summary>
        /// The entity's string properties, or null when there is no such row.
        /// </summary>
        public async Task<IDictionary<string, string>> GetEntityAsync(string tableName, string partitionKey, string rowKey)
        {
            var result = await Table(tableName).ExecuteAsync(TableOperation.Retrieve(partitionKey, rowKey));
            if (!(result.Result is DynamicTableEntity entity))
            {
                return null;
            }
            return entity.Properties.ToDictionary(x => x.Key, x => x.Value.StringValue);
        }
    }
}
