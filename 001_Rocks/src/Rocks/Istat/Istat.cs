/*
 * Reads Regione, Provincia and Comune rows, plus last-update times, from Azure tables that
 * RocksServiceClient supplies for the Istat source. Every method follows one pattern: get a
 * TableClient, arm a token that a background task cancels after 20 seconds, hold a
 * ProxyServerHandler built from ProxySettings while the query runs, then copy the lazily paged
 * result into a list or take its first row. Handled network, service and timeout failures are
 * logged under the method's full name and rethrown as MsgException with one fixed message. The
 * three last-update methods read the same stats table and differ only in the column returned.
 */
using Rocks.Entities;
using Rocks.RocksServices;
using Rocks.Utils.Exceptions;
using Rocks.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

using Azure;
using Azure.Data.Tables;
using System.Threading;
using System.Reflection;
using System.Threading.Tasks;
using Rocks.Helpers;

namespace Rocks.Istat
{
    /// <summary>
    /// Has no fields; each call makes its own client, token and proxy scope, so calls are
    /// independent and can run in any order.
    /// </summary>
    public class IstatClient
    {

        /// <summary>
        /// Returns the row whose Id equals idRegione, or every row when idRegione is null; an
        /// unknown id gives an empty list, not an exception.
        /// </summary>
        public List<Regione> GetRegioni(int? idRegione = null)
        {
            var tableClient = RocksServiceClient.Current.GetTableClient(RocksServiceClient.SourceTypes.Istat, RocksServiceClient.Current.IstatTableRegioni);

            // The delay task is started and never awaited: it cancels the token 20 seconds from
            // here whether or not the query has ended, capping the total time across all pages.
            TimeSpan timeout = TimeSpan.FromSeconds(20);
            var cts = new CancellationTokenSource();
            var cancellationToken = cts.Token;
            Task.Run(async () =>
            {
                await Task.Delay(timeout);
                cts.Cancel();
            });

            try
            {
                // The handler lives until the try block exits, which is after the list below is
                // filled, so whatever it sets up is in force while pages are actually fetched.
                using var _ = new ProxyServerHandler(ProxySettings.Get());

                Pageable<Regione> result;
                if (idRegione != null)
                {
                    // Azure.Data.Tables turns this lambda into a server-side filter, so idRegione
                    // 7 becomes Id eq 7 and only matching rows are downloaded.
                    result = tableClient.Query<Regione>(r => r.Id == (int)idRegione, cancellationToken: cancellationToken);
                }
                else
                {
                    result = tableClient.Query<Regione>(cancellationToken: cancellationToken);
                }
                if (result == null)
                    return new List<Regione>();
                // Pageable is lazy: the requests are sent here while the list fills, which is why
                // this line sits inside both the try and the proxy scope; a failure on any page
                // aborts the whole call.
                return new List<Regione>(result);
            }
            catch (AggregateException ae)
            {
                // The log key is ReflectedType plus method name, e.g.
                // Rocks.Istat.IstatClient.GetRegioni; the MsgException gets only the fixed text,
                // not the original exception.
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ae, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (RequestFailedException ex)
            {
                // The Azure SDK raises this when the service answers with an error status; it
                // still gets the connection message.
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Raised when the HTTP exchange itself cannot complete, e.g. no network or an
                // unreachable proxy.
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (TaskCanceledException tex)
            {
                // Caught when cancellation shows up as TaskCanceledException, as when the
                // 20-second token fires mid-query.
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, tex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
        }

        /// <summary>
        /// Filters by idProvincia first, then idRegione, else returns every row; given idRegione 3
        /// and idProvincia 5, only Id eq 5 is queried and the region is ignored, so province 5
        /// comes back even if it lies in another region.
        /// </summary>
        public List<Provincia> GetProvince(int? idRegione = null, int? idProvincia = null)
        {
            var tableClient = RocksServiceClient.Current.GetTableClient(RocksServiceClient.SourceTypes.Istat, RocksServiceClient.Current.IstatTableProvince);

            TimeSpan timeout = TimeSpan.FromSeconds(20);
            var cts = new CancellationTokenSource();
            var cancellationToken = cts.Token;
            Task.Run(async () =>
            {
                await Task.Delay(timeout);
                cts.Cancel();
            });

            try
            {
                using var _ = new ProxyServerHandler(ProxySettings.Get());

                Pageable<Provincia> result;
                if (idProvincia != null)
                {
                    result = tableClient.Query<Provincia>(r => r.Id == (int)idProvincia, cancellationToken: cancellationToken);
                }
                else if (idRegione != null)
                {
                    // Returns every province whose IdRegione matches, or an empty list for an
                    // unknown region.
                    result = tableClient.Query<Provincia>(r => r.IdRegione == (int)idRegione, cancellationToken: cancellationToken);
                }
                else
                {
                    result = tableClient.Query<Provincia>(cancellationToken: cancellationToken);
                }
                if (result == null)
                    return new List<Provincia>();
                // Page requests happen during this copy, inside the try and the proxy scope, as in
                // GetRegioni.
                return new List<Provincia>(result);
            }
            catch (AggregateException ae)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ae, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (RequestFailedException ex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (TaskCanceledException tex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, tex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
        }

        /// <summary>
        /// Only the first supplied filter is used, in the order idComune, codIstat, idProvincia,
        /// then all rows. A codIstat that is null, empty or only spaces counts as absent, so
        /// idProvincia 12 with codIstat " " filters by province 12.
        /// </summary>
        public List<Comune> GetComuni(int? idProvincia = null, int? idComune = null, string codIstat = null)
        {
            var tableClient = RocksServiceClient.Current.GetTableClient(RocksServiceClient.SourceTypes.Istat, RocksServiceClient.Current.IstatTableComuni);

            TimeSpan timeout = TimeSpan.FromSeconds(20);
            var cts = new CancellationTokenSource();
            var cancellationToken = cts.Token;
            Task.Run(async () =>
            {
                await Task.Delay(timeout);
                cts.Cancel();
            });

            try
            {
                using var _ = new ProxyServerHandler(ProxySettings.Get());

                Pageable<Comune> result;
                if (idComune != null)
                {
                    result = tableClient.Query<Comune>(r => r.Id == (int)idComune, cancellationToken: cancellationToken);
                }
                else if (!string.IsNullOrWhiteSpace(codIstat))
                {
                    // Surrounding spaces are stripped from the argument, so " X12 " matches a
                    // stored X12; the stored value is not trimmed.
                    result = tableClient.Query<Comune>(r => r.codIstat == codIstat.Trim(), cancellationToken: cancellationToken);
                }
                else if (idProvincia != null)
                {
                    result = tableClient.Query<Comune>(r => r.IdProvincia == (int)idProvincia, cancellationToken: cancellationToken);
                }
                else
                {
                    // With no filter the whole table is downloaded page by page, and all of it
                    // must arrive inside the 20-second window.
                    result = tableClient.Query<Comune>(cancellationToken: cancellationToken);
                }
                if (result == null)
                    return new List<Comune>();
                return new List<Comune>(result);
            }
            catch (AggregateException ae)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ae, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (RequestFailedException ex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (TaskCanceledException tex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, tex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
        }

        /// <summary>
        /// Returns LastUpdateRegioni from the first stats row as a DateTime; an empty table and an
        /// empty column both give DateTime.MinValue, so callers cannot tell them apart.
        /// </summary>
        public DateTime GetCloudDataLastUpdateForRegioni()
        {
            var tableClient = RocksServiceClient.Current.GetTableClient(RocksServiceClient.SourceTypes.Istat, RocksServiceClient.Current.IstatTableStats);

            TimeSpan timeout = TimeSpan.FromSeconds(20);
            var cts = new CancellationTokenSource();
            var cancellationToken = cts.Token;
            Task.Run(async () =>
            {
                await Task.Delay(timeout);
                cts.Cancel();
            });

            try
            {
                using var _ = new ProxyServerHandler(ProxySettings.Get());

                // maxPerPage 1 asks for one row per page and FirstOrDefault stops after the first,
                // so at most one page is fetched; the row chosen follows the table's key order.
                // DateTime drops the offset, keeping the stored clock time with Kind Unspecified.
                return tableClient.Query<Stats>(maxPerPage: 1, cancellationToken: cancellationToken).FirstOrDefault()?.LastUpdateRegioni?.DateTime ?? DateTime.MinValue;
            }
            catch (AggregateException ae)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ae, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (RequestFailedException ex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (TaskCanceledException tex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, tex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
        }

        /// <summary>
        /// Same query as GetCloudDataLastUpdateForRegioni on the same first row, returning
        /// LastUpdateProvince instead.
        /// </summary>
        public DateTime GetCloudDataLastUpdateForProvince()
        {
            var tableClient = RocksServiceClient.Current.GetTableClient(RocksServiceClient.SourceTypes.Istat, RocksServiceClient.Current.IstatTableStats);

            TimeSpan timeout = TimeSpan.FromSeconds(20);
            var cts = new CancellationTokenSource();
            var cancellationToken = cts.Token;
            Task.Run(async () =>
            {
                await Task.Delay(timeout);
                cts.Cancel();
            });

            try
            {
                using var _ = new ProxyServerHandler(ProxySettings.Get());

                // Only the selected column differs from the region reader; MinValue again means no
                // row or no value.
                return tableClient.Query<Stats>(maxPerPage: 1, cancellationToken: cancellationToken).FirstOrDefault()?.LastUpdateProvince?.DateTime ?? DateTime.MinValue;
            }
            catch (AggregateException ae)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ae, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (RequestFailedException ex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (TaskCanceledException tex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, tex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
        }

        /// <summary>
        /// Same first-row read again, returning LastUpdateComuni, or DateTime.MinValue when
        /// missing.
        /// </summary>
        public DateTime GetCloudDataLastUpdateForComuni()
        {
            var tableClient = RocksServiceClient.Current.GetTableClient(RocksServiceClient.SourceTypes.Istat, RocksServiceClient.Current.IstatTableStats);

            TimeSpan timeout = TimeSpan.FromSeconds(20);
            var cts = new CancellationTokenSource();
            var cancellationToken = cts.Token;
            Task.Run(async () =>
            {
                await Task.Delay(timeout);
                cts.Cancel();
            });

            try
            {
                using var _ = new ProxyServerHandler(ProxySettings.Get());

                // Any of the three columns can be filled while the others are empty, since each is
                // read on its own.
                return tableClient.Query<Stats>(maxPerPage: 1, cancellationToken: cancellationToken).FirstOrDefault()?.LastUpdateComuni?.DateTime ?? DateTime.MinValue;
            }
            catch (AggregateException ae)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ae, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (RequestFailedException ex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, ex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
            catch (TaskCanceledException tex)
            {
                Logger.Current.Log(MethodInfo.GetCurrentMethod().ReflectedType + "." + MethodInfo.GetCurrentMethod().Name, tex, Logger.LogTypes.Error);
                throw new MsgException("Errore: connessione ad Internet non disponibile.");
            }
        }

    }


    /// <summary>
    /// Entity for the shared stats table, internal to this assembly; each nullable time stays null
    /// when the row lacks that column, which the readers turn into DateTime.MinValue.
    /// </summary>
    class Stats : ITableEntity
    {
        /// <summary>
        /// The four ITableEntity members are required by TableClient.Query&lt;T&gt; and are filled
        /// from system columns; every other property is matched to a column by name.
        /// </summary>
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }
        public DateTimeOffset? LastUpdateComuni { get; set; }
        public DateTimeOffset? LastUpdateProvince { get; set; }
        public DateTimeOffset? LastUpdateRegioni { get; set; }
    }

    /// <summary>
    /// Row of the regions table; renaming a property changes which column is read and breaks the Id
    /// filter built in GetRegioni.
    /// </summary>
    public class Regione : ITableEntity
    {
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }

        /// <summary>
        /// Matched by the idRegione filter in GetRegioni; GetProvince takes the same kind of id to
        /// filter on Provincia.IdRegione.
        /// </summary>
        public int Id { get; set; }
        public string Descrizione { get; set; }
        public bool IsHasActingProvinces { get; set; }
    }


    /// <summary>
    /// Row of the provinces table, tied to a Regione only through IdRegione; the same
    /// name-to-column rule applies.
    /// </summary>
    public class Provincia : ITableEntity
    {
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }

        /// <summary>
        /// Matched by the idProvincia filter in GetProvince, and the value GetComuni compares with
        /// Comune.IdProvincia.
        /// </summary>
        public int Id { get; set; }
        public string Descrizione { get; set; }
        public string codProvincia { get; set; }
        public bool IsActsAsRegion { get; set; }
        /// <summary>
        /// Filter column for GetProvince with idRegione; being a non-nullable int, it reads as 0
        /// when a row lacks the column.
        /// </summary>
        public int IdRegione { get; set; }
    }


    /// <summary>
    /// Row of the IstatTableComuni table, reachable through GetComuni by Id, codIstat or
    /// IdProvincia.
    /// </summary>
    public class Comune : ITableEntity
    {
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }

        public int Id { get; set; }
        public string Descrizione { get; set; }
        /// <summary>
        /// Compared for exact equality with the trimmed argument, so a stored value with
        /// surrounding spaces never matches.
        /// </summary>
        public string codIstat { get; set; }
        /// <summary>
        /// Filter column for GetComuni with idProvincia; like the other int columns it reads as 0
        /// when absent.
        /// </summary>
        public int IdProvincia { get; set; }
    }

}
