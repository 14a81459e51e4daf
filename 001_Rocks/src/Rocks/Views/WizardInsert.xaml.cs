/*
 * Code-behind for the insert wizard. It asks for confirmation on cancel and passes each newly
 * selected tab to the Wizard view model in DataContext. IsDataSaved can only be set inside this
 * class, and here it is only set to false.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Rocks.ViewModels;
using DevExpress.Xpf.Core;


namespace Rocks.Views
{
    /// <summary>
    /// Interaction logic for WizardInsert.xaml
    /// </summary>
    public partial class WizardInsert : UserControl
    {
        public bool IsDataSaved { get; private set; }
        public WizardInsert()
        {
            InitializeComponent();
            IsDataSaved = false;
        }


        /// <summary>
        /// Null when DataContext is not a Wizard, which turns the tab forwarding below into a
        /// no-op.
        /// </summary>
        public ViewModels.Wizard WizardDataContext { get { return DataContext as ViewModels.Wizard; } }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Wizard_Cancel(object sender, CancelEventArgs e)
        {
            // Answering No sets Cancel to true, so the wizard stays open; Yes lets it close.
            e.Cancel = DXMessageBox.Show("Terminare l'inserimento?", "Conferma", MessageBoxButton.YesNo) == MessageBoxResult.No;
        }

        private void Wizard_Finish(object sender, CancelEventArgs e)
        {
        }

        private void dXTabControl1_SelectionChanged(object sender, TabControlSelectionChangedEventArgs e)
        {
            // Tabs that are not BaseWizardViewModel items are passed as null.
            WizardDataContext?.ProcessTabChanged(dXTabControl1.SelectedItem as BaseWizardViewModel);
        }
    }
}
