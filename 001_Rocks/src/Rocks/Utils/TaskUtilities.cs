using DevExpress.Mvvm;
using Rocks.Common.Utils;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Rocks.Utils
{
    public static class TaskUtilities
    {
        #region FireAndForget

        /// <summary>
        /// Attende il task avviato da un comando; in caso di errore lo registra nel log e lo segnala con il message box del view model chiamante.
        /// </summary>
        public static async Task FireAndForgetSafeAsync(this Task task, ISupportServices owner)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                Logger.Current.Log("TaskUtilities.FireAndForgetSafeAsync", ex, Logger.LogTypes.Error);
                owner?.ServiceContainer.GetService<IMessageBoxService>(ServiceSearchMode.PreferParents)?
                    .Show("Si è verificato un errore durante l'esecuzione dell'operazione richiesta.", "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion FireAndForget
    }
}
