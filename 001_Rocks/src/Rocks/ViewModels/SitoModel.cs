/*
 * Holds one site as seven wizard-step entities plus an Id and Punteggio. Each is exposed as a
 * property whose setter passes its own name to SetProperty, so bound views are notified. The class
 * carries no logic or validation: callers fill and read the parts directly, and any step may be
 * null until it is assigned.
 */
using Rocks.Entities;

namespace Rocks.ViewModels
{
    public class SitoModel : BaseRocksViewModel
    {

        /// <summary>
        /// Backing fields for the wizard steps, one field per step entity type, numbered 01 to 07
        /// in the type names.
        /// </summary>
        private Wiz01Identificativa _Wiz01Identificativa;
        private Wiz02Amministrativi _Wiz02Amministrativi;
        private Wiz03CaratteristicheSito _Wiz03CaratteristicheSito;
        private Wiz04CaratteristichePotenziale _Wiz04CaratteristichePotenziale;
        private Wiz05BersaglioFalda _Wiz05BersaglioFalda;
        private Wiz06AltriBersagli _Wiz06AltriBersagli;
        private Wiz07AltreCriticita _Wiz07AltreCriticita;

        /// <summary>
        /// Each step property is replaced as a whole; changes made inside a step object are not
        /// reported by this class.
        /// </summary>
        public Wiz01Identificativa Wiz01Identificativa
        {
            get { return _Wiz01Identificativa; }
            set { SetProperty(ref _Wiz01Identificativa, value, nameof(Wiz01Identificativa)); }
        }


        public Wiz02Amministrativi Wiz02Amministrativi
        {
            get { return _Wiz02Amministrativi; }
            set { SetProperty(ref _Wiz02Amministrativi, value, nameof(Wiz02Amministrativi)); }
        }

        public Wiz03CaratteristicheSito Wiz03CaratteristicheSito
        {
            get { return _Wiz03CaratteristicheSito; }
            set { SetProperty(ref _Wiz03CaratteristicheSito, value, nameof(Wiz03CaratteristicheSito)); }
        }

        public Wiz04CaratteristichePotenziale Wiz04CaratteristichePotenziale
        {
            get { return _Wiz04CaratteristichePotenziale; }
            set { SetProperty(ref _Wiz04CaratteristichePotenziale, value, nameof(Wiz04CaratteristichePotenziale)); }
        }

        public Wiz05BersaglioFalda Wiz05BersaglioFalda
        {
            get { return _Wiz05BersaglioFalda; }
            set { SetProperty(ref _Wiz05BersaglioFalda, value, nameof(Wiz05BersaglioFalda)); }
        }

        public Wiz06AltriBersagli Wiz06AltriBersagli
        {
            get { return _Wiz06AltriBersagli; }
            set { SetProperty(ref _Wiz06AltriBersagli, value, nameof(Wiz06AltriBersagli)); }
        }

        public Wiz07AltreCriticita Wiz07AltreCriticita
        {
            get { return _Wiz07AltreCriticita; }
            set { SetProperty(ref _Wiz07AltreCriticita, value, nameof(Wiz07AltreCriticita)); }
        }

        /// <summary>
        /// Id and Punteggio are plain ints, so they read 0 until they are set.
        /// </summary>
        private int _Id;
        public int Id
        {
            get { return _Id; }
            set { SetProperty(ref _Id, value, nameof(Id)); }
        }



        private int _Punteggio;
        public int Punteggio
        {
            get { return _Punteggio; }
            set { SetProperty(ref _Punteggio, value, nameof(Punteggio)); }
        }

    }
}
