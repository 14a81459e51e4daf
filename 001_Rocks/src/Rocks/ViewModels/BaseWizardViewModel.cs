/*
 * Shared base for wizard pages: it turns a SaveResult into error, draft or missing flags for a
 * wizard tab or for up to three grouped fields, with errors winning over drafts and drafts over
 * missing items. It owns a help view model parented to itself; showing help points that model at
 * the page from the overridable WizardHelpPage, then raises RequestShowHelp. A protected helper
 * compares two ID-bearing lists for added, removed or swapped items.
 */
using DevExpress.Mvvm;
using Rocks.Entities;
using Rocks.Utils.Interfaces;
using Rocks.Views;
using Rocks.Wizards;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows.Input;

namespace Rocks.ViewModels
{
    public class BaseWizardViewModel : PageViewModel
    {
        public delegate void RequestShowHelpHandler(Object sender, int wizardHelpPage);

        private WizHelpViewModel _WizHelp;
        private bool _IsHelpShown;

        /// <summary>
        /// Created here and given this wizard as parent view model, so WizHelp starts non-null.
        /// </summary>
        protected BaseWizardViewModel()
        {
            _WizHelp = new WizHelpViewModel();
            ((ISupportParentViewModel)_WizHelp).ParentViewModel = this;
        }

        /// <summary>
        /// Aggiorna lo stato di errore degli elementi del menù secondario dell' assistente
        /// </summary>
        /// <param name="page">pagina del wizard</param>
        /// <param name="section">riferimento alla sezione del wizard</param>
        /// <param name="result">esito del salvataggio da cui leggere errori, bozze e mancanti della sezione</param>
        public void SetWizardTabErrorStatus(PageViewModel page, int section, SaveResult? result = null)
        {
            // With no result all three flags become false; otherwise at most one is true, by
            // precedence error, then draft, then missing; e.g. a section with both errors and
            // drafts shows only IsError.
            page.IsError = result?.GetIsErrors(section) == true;
            page.IsDraft = result?.GetIsDrafts(section) == true && result?.GetIsErrors(section) != true;
            page.IsMissing = result?.GetIsMissings(section) == true && result?.GetIsErrors(section) != true && result?.GetIsDrafts(section) != true;
        }

        /// <summary>
        /// Metodo di utilità per il calcolo dello stato di validità di un campo del wizard
        /// </summary>
        public FieldValidationData? SetWizardFieldErrorStatus(FieldValidationData? field, CampoTypes campoType, SaveResult? result = null)
        {
            return SetWizardFieldErrorStatus(field, campoType, null, null, result);
        }

        /// <summary>
        /// Metodo di utilità per il calcolo dello stato di validità di un raggruppamento di campi del wizard
        /// </summary>
        public FieldValidationData? SetWizardFieldErrorStatus(FieldValidationData? field, CampoTypes campoType1, CampoTypes? campoType2 = null, CampoTypes? campoType3 = null, SaveResult? result = null)
        {
            // A null result returns the incoming field as is; any result discards it and rebuilds
            // it from scratch.
            if (result != null)
            {
                field = null;

                // Errors on any of the given field types are checked first, then drafts, then
                // missing items, and only messages of the winning category are merged; if none is
                // flagged the method returns null.
                if (result.GetIsErrors(campoType1) || ((campoType2 != null) && result.GetIsErrors((CampoTypes)campoType2)) || ((campoType3 != null) && result.GetIsErrors((CampoTypes)campoType3)))
                    field = new FieldValidationData(true, false, false, MergeMessages(result.GetErrors(Environment.NewLine, campoType1), ((campoType2 != null) ? result.GetErrors(Environment.NewLine, (CampoTypes)campoType2) : null), ((campoType3 != null) ? result.GetErrors(Environment.NewLine, (CampoTypes)campoType3) : null), Environment.NewLine));
                else if (result.GetIsDrafts(campoType1) || ((campoType2 != null) && result.GetIsDrafts((CampoTypes)campoType2)) || ((campoType3 != null) && result.GetIsDrafts((CampoTypes)campoType3)))
                    field = new FieldValidationData(false, true, false, MergeMessages(result.GetDrafts(Environment.NewLine, campoType1), ((campoType2 != null) ? result.GetDrafts(Environment.NewLine, (CampoTypes)campoType2) : null), ((campoType3 != null) ? result.GetDrafts(Environment.NewLine, (CampoTypes)campoType3) : null), Environment.NewLine));
                else if (result.GetIsMissing(campoType1) || ((campoType2 != null) && result.GetIsMissing((CampoTypes)campoType2)) || ((campoType3 != null) && result.GetIsMissing((CampoTypes)campoType3)))
                    field = new FieldValidationData(false, false, true, MergeMessages(result.GetMissings(Environment.NewLine, campoType1), ((campoType2 != null) ? result.GetMissings(Environment.NewLine, (CampoTypes)campoType2) : null), ((campoType3 != null) ? result.GetMissings(Environment.NewLine, (CampoTypes)campoType3) : null), Environment.NewLine));
            }
            return field;
        }

