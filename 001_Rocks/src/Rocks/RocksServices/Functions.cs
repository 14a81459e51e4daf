/*
 * Calls the program's cloud functions over HTTP with JSON bodies. Each public method takes a
 * function name from the connection settings, appends it to the base URL, posts the request and
 * returns the deserialized response; Ping instead sends a GET and checks only the status. Settings
 * and proxy come from the constructor when given, otherwise they are read again at every call.
 * Every call opens its own HttpClient with a 20-second timeout inside a proxy handler scope, and
 * HTTP errors and timeouts reach the caller as exceptions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Rocks.Entities;

namespace Rocks.RocksServices
{
    /// <summary>
    /// Funzioni cloud di Rocks (HTTP + JSON): registrazione utente, verifica registrazione, messaggi broadcast, ping.
    /// Indirizzo e nomi delle funzioni dalle impostazioni di connessione; in caso di errore solleva un'eccezione
    /// </summary>
    public class Functions
    {
        /// <summary>
        /// Case-insensitive reading lets a response key IsEmailWaitingToBeConfirmed fill
        /// isEmailWaitingToBeConfirmed. It does not change how requests are written, so they keep
        /// their property names as declared.
        /// </summary>
        private static readonly JsonSerializerOptions _JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private readonly RocksServiceClient.ConnectionSettings _Settings;
        private readonly ProxySettings _ProxySettings;

        /// <summary>
        /// Leaves both fields null, so every call falls back to the saved settings and the saved
        /// proxy.
        /// </summary>
        public Functions()
        {
        }

        /// <summary>
        /// Used by TestConnection to exercise settings and a proxy that have not been saved yet.
        /// </summary>
        internal Functions(RocksServiceClient.ConnectionSettings settings, ProxySettings proxySettings)
        {
            _Settings = settings;
            _ProxySettings = proxySettings;
        }

        #region Richieste e risposte
        public class CheckRegistrationRequest
        {
            public string AccessCode { get; set; }
        }

        public class CheckRegistrationResponse
        {
            public bool IsUserRegistered { get; set; }
            public bool isEmailWaitingToBeConfirmed { get; set; }
        }

        public class BroadcastMessagesRequest
        {
            public string Version { get; set; }
        }

        public class BroadcastMessagesResponse
        {
            public List<string> Messages { get; set; }
        }

        public class RegisterRequest
        {
            public string Nome { get; set; }
            public string Cognome { get; set; }
            public string Professione { get; set; }
            public string Societa { get; set; }
            public string CategoriaAttivita { get; set; }
            public string Email { get; set; }
            public string AccessCode { get; set; }
        }

        public class RegisterResponse
        {
            public bool Result { get; set; }
            public string Message { get; set; }
        }
        #endregion

        #region Funzioni
        public async Task<CheckRegistrationResponse> CheckRegistration(CheckRegistrationRequest request)
        {
            return await Call<CheckRegistrationRequest, CheckRegistrationResponse>(GetSettings().FunzioniCloudCheckRegistrazione, request);
        }

        public async Task<BroadcastMessagesResponse> BroadcastMessages(BroadcastMessagesRequest request)
        {
            return await Call<BroadcastMessagesRequest, BroadcastMessagesResponse>(GetSettings().FunzioniCloudBroadcastMessages, request);
        }

        public async Task<RegisterResponse> Register(RegisterRequest request)
        {
            return await Call<RegisterRequest, RegisterResponse>(GetSettings().FunzioniCloudRegistrazione, request);
        }

        /// <summary>
        /// Vero se la funzione di ping risponde con esito positivo
        /// </summary>
        public async Task<bool> Ping()
        {
            // Exceptions from the request, including the timeout, are not caught here. Ping
            // therefore returns false only when a response arrives with a non-success status.
            using var _ = new ProxyServerHandler(_ProxySettings ?? ProxySettings.Get());
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

            var response = await client.GetAsync(GetFunctionUrl(GetSettings().FunzioniCloudPing));
            return response.IsSuccessStatusCode;
        }
        #endregion

        private RocksServiceClient.ConnectionSettings GetSettings()
        {
            return _Settings ?? RocksServiceClient.Current.GetConnectionSettings();
        }

        private string GetFunctionUrl(string functionName)
        {
            // Trailing slashes of the base are removed before a single one is added. For example,
            // base "api//" and name "ping" give "api/ping".
            return GetSettings().FunzioniCloudUrl.TrimEnd('/') + "/" + functionName;
        }

        private async Task<TResponse> Call<TRequest, TResponse>(string functionName, TRequest request)
        {
            using var _ = new ProxyServerHandler(_ProxySettings ?? ProxySettings.Get());
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

            var response = await client.PostAsJsonAsync(GetFunctionUrl(functionName), request, _JsonOptions);
            // Any status outside 2xx becomes an HttpRequestException before the body is read.
            response.EnsureSuccessStatusCode();
            // A body that is JSON null yields a null response.
            return await response.Content.ReadFromJsonAsync<TResponse>(_JsonOptions);
        }
    }
}
