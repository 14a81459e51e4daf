using System.Net;
using Rocks.Entities;

namespace Rocks.RocksServices
{
    /// <summary>
    /// Applica il proxy salvato (ProxySettings) alle chiamate verso il cloud fatte finché l'oggetto è in vita;
    /// al Dispose dell'ultimo gestore ancora in vita ripristina il proxy che c'era prima del primo
    /// </summary>
    public class ProxyServerHandler : IDisposable
    {
        private static readonly object _LockObject = new object();
        private static IWebProxy _PreviousProxy;
        private static int _ActiveCount;
        private readonly bool _IsApplied;

        public ProxyServerHandler(ProxySettings settings)
        {
            // With neither address set, the handler changes nothing, and its Dispose leaves the
            // shared count untouched.
            if (string.IsNullOrWhiteSpace(settings?.ProxyHttp) && string.IsNullOrWhiteSpace(settings?.ProxyHttps))
                return;

            lock (_LockObject)
            {
                // Only the first active handler saves the previous HttpClient.DefaultProxy, which
                // is process-wide. Later handlers replace the proxy but keep that saved value.
                if (_ActiveCount++ == 0)
                    _PreviousProxy = HttpClient.DefaultProxy;
                HttpClient.DefaultProxy = new SettingsProxy(settings);
                _IsApplied = true;
            }
        }

        public void Dispose()
        {
            if (!_IsApplied)
                return;

            lock (_LockObject)
            {
                // The saved proxy comes back only when the last active handler is disposed. Until
                // then the latest handler's proxy stays in place.
                if (--_ActiveCount == 0)
                    HttpClient.DefaultProxy = _PreviousProxy;
            }
        }

        #region SettingsProxy
        /// <summary>
        /// Proxy HTTP per le chiamate http, proxy HTTPS (o, se nullo, quello HTTP) per le chiamate https
        /// </summary>
        private class SettingsProxy : IWebProxy
        {
            private readonly Uri _Http;
            private readonly Uri _Https;

            public SettingsProxy(ProxySettings settings)
            {
                _Http = string.IsNullOrWhiteSpace(settings.ProxyHttp) ? null : new Uri(settings.ProxyHttp);
                _Https = string.IsNullOrWhiteSpace(settings.ProxyHttps) ? _Http : new Uri(settings.ProxyHttps);
            }

            public ICredentials Credentials { get; set; }

            /// <summary>
            /// A scheme with no proxy yields null, which IsBypassed turns into a direct connection.
            /// Loopback hosts always bypass.
            /// </summary>
            public Uri GetProxy(Uri destination) => destination.Scheme == Uri.UriSchemeHttps ? _Https : _Http;

            public bool IsBypassed(Uri host) => host.IsLoopback || GetProxy(host) == null;
        }
        #endregion
    }
}
