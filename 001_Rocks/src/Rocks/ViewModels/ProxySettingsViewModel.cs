/*
 * Edits the HTTP and HTTPS proxy addresses, checks that they work and stores them. ResetPanel
 * fills the two fields from the stored ProxySettings. Save and TestConnection both run
 * IsConnectionWorking against the fields as typed, and Save writes the settings only when that
 * check succeeds. Each command runs its async body through TaskUtilities.FireAndForgetSafeAsync,
 * and Close only raises ClosePanel for the hosting view.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using DevExpress.Mvvm;

using Rocks.Common.Utils;
using Rocks.Entities;
using Rocks.Utils;
using Rocks.Views;

namespace Rocks.ViewModels
{
    public class ProxySettingsViewModel : BaseRocksViewModel
    {

        private string _HttpUrl;
        private string _HttpsUrl;

        public ProxySettingsViewModel()
        {
        }

        /// <summary>
        /// The getter builds a new DelegateCommand on every read, so the commands hold no state of
        /// their own.
        /// </summary>
        public System.Windows.Input.ICommand SaveCommand { get => new DelegateCommand(Save); }

        public System.Windows.Input.ICommand CloseCommand { get => new DelegateCommand(Close); }

        public System.Windows.Input.ICommand TestConnectionCommand { get => new DelegateCommand(TestConnection); }

        public event EventHandler ClosePanel;

        protected void OnClosePanel()
        {
            ClosePanel?.Invoke(this, EventArgs.Empty);
        }

        public string HttpUrl { get => _HttpUrl; set => SetProperty(ref _HttpUrl, value, nameof(HttpUrl)); }
        public string HttpsUrl { get => _HttpsUrl; set => SetProperty(ref _HttpsUrl, value, nameof(HttpsUrl)); }

        /// <summary>
        /// Awaits the stored settings; when none come back, both fields become null instead of
        /// keeping earlier input.
        /// </summary>
        public async Task ResetPanel()
        {
            var settings = await ProxySettings.GetAsync();

            HttpUrl = settings?.ProxyHttp;
            HttpsUrl = settings?.ProxyHttps;
        }

        /// <summary>
        /// Blank or whitespace-only fields are left unset on the new ProxySettings instead of being
        /// copied, so saving "  " as HttpUrl stores no HTTP proxy.
        /// </summary>
        private ProxySettings GetInputSettings()
        {
            var result = new ProxySettings();

            if (!string.IsNullOrWhiteSpace(HttpUrl))
            {
                result.ProxyHttp = HttpUrl;
            }

            if (!string.IsNullOrWhiteSpace(HttpsUrl))
            {
                result.ProxyHttps = HttpsUrl;
            }

            return result;
        }

        private void Save()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(SaveAsync(), this);
        }

        private async Task SaveAsync()
        {
            bool esito = false;

            try
            {
                // The wait splash covers only the check and the write; it is disposed before any
                // message box appears.
                using (new RocksSplashScreen(RocksSplashScreen.SplashScreenTypes.Wait))
                {
                    esito = await IsConnectionWorking();

                    // A failed check skips the write, so the stored settings stay as they were.
                    if (esito)
                    {
                        await ProxySettings.Set(GetInputSettings());
                    }
                }

                if (esito)
                {
                    _ = MessageBoxService.Show("Salvataggio effettuato. Riavviare l'applicazione per rendere effettive le modifiche.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    _ = MessageBoxService.Show($"Connessione NON funzionante con le impostazioni attuali.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Log("ProxySettingsViewModel.Save", ex, Logger.LogTypes.Error);
                _ = MessageBoxService.Show("Si è verificato un errore durante il salvataggio dei dati.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }


        private void Close()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(CloseAsync(), this);
        }

        private async Task CloseAsync()
        {
            OnClosePanel();
        }

        private void TestConnection()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(TestConnectionAsync(), this);
        }

        private async Task TestConnectionAsync()
        {
            bool esito = false;

            using (new RocksSplashScreen(RocksSplashScreen.SplashScreenTypes.Wait))
            {
                esito = await IsConnectionWorking();
            }

            if (esito)
            {
                _ = MessageBoxService.Show("Connessione funzionante.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                _ = MessageBoxService.Show($"Connessione NON funzionante.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Makes two requests in sequence: a plain-HTTP request through the HttpUrl proxy and an
        /// HTTPS request through the HttpsUrl proxy. Any exception from either, including a timeout
        /// cancellation, is logged as a warning and yields false. True therefore means both pages
        /// were fetched.
        /// </summary>
        private async Task<bool> IsConnectionWorking()
        {
            bool isWorking = true;

            try
            {
                var timeout = TimeSpan.FromSeconds(10);
                // A detached task cancels this source after ten seconds, which gives the first
                // request its timeout; the token goes to GetStringAsync, which then throws and
                // lands in the catch.
                var cts1 = new CancellationTokenSource();

                _ = Task.Run(async () =>
                {
                    await Task.Delay(timeout);
                    cts1.Cancel();
                });

                // With a blank field no proxy object is assigned to the handler; the true argument
                // makes the proxy bypass local addresses.
                WebProxy proxy = null;
                if (!string.IsNullOrWhiteSpace(HttpUrl))
                {
                    proxy = new WebProxy(HttpUrl, true);
                }

                using var httpClient1 = new HttpClient(new HttpClientHandler() { Proxy = proxy }, true);
                _ = await httpClient1.GetStringAsync("http://web.archive.org/", cts1.Token);

                // The second request gets its own ten-second timer, started only after the first
                // request finished, so a full check can take about twenty seconds.
                var cts2 = new CancellationTokenSource();
                _ = Task.Run(async () =>
                {
                    await Task.Delay(timeout);
                    cts2.Cancel();
                });

                proxy = null;
                if (!string.IsNullOrWhiteSpace(HttpsUrl))
                {
                    proxy = new WebProxy(HttpsUrl, true);
                }

                using var httpClient2 = new HttpClient(new HttpClientHandler() { Proxy = proxy }, true);
                _ = await httpClient2.GetStringAsync("https://it.wikipedia.org/", cts2.Token);
            }
            catch (Exception ex)
            {
                Logger.Current.Log("ProxySettingsViewModel.IsConnectionWorking", ex, Logger.LogTypes.Warning);
                isWorking = false;
            }

            return isWorking;
        }


    }
}