        /// <summary>
        /// Trims each non-blank message and joins them with the given separator; returns null when
        /// all three are null or blank, e.g. ("a ", null, " b") gives "a", newline, "b".
        /// </summary>
        private string? MergeMessages(string? msg1, string? msg2, string? msg3, string newline)
        {
            List<string> msgs = new List<string>();
            if (!string.IsNullOrWhiteSpace(msg1)) msgs.Add(msg1.Trim());
            if (!string.IsNullOrWhiteSpace(msg2)) msgs.Add(msg2.Trim());
            if (!string.IsNullOrWhiteSpace(msg3)) msgs.Add(msg3.Trim());

            string res = string.Join(newline, msgs.ToArray());

            return (!string.IsNullOrWhiteSpace(res)) ? res.Trim() : null;
        }

        protected void ClearBase()
        {
        }

        #region Help

        public WizHelpViewModel? WizHelp
        {
            get { return _WizHelp; }
            set { SetProperty(ref _WizHelp, value, nameof(WizHelp)); }
        }

        #endregion

        #region Comandi

        /// <summary>
        /// A new DelegateCommand is built on every read of this property.
        /// </summary>
        public ICommand ShowHelpCommand
        {
            get { return new DelegateCommand(ShowHelp); }
        }

        #endregion

        #region Proprietà ViewModel

        public bool IsHelpShown
        {
            get { return _IsHelpShown; }
            set { if (_IsHelpShown != value) SetProperty(ref _IsHelpShown, value, nameof(IsHelpShown)); }
        }

        #endregion

        #region Eventi

        /// <summary>
        /// Both events carry the current WizardHelpPage and are raised only when a handler is
        /// attached.
        /// </summary>
        public event RequestShowHelpHandler RequestShowHelp;
        protected void OnRequestShowHelp()
        {
            if (RequestShowHelp != null)
                RequestShowHelp(this, WizardHelpPage);
        }

        public event RequestShowHelpHandler RequestHideHelp;
        protected void OnRequestHideHelp()
        {
            if (RequestHideHelp != null)
                RequestHideHelp(this, WizardHelpPage);
        }

        private void ShowHelp()
        {
            // The help page is set before the event is raised, so RequestShowHelp handlers find
            // the help model already on the requested page.
            WizHelp.CurrentHelpPage = WizardHelpPage;

            OnRequestShowHelp();
        }

        #endregion

        #region Funzioni virtuali

        /// <summary>
        /// Returns NONE here; an override chooses the page used by ShowHelp and by both help
        /// events.
        /// </summary>
        public virtual int WizardHelpPage
        {
            get { return (int)WizardHelpTypes.NONE; }
        }

        #endregion

        #region Metodi protetti

        /// <summary>
        /// Compares lists only by item ID, ignoring order: two nulls mean unchanged, one null means
        /// changed, then item counts, distinct ID counts and finally new IDs absent from the old
        /// list are checked.
        /// </summary>
        protected bool IsCollectionChanged<T>(IList<T>? oldItem, IList<T>? newItem) where T : IIdClass
        {
            if ((oldItem == null) && (newItem == null))
                return false;
            else if (((oldItem != null) && (newItem == null)) || ((oldItem == null) && (newItem != null)))
                return true;
            else if (oldItem.Count != newItem.Count)
                return true;
            else if (oldItem.Select(r => r.ID).Distinct().Count() != newItem.Select(r => r.ID).Distinct().Count())
                return true;
            else if (oldItem.Select(r => r.ID).Distinct().Count() != newItem.Select(r => r.ID).Union(oldItem.Select(s => s.ID)).Distinct().Count())
                return true;

            // Reached when both lists hold the same ID set, e.g. [1,1,2] and [1,2,2]: 3 items, 2
            // distinct IDs, union of 2, so unchanged.
            return false;
        }

        #endregion
    }
}
