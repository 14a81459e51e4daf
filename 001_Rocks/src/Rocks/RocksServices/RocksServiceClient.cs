/*
 * Keeps the cloud connection settings in the GlobalSettings table, one row per ConnectionSettings
 * property, each named with the "RocksServices." prefix. A further row holds the client secret,
 * encrypted with Encryption.Current and stored as Base64. From these rows it builds Azure Table
 * clients for the Istat and SIN sources, authenticated with a client-secret credential.
 * TestConnection checks a candidate set of settings from end to end before they are saved. Every
 * read goes to the database through the working session's context, so a change to the settings
 * takes effect at the next call.
 */
using System.Reflection;
using System.Text;
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.Data.Tables;
using Azure.Identity;
using Rocks.BL;
using Rocks.Common.Utils;
using Rocks.DL.Entities;
using Rocks.Entities;
using Rocks.Utils;

namespace Rocks.RocksServices
{
    /// <summary>
    /// Accesso ai servizi cloud di Rocks: impostazioni di connessione (GlobalSettings del database, client secret cifrato),
    /// tabelle Istat/SIN (Azure Table Storage) con accesso autenticato (Entra ID, client secret)
    /// </summary>
    public class RocksServiceClient
    {
        private const string SettingPrefix = "RocksServices.";
        private const string ClientSecretSettingName = SettingPrefix + "ClientSecret";

        public enum SourceTypes { Istat, Sin }

        #region Current
        private static RocksServiceClient _Current;
        /// <summary>
        /// Created on first access and shared afterwards. The instance holds no fields of its own,
        /// since every value is read back from the database.
        /// </summary>
        public static RocksServiceClient Current
        {
            get
            {
                if (_Current == null)
                {
                    _Current = new RocksServiceClient();
                }
                return _Current;
            }
        }
        #endregion

        #region ConnectionSettings
        public class ConnectionSettings
        {
            public string ServiceUrlIstat { get; set; }
            public string ServiceUrlSin { get; set; }
            public string TenantId { get; set; }
            public string ClientId { get; set; }
            public string AuthenticationScope { get; set; }
            public string IstatTableRegioni { get; set; }
            public string IstatTableProvince { get; set; }
            public string IstatTableComuni { get; set; }
            public string IstatTableStats { get; set; }
            public string SinTableSin { get; set; }
            public string FunzioniCloudUrl { get; set; }
            public string FunzioniCloudPing { get; set; }
            public string FunzioniCloudRegistrazione { get; set; }
            public string FunzioniCloudCheckRegistrazione { get; set; }
            public string FunzioniCloudBroadcastMessages { get; set; }
            public string UserManualUrl { get; set; }
            public string TechnicalGuideUrl { get; set; }
        }

        /// <summary>
        /// Read once. Every property is a string, which SaveConnectionSettings relies on when it
        /// casts each value.
        /// </summary>
        private static readonly PropertyInfo[] _SettingProperties = typeof(ConnectionSettings).GetProperties();
        #endregion

        #region Tabelle
        /// <summary>
        /// Each of these properties reads all the connection settings from the database again.
        /// </summary>
        public string IstatTableRegioni => GetConnectionSettings().IstatTableRegioni;
        public string IstatTableProvince => GetConnectionSettings().IstatTableProvince;
        public string IstatTableComuni => GetConnectionSettings().IstatTableComuni;
        public string IstatTableStats => GetConnectionSettings().IstatTableStats;
        public string SinTableSin => GetConnectionSettings().SinTableSin;

        /// <summary>
        /// Decrypts the client secret on every call; a missing secret is passed on as null.
        /// </summary>
        public TableClient GetTableClient(SourceTypes sourceType, string table)
        {
            return CreateTableClient(GetConnectionSettings(), GetClientSecretDecrypted(), sourceType, table);
        }

        private TableClient CreateTableClient(ConnectionSettings settings, string clientSecret, SourceTypes sourceType, string table)
        {
            // Any value other than Istat selects the SIN URL.
            var serviceUrl = sourceType == SourceTypes.Istat ? settings.ServiceUrlIstat : settings.ServiceUrlSin;
            var options = new TableClientOptions { Transport = new HttpClientTransport(new HttpClientHandler()) };
            // The audience is the scope without its "/.default" suffix, so a scope "X/.default"
            // becomes "X". A blank scope leaves the default audience unchanged.
            if (!string.IsNullOrWhiteSpace(settings.AuthenticationScope))
                options.Audience = new TableAudience(settings.AuthenticationScope.Replace("/.default", ""));

            return new TableClient(new Uri(serviceUrl), table, CreateCredential(settings, clientSecret), options);
        }

        /// <summary>
        /// Credenziali Entra ID (client secret); l'host di autenticazione è quello di Azure.Identity (variabile AZURE_AUTHORITY_HOST,
        /// se assente il cloud pubblico di Azure)
        /// </summary>
        private TokenCredential CreateCredential(ConnectionSettings settings, string clientSecret)
        {
            // Disabling instance discovery skips the authority metadata request that would
            // otherwise precede token acquisition.
            var options = new ClientSecretCredentialOptions
            {
                DisableInstanceDiscovery = true,
                Transport = new HttpClientTransport(new HttpClientHandler())
            };
            return new ClientSecretCredential(settings.TenantId, settings.ClientId, clientSecret, options);
        }
        #endregion

