/*
 * Backs a settings panel for the cloud connection. ResetPanel loads the stored connection settings
 * into bindable string properties, and the user edits them. Commands then test the edited values
 * against the service, save them, or pull reference data down from the cloud. Saving first runs
 * the same connection test and persists the values only when it passes. Each long operation runs
 * under a wait splash screen and reports its outcome in a message box, and a close request is
 * passed to the host only through the ClosePanel event.
 */
using DevExpress.Mvvm;
using Rocks.BL;
using Rocks.Common.Utils;
using Rocks.Entities;
using Rocks.RocksServices;
using Rocks.Utils;
using Rocks.Views;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Rocks.ViewModels
{
    public class CloudSettingsViewModel : BaseRocksViewModel
    {
        public CloudSettingsViewModel()
        {

        }

        /// <summary>
        /// Each command property is expression-bodied, so every read builds a new DelegateCommand
        /// around the same private handler; the bound control keeps whichever instance it read.
        /// </summary>
        public ICommand SaveCommand => new DelegateCommand(Save);
        public ICommand CloseCommand { get => new DelegateCommand(Close); }
        public ICommand TestConnectionCommand => new DelegateCommand(TestConnection);
        public ICommand RefreshComuniFromCloudCommand => new DelegateCommand(RefreshComuniFromCloud);
        public ICommand RefreshSinFromCloudCommand => new DelegateCommand(RefreshSinFromCloud);

        /// <summary>
        /// Raised through OnClosePanel by CloseAsync; nothing in this class closes a window itself,
        /// so whoever subscribes does the actual closing.
        /// </summary>
        public event EventHandler ClosePanel;
        /// <summary>
        /// Checks for subscribers before invoking, so with no handler attached a close request
        /// simply does nothing.
        /// </summary>
        protected void OnClosePanel() { if (ClosePanel != null) { ClosePanel(this, EventArgs.Empty); } }

        #region data

        #region UrlIstat
        /// <summary>
        /// Each field below mirrors one ConnectionSettings member except ClientSecret, which comes
        /// from a separate call; adding a setting means updating ResetPanel and both
        /// ConnectionSettings builders, in SaveAsync and in IsConnectionWorking.
        /// </summary>
        private string _UrlIstat;
        public string UrlIstat
        {
            get { return _UrlIstat; }
            set { SetProperty(ref _UrlIstat, value, "UrlIstat"); }
        }
        #endregion

        #region UrlSin
        private string _UrlSin;
        public string UrlSin
        {
            get { return _UrlSin; }
            set { SetProperty(ref _UrlSin, value, "UrlSin"); }
        }
        #endregion

        #region TenantId
        private string _TenantId;
        public string TenantId
        {
            get { return _TenantId; }
            set { SetProperty(ref _TenantId, value, "TenantId"); }
        }
        #endregion

        #region ClientId
        private string _ClientId;
        public string ClientId
        {
            get { return _ClientId; }
            set { SetProperty(ref _ClientId, value, "ClientId"); }
        }
        #endregion

        #region ClientSecret
        /// <summary>
        /// Held in plain form while the panel is open and passed beside the ConnectionSettings
        /// object, not inside it, to TestConnection and SaveConnectionSettings.
        /// </summary>
        private string _ClientSecret;
        public string ClientSecret
        {
            get { return _ClientSecret; }
            set { SetProperty(ref _ClientSecret, value, "ClientSecret"); }
        }
        #endregion

        #region TableRegioni
        private string _TableRegioni;
        public string TableRegioni
        {
            get { return _TableRegioni; }
            set { SetProperty(ref _TableRegioni, value, "TableRegioni"); }
        }
        #endregion

        #region TableProvince
        private string _TableProvince;
        public string TableProvince
        {
            get { return _TableProvince; }
            set { SetProperty(ref _TableProvince, value, "TableProvince"); }
        }
        #endregion

        #region TableStats
        private string _TableStats;
        public string TableStats
        {
            get { return _TableStats; }
            set { SetProperty(ref _TableStats, value, "TableStats"); }
        }
        #endregion

        #region TableComuni
        private string _TableComuni;
        public string TableComuni
        {
            get { return _TableComuni; }
            set { SetProperty(ref _TableComuni, value, "TableComuni"); }
        }
        #endregion

        #region TableSin
        private string _TableSin;
        public string TableSin
        {
            get { return _TableSin; }
            set { SetProperty(ref _TableSin, value, "TableSin"); }
        }
        #endregion

        #region ManualeUtenteUrl
        private string _ManualeUtenteUrl;
        public string ManualeUtenteUrl
        {
            get { return _ManualeUtenteUrl; }
            set { SetProperty(ref _ManualeUtenteUrl, value, "ManualeUtenteUrl"); }
        }
        #endregion

        #region GuidaTecnicaUrl
        private string _GuidaTecnicaUrl;
        public string GuidaTecnicaUrl
        {
            get { return _GuidaTecnicaUrl; }
            set { SetProperty(ref _GuidaTecnicaUrl, value, "GuidaTecnicaUrl"); }
        }
        #endregion

        #region FunzioniCloudUrl
        private string _FunzioniCloudUrl;
        public string FunzioniCloudUrl
        {
            get { return _FunzioniCloudUrl; }
            set { SetProperty(ref _FunzioniCloudUrl, value, "FunzioniCloudUrl"); }
        }
        #endregion

        #region FunzioniCloudPing
        private string _FunzioniCloudPing;
        public string FunzioniCloudPing
        {
            get { return _FunzioniCloudPing; }
            set { SetProperty(ref _FunzioniCloudPing, value, "FunzioniCloudPing"); }
        }
        #endregion

        #region FunzioniCloudRegistrazione
        private string _FunzioniCloudRegistrazione;
        public string FunzioniCloudRegistrazione
        {
            get { return _FunzioniCloudRegistrazione; }
            set { SetProperty(ref _FunzioniCloudRegistrazione, value, "FunzioniCloudRegistrazione"); }
        }
        #endregion

        #region FunzioniCloudCheckRegistrazione
        private string _FunzioniCloudCheckRegistrazione;
        public string FunzioniCloudCheckRegistrazione
        {
            get { return _FunzioniCloudCheckRegistrazione; }
            set { SetProperty(ref _FunzioniCloudCheckRegistrazione, value, "FunzioniCloudCheckRegistrazione"); }
        }
        #endregion

        #region FunzioniCloudBroadcastMessages
        private string _FunzioniCloudBroadcastMessages;
        public string FunzioniCloudBroadcastMessages
        {
            get { return _FunzioniCloudBroadcastMessages; }
            set { SetProperty(ref _FunzioniCloudBroadcastMessages, value, "FunzioniCloudBroadcastMessages"); }
        }
        #endregion

        #region AuthenticationScope
        private string _AuthenticationScope;
        public string AuthenticationScope
        {
            get { return _AuthenticationScope; }
            set { SetProperty(ref _AuthenticationScope, value, "AuthenticationScope"); }
        }
        #endregion

        #endregion

        #region Metodi

        /// <summary>
        /// Overwrites every edited value with what RocksServiceClient currently holds, discarding
        /// unsaved changes; the body contains no await, so every property is already set when the
        /// call returns.
        /// </summary>
        public async Task ResetPanel()
        {
            var s = RocksServiceClient.Current.GetConnectionSettings();

            this.UrlIstat = s.ServiceUrlIstat;
            this.UrlSin = s.ServiceUrlSin;
            this.TenantId = s.TenantId;
            this.ClientId = s.ClientId;
            // The secret is not read from s but through its own decrypting call, so the edit box
            // holds the value that is later sent to the test and the save.
            this.ClientSecret = RocksServiceClient.Current.GetClientSecretDecrypted();
            this.TableRegioni = s.IstatTableRegioni;
            this.TableProvince = s.IstatTableProvince;
            this.TableStats = s.IstatTableStats;
            this.TableComuni = s.IstatTableComuni;
            this.TableSin = s.SinTableSin;
            this.FunzioniCloudUrl = s.FunzioniCloudUrl;
            this.FunzioniCloudPing = s.FunzioniCloudPing;
            this.FunzioniCloudRegistrazione = s.FunzioniCloudRegistrazione;
            this.FunzioniCloudCheckRegistrazione = s.FunzioniCloudCheckRegistrazione;
            this.FunzioniCloudBroadcastMessages = s.FunzioniCloudBroadcastMessages;
            this.AuthenticationScope = s.AuthenticationScope;
            this.ManualeUtenteUrl = s.UserManualUrl;
            this.GuidaTecnicaUrl = s.TechnicalGuideUrl;
        }

        /// <summary>
        /// Hands the task from SaveAsync to TaskUtilities.FireAndForgetSafeAsync instead of
        /// awaiting it, because DelegateCommand is given a plain void action here; the other
        /// command handlers follow the same pattern.
        /// </summary>
        private void Save()
        {
            TaskUtilities.FireAndForgetSafeAsync(SaveAsync(), this);
        }
        private async Task SaveAsync()
        {
            // Stays false unless the connection test passes, and it decides which message is shown
            // after the splash screen closes.
            bool esito = false;

            try
            {
                using (new RocksSplashScreen(RocksSplashScreen.SplashScreenTypes.Wait))
                {
                    // The edited values are tested before anything is written, so settings that
                    // fail the test are never persisted; IsConnectionWorking catches its own
                    // exceptions and returns false for them.
                    esito = await IsConnectionWorking();

                    if (esito)
                    {
                        // Built field by field from the panel; it must list the same members as
                        // the copy in IsConnectionWorking, or the saved settings would differ from
                        // the tested ones.
                        var newSettings = new RocksServiceClient.ConnectionSettings()
                        {
                            ServiceUrlIstat = this.UrlIstat,
                            ServiceUrlSin = this.UrlSin,
                            TenantId = this.TenantId,
                            ClientId = this.ClientId,
                            IstatTableRegioni = this.TableRegioni,
                            IstatTableProvince = this.TableProvince,
                            IstatTableStats = this.TableStats,
                            IstatTableComuni = this.TableComuni,
                            SinTableSin = this.TableSin,
                            FunzioniCloudUrl = this.FunzioniCloudUrl,
                            FunzioniCloudPing = this.FunzioniCloudPing,
                            FunzioniCloudRegistrazione = this.FunzioniCloudRegistrazione,
                            FunzioniCloudCheckRegistrazione = this.FunzioniCloudCheckRegistrazione,
                            FunzioniCloudBroadcastMessages = this.FunzioniCloudBroadcastMessages,
                            AuthenticationScope = this.AuthenticationScope,
                            UserManualUrl = this.ManualeUtenteUrl,
                            TechnicalGuideUrl = this.GuidaTecnicaUrl
                        };

                        // If this throws, the success message is skipped and the catch below runs,
                        // after the using block has disposed the splash screen.
                        await RocksServiceClient.Current.SaveConnectionSettings(newSettings, this.ClientSecret, ProxySettings.Get());
                    }
                }

                // Checked outside the using block so the splash screen is already gone when the
                // modal message box appears.
                if (esito)
                {
                    MessageBoxService.Show("Salvataggio effettuato.", "", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBoxService.Show("Connessione NON funzionante con le impostazioni attuali.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Logged as Error, unlike the Warning in IsConnectionWorking, because a failed
                // test returns false rather than throwing; only the splash screen or the save can
                // reach this catch.
                Logger.Current.Log("CloudSettingsViewModel.Save", ex, Logger.LogTypes.Error);
                MessageBoxService.Show("Si è verificato un errore durante il salvataggio dei dati.", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void Close()
        {
            TaskUtilities.FireAndForgetSafeAsync(CloseAsync(), this);
        }
        /// <summary>
        /// Raises ClosePanel synchronously without awaiting anything; it is routed through
        /// FireAndForgetSafeAsync in the same way as the other commands.
        /// </summary>
        private async Task CloseAsync()
        {
            OnClosePanel();
        }

        private void TestConnection()
        {
            TaskUtilities.FireAndForgetSafeAsync(TestConnectionAsync(), this);
        }
        /// <summary>
        /// Has no try/catch of its own, because IsConnectionWorking turns any exception into false;
        /// both outcomes are shown only after the splash screen has been disposed.
        /// </summary>
        private async Task TestConnectionAsync()
        {
            bool esito = false;
            using (new RocksSplashScreen(RocksSplashScreen.SplashScreenTypes.Wait))
            {
                esito = await IsConnectionWorking();
            }

            if (esito)
            {
                MessageBoxService.Show("Connessione funzionante.", "", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBoxService.Show("Connessione NON funzionante.", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Builds a temporary ConnectionSettings from the current, possibly unsaved, panel values
        /// and passes it, the secret and the current proxy settings to RocksServiceClient. Any
        /// exception is logged as a Warning and reported as false, so callers only ever receive a
        /// boolean.
        /// </summary>
        private async Task<bool> IsConnectionWorking()
        {
            // The initial true is always replaced, either by the test result or by false in the
            // catch.
            bool esito = true;
            try
            {
                var newSettings = new RocksServiceClient.ConnectionSettings()
                {
                    ServiceUrlIstat = this.UrlIstat,
                    ServiceUrlSin = this.UrlSin,
                    TenantId = this.TenantId,
                    ClientId = this.ClientId,
                    IstatTableRegioni = this.TableRegioni,
                    IstatTableProvince = this.TableProvince,
                    IstatTableComuni = this.TableComuni,
                    IstatTableStats = this.TableStats,
                    SinTableSin = this.TableSin,
                    FunzioniCloudUrl = this.FunzioniCloudUrl,
                    FunzioniCloudPing = this.FunzioniCloudPing,
                    FunzioniCloudRegistrazione = this.FunzioniCloudRegistrazione,
                    FunzioniCloudCheckRegistrazione = this.FunzioniCloudCheckRegistrazione,
                    FunzioniCloudBroadcastMessages = this.FunzioniCloudBroadcastMessages,
                    AuthenticationScope = this.AuthenticationScope,
                    UserManualUrl = this.ManualeUtenteUrl,
                    TechnicalGuideUrl = this.GuidaTecnicaUrl
                };
                esito = await RocksServiceClient.Current.TestConnection(newSettings, this.ClientSecret, ProxySettings.Get());
            }
            catch (Exception ex)
            {
                Logger.Current.Log("CloudSettingsViewModel.IsConnectionWorking", ex, Logger.LogTypes.Warning);
                esito = false;
            }

            return esito;
        }

        private void RefreshComuniFromCloud()
        {
            TaskUtilities.FireAndForgetSafeAsync(RefreshComuniFromCloudAsync(), this);
        }
        /// <summary>
        /// Calls CloudAlignment.AlignRegioniProvinceComuni without passing any values from this
        /// panel, so unsaved edits here play no part; the success message appears only after the
        /// splash screen has closed.
        /// </summary>
        private async Task RefreshComuniFromCloudAsync()
        {
            try
            {
                using (new RocksSplashScreen(RocksSplashScreen.SplashScreenTypes.Wait))
                {
                    var cloudAlign = new CloudAlignment();
                    await cloudAlign.AlignRegioniProvinceComuni();
                }
                MessageBoxService.Show("I dati Istat sono stati aggiornati.", "", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Current.Log("CloudSettingsViewModel.RefreshComuniFromCloudAsync", ex, Logger.LogTypes.Error);
                MessageBoxService.Show("Si è verificato un errore durante l'aggiornamento con i dati in cloud.", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RefreshSinFromCloud()
        {
            TaskUtilities.FireAndForgetSafeAsync(RefreshSinFromCloudAsync(), this);
        }
        /// <summary>
        /// Follows the same pattern as RefreshComuniFromCloudAsync but calls AlignSin; both share
        /// one error message and differ only in the source name given to the logger.
        /// </summary>
        private async Task RefreshSinFromCloudAsync()
        {
            try
            {
                using (new RocksSplashScreen(RocksSplashScreen.SplashScreenTypes.Wait))
                {
                    var cloudAlign = new CloudAlignment();
                    await cloudAlign.AlignSin();
                }
                MessageBoxService.Show("I dati dei SIN sono stati aggiornati.", "", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Current.Log("CloudSettingsViewModel.RefreshSinFromCloudAsync", ex, Logger.LogTypes.Error);
                MessageBoxService.Show("Si è verificato un errore durante l'aggiornamento con i dati in cloud.", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
