/*
 * Reads the SIN table from the cloud table store. Query wraps each read: it builds the table
 * client, runs the read inside a proxy handler scope, and turns request, HTTP, timeout and
 * aggregate failures into a MsgException that carries a message for the user.
 */
using System.Reflection;
using Azure;
using Azure.Data.Tables;
using Rocks.Common.Utils;
using Rocks.Entities;
using Rocks.RocksServices;
using Rocks.Utils.Exceptions;

namespace Rocks.SinService
{
    /// <summary>
    /// Lettura dei Siti di Interesse Nazionale dalla tabella SIN in cloud
    /// </summary>
    public class SinClient
    {
        public List<Sin> GetSin()
        {
            // The list is filled inside Query, so all pages are fetched while the proxy scope is
            // still open and the 20-second token covers the whole read.
            return Query(tableClient => new List<Sin>(tableClient.Query<Sin>(cancellationToken: GetTimeoutToken())));
        }

        /// <summary>
        /// Data dell'ultima modifica della tabella SIN in cloud (DateTime.MinValue se vuota)
        /// </summary>
        public DateTime GetCloudDataLastUpdateForSin()
        {
            // Max skips null timestamps and returns null for an empty table, which becomes
            // MinValue. Converting to DateTime drops the timestamp's offset.
            return Query(tableClient => tableClient.Query<Sin>(cancellationToken: GetTimeoutToken())
                .Select(r => r.Timestamp?.DateTime)
                .Max() ?? DateTime.MinValue);
        }

        private static CancellationToken GetTimeoutToken()
        {
            return new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;
        }

        private T Query<T>(Func<TableClient, T> query)
        {
            // The client is built before the try, so errors in the settings or in decrypting the
            // secret propagate unchanged instead of becoming the connection message.
            var tableClient = RocksServiceClient.Current.GetTableClient(RocksServiceClient.SourceTypes.Sin, RocksServiceClient.Current.SinTableSin);
            try
            {
                using var _ = new ProxyServerHandler(ProxySettings.Get());
                return query(tableClient);
            }
            catch (Exception ex) when (ex is RequestFailedException || ex is HttpRequestException || ex is OperationCanceledException || ex is AggregateException)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
        }
    }

    public class Sin : ITableEntity
    {
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }

        public string Codice { get; set; }
        public string Denominazione { get; set; }
    }
}