        #region Impostazioni
        public ConnectionSettings GetConnectionSettings()
        {
            // The prefix filter runs in the database, while grouping is done in memory, so
            // duplicate names keep their first row instead of making ToDictionary throw. The
            // client secret row also matches the prefix but has no matching property, so it is
            // ignored.
            var values = WorkingSession.Current.DbContext.GlobalSettings
                .Where(r => r.SettingName.StartsWith(SettingPrefix))
                .ToList()
                .GroupBy(r => r.SettingName)
                .ToDictionary(g => g.Key, g => g.First().SettingValue);

            var settings = new ConnectionSettings();
            foreach (var property in _SettingProperties)
            {
                // A missing row leaves the property null.
                if (values.TryGetValue(SettingPrefix + property.Name, out var value))
                    property.SetValue(settings, value);
            }
            return settings;
        }

        public string GetClientSecretDecrypted()
        {
            // An empty or missing value returns null. Invalid Base64 throws FormatException, and
            // data that was altered or encrypted under another key throws CryptographicException.
            var encrypted = GetSetting(ClientSecretSettingName);
            if (string.IsNullOrEmpty(encrypted))
                return null;
            return Encoding.UTF8.GetString(Encryption.Current.Decrypt(Convert.FromBase64String(encrypted)));
        }

        public async Task SaveConnectionSettings(ConnectionSettings settings, string clientSecret, ProxySettings proxySettings)
        {
            try
            {
                foreach (var property in _SettingProperties)
                {
                    // SetSetting stores a null property as an empty string, so it is later read
                    // back as empty rather than null.
                    SetSetting(SettingPrefix + property.Name, (string)property.GetValue(settings));
                }
                // An empty secret sets the row to an empty string, which GetClientSecretDecrypted
                // then reports as null.
                SetSetting(ClientSecretSettingName, string.IsNullOrEmpty(clientSecret) ? null :
                    Convert.ToBase64String(Encryption.Current.Encrypt(Encoding.UTF8.GetBytes(clientSecret))));

                // The database is written before the proxy settings, so if saving the proxy fails,
                // the connection settings are already stored.
                await WorkingSession.Current.DbContext.SaveChangesAsync();
                await ProxySettings.Set(proxySettings);
            }
            catch (Exception ex)
            {
                Logger.Current.Log("RocksServiceClient.SaveConnectionSettings", ex, Logger.LogTypes.Error);
                throw;
            }
        }

        private string GetSetting(string name)
        {
            return WorkingSession.Current.DbContext.GlobalSettings.FirstOrDefault(r => r.SettingName == name)?.SettingValue;
        }

        private void SetSetting(string name, string value)
        {
            // FirstOrDefault queries the database and does not see a row that was added but not
            // yet saved. Each name must therefore be set at most once before SaveChangesAsync, or
            // a second row with the same name is added.
            var record = WorkingSession.Current.DbContext.GlobalSettings.FirstOrDefault(r => r.SettingName == name);
            if (record == null)
            {
                record = new GlobalSetting { SettingName = name };
                WorkingSession.Current.DbContext.GlobalSettings.Add(record);
            }
            record.SettingValue = value ?? "";
        }
        #endregion

        #region TestConnection
        /// <summary>
        /// Vero se con le impostazioni date si ottiene il token, si leggono le tabelle Istat e SIN e le funzioni cloud rispondono
        /// </summary>
        public async Task<bool> TestConnection(ConnectionSettings settings, string clientSecret, ProxySettings proxySettings)
        {
            try
            {
                // The whole check runs under the proxy being tested, not the saved one.
                using var _ = new ProxyServerHandler(proxySettings);

                // Throws if the credential cannot obtain a token for the given scope.
                await CreateCredential(settings, clientSecret).GetTokenAsync(new TokenRequestContext(new[] { settings.AuthenticationScope }), default);

                foreach (var table in new[] { settings.IstatTableRegioni, settings.IstatTableProvince, settings.IstatTableComuni, settings.IstatTableStats })
                {
                    // Query is lazy. Taking the first page, limited to one row, is what actually
                    // sends the request, so a missing table or denied access throws at this point.
                    CreateTableClient(settings, clientSecret, SourceTypes.Istat, table).Query<TableEntity>(maxPerPage: 1).AsPages().FirstOrDefault();
                }
                CreateTableClient(settings, clientSecret, SourceTypes.Sin, settings.SinTableSin).Query<TableEntity>(maxPerPage: 1).AsPages().FirstOrDefault();

                // Functions receives the candidate settings and proxy as well, so the ping uses
                // them too; a non-success status yields false without throwing.
                return await new Functions(settings, proxySettings).Ping();
            }
            catch (Exception ex)
            {
                // A failure at any step ends as false, with a warning written to the log.
                Logger.Current.Log("RocksServiceClient.TestConnection", ex, Logger.LogTypes.Warning);
                return false;
            }
        }
        #endregion
    }
}
