/*
 * Drives the user registration panel. It collects personal data and an activity category, shows a
 * conditions overlay, validates the input and sends a RegisterRequest to the remote Functions
 * service. ResetPanel must run before the panel is used, because it clears the fields and builds
 * the category list with its placeholder entry. While IsConditionsVisible is true, Close and
 * Register do nothing, so the overlay has to be closed first. Each command runs its async body
 * through TaskUtilities.FireAndForgetSafeAsync.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows.Input;

using DevExpress.Mvvm;

using Rocks.Common.Utils;
using Rocks.RocksServices;
using Rocks.Utils;
using Rocks.Views;
using static Rocks.RocksServices.Functions;

namespace Rocks.ViewModels
{
    public class UserRegistrationViewModel : BaseRocksViewModel
    {
        public UserRegistrationViewModel()
        {
        }

        /// <summary>
        /// Each getter builds a new DelegateCommand, so the commands keep no state; all state lives
        /// in the properties below.
        /// </summary>
        public ICommand CloseCommand { get => new DelegateCommand(Close); }
        public ICommand OpenConditionsCommand { get => new DelegateCommand(OpenConditions); }
        public ICommand CloseConditionsCommand { get => new DelegateCommand(CloseConditions); }
        public ICommand RegisterCommand { get => new DelegateCommand(Register); }

        private bool _IsConditionsVisible;
        /// <summary>
        /// IsConditionsVisible gates Close and Register; OpenConditions and CloseConditions switch
        /// it on and off.
        /// </summary>
        public bool IsConditionsVisible
        {
            get { return _IsConditionsVisible; }
            set { SetProperty(ref _IsConditionsVisible, value, nameof(IsConditionsVisible)); }
        }

        /// <summary>
        /// ResetPanel sets this to false, so the conditions must be accepted again after each
        /// reset.
        /// </summary>
        private bool _IsConditionsAccepted;
        public bool IsConditionsAccepted
        {
            get { return _IsConditionsAccepted; }
            set { SetProperty(ref _IsConditionsAccepted, value, nameof(IsConditionsAccepted)); }
        }

        private string _Nome;
        public string Nome
        {
            get { return _Nome; }
            set { SetProperty(ref _Nome, value, nameof(Nome)); }
        }

        private string _Cognome;
        public string Cognome
        {
            get { return _Cognome; }
            set { SetProperty(ref _Cognome, value, nameof(Cognome)); }
        }

        private string _Professione;
        public string Professione
        {
            get { return _Professione; }
            set { SetProperty(ref _Professione, value, nameof(Professione)); }
        }


        private string _Societa;
        public string Societa
        {
            get { return _Societa; }
            set { SetProperty(ref _Societa, value, nameof(Societa)); }
        }


        private string _Email;
        public string Email
        {
            get { return _Email; }
            set { SetProperty(ref _Email, value, nameof(Email)); }
        }



        private static Regex _Rx_Email = new Regex(".+\\@.+", System.Text.RegularExpressions.RegexOptions.Compiled);


        /// <summary>
        /// Null until ResetPanel creates it; after a reset the first entry is the placeholder with
        /// code "0".
        /// </summary>
        private ObservableCollection<ActivityInfo> _ElencoAttivita;
        public ObservableCollection<ActivityInfo> ElencoAttivita
        {
            get { return _ElencoAttivita; }
            set { SetProperty(ref _ElencoAttivita, value, nameof(ElencoAttivita)); }
        }

        private ActivityInfo _Attivita;
        public ActivityInfo Attivita { get => _Attivita; set => SetProperty(ref _Attivita, value, nameof(Attivita)); }

        /// <summary>
        /// Category option shown in the activity picker: Code identifies the entry, with "0"
        /// reserved for the placeholder, and Description is the text that the request sends.
        /// </summary>
        public class ActivityInfo : BaseRocksViewModel
        {
            public ActivityInfo(string code, string description)
            {
                Code = code;
                Description = description;
            }

            private string _Code;
            public string Code
            {
                get { return _Code; }
                set { SetProperty(ref _Code, value, nameof(Code)); }
            }

            private string _Description;
            public string Description
            {
                get { return _Description; }
                set { SetProperty(ref _Description, value, nameof(Description)); }
            }

        }




        public event EventHandler ClosePanel;

        protected void OnClosePanel()
        {
            ClosePanel?.Invoke(this, EventArgs.Empty);
        }

        private void Close()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(CloseAsync(), this);
        }

        private async System.Threading.Tasks.Task CloseAsync()
        {
            // Closing is ignored while the conditions overlay is open; CloseConditions must hide
            // the overlay first.
            if (IsConditionsVisible)
            {
                return;
            }

            OnClosePanel();
        }

        private void OpenConditions()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(OpenConditionsAsync(), this);
        }

        private async System.Threading.Tasks.Task OpenConditionsAsync()
        {
            IsConditionsVisible = true;
        }



        private void CloseConditions()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(CloseConditionsAsync(), this);
        }

        private async System.Threading.Tasks.Task CloseConditionsAsync()
        {
            IsConditionsVisible = false;
        }

        public void ResetPanel()
        {
            IsConditionsAccepted = false;
            IsConditionsVisible = false;

            // All text fields go back to null, which the IsNullOrWhiteSpace checks in
            // RegisterAsync treat as missing.
            Nome = null;
            Cognome = null;
            Professione = null;
            Societa = null;
            Email = null;

            // The placeholder is kept in a local so that Attivita can be set to this same
            // instance, which is in the list and so matches the picker's selection.
            var defaultAttivita = new ActivityInfo("0", "(seleziona)");

            ElencoAttivita = new ObservableCollection<ActivityInfo>();
            ElencoAttivita.Add(defaultAttivita);
            ElencoAttivita.Add(new ActivityInfo("01", "Università / enti di ricerca"));
            ElencoAttivita.Add(new ActivityInfo("02", "Società di consulenza ambientale"));
            ElencoAttivita.Add(new ActivityInfo("03", "ARPA / APPA"));
            ElencoAttivita.Add(new ActivityInfo("04", "Libero professionista / privato"));
            ElencoAttivita.Add(new ActivityInfo("05", "Altro ente / associazione"));
            ElencoAttivita.Add(new ActivityInfo("06", "Industria"));
            ElencoAttivita.Add(new ActivityInfo("07", "Regione"));
            ElencoAttivita.Add(new ActivityInfo("08", "Comune"));
            ElencoAttivita.Add(new ActivityInfo("09", "Provincia / città metropolitana"));
            ElencoAttivita.Add(new ActivityInfo("10", "Altro"));

            Attivita = defaultAttivita;
        }

        private void Register()
        {
            _ = TaskUtilities.FireAndForgetSafeAsync(RegisterAsync(), this);
        }

        private async System.Threading.Tasks.Task RegisterAsync()
        {
            // Like Close, registration is ignored while the conditions overlay is open.
            if (IsConditionsVisible)
            {
                return;
            }

            // Checks run in this order and stop at the first failure, showing one warning: name,
            // surname, profession, company, category, e-mail, then acceptance of the conditions.
            if (string.IsNullOrWhiteSpace(Nome))
            {
                _ = MessageBoxService.Show("Indicare il nome.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(Cognome))
            {
                _ = MessageBoxService.Show("Indicare il cognome.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(Professione))
            {
                _ = MessageBoxService.Show("Indicare la qualifica/professione.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(Societa))
            {
                _ = MessageBoxService.Show("Indicare la società/ente.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Rejects a missing choice, a blank description and the placeholder entry whose code
            // is "0".
            if (string.IsNullOrWhiteSpace(Attivita?.Description) || Attivita?.Code == "0")
            {
                _ = MessageBoxService.Show("Indicare una categoria attività.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The whitespace test runs first because IsMatch throws on a null Email.
            if (string.IsNullOrWhiteSpace(Email) || !_Rx_Email.IsMatch(Email))
            {
                _ = MessageBoxService.Show("Indicare una e-mail valida.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (!IsConditionsAccepted)
            {
                _ = MessageBoxService.Show("E' necessario accettare le condizioni di utilizzo.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                RegisterResponse response;

                // The wait splash covers fetching the access code and the service call; it is
                // disposed before any result message appears.
                using (new RocksSplashScreen(RocksSplashScreen.SplashScreenTypes.Wait))
                {
                    // The category is sent as its Description, not its Code; AccessCode comes from
                    // the session's registration data.
                    var request = new RegisterRequest()
                    {
                        Nome = Nome,
                        Cognome = Cognome,
                        Professione = Professione,
                        Societa = Societa,
                        CategoriaAttivita = Attivita.Description,
                        Email = Email,
                        AccessCode = await BL.WorkingSession.Current.Registration.GetAccessCodeAsync()
                    };

                    response = await new Functions().Register(request);
                }

                // A null response counts as failure: Result is not true and, with no Message, the
                // generic error is shown.
                if (response?.Result == true)
                {
                    // Success only means the request was accepted; the message asks the user to
                    // confirm the address through the e-mail that is sent.
                    _ = MessageBoxService.Show("Registrazione effettuata. Controllare la ricezione della e-mail di conferma, per confermare l'indirizzo e-mail e completare la procedura. Si consiglia di controllare anche nella cartella di spam. L'e-mail risulterà inviata da un indirizzo simile al seguente: DoNotReply@12345.azurecomm.net", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(response?.Message))
                    {
                        _ = MessageBoxService.Show("Si è verificato un errore durante la registrazione.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                    else
                    {
                        // A non-blank Message from the service is shown to the user as it stands.
                        _ = MessageBoxService.Show(response.Message, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while fetching the access code or calling the service are logged and
                // shown as the same generic error as a failed response.
                Logger.Current.Log("Rocks.UserRegistrationViewModel.Register", ex, Logger.LogTypes.Error);
                _ = MessageBoxService.Show("Si è verificato un errore durante la registrazione.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }


    }
}
