/*
 * Starts the application. It prepares the per-user data folder and the SQLite file path, registers
 * the shared services, upgrades the database and creates the working session, and only then opens
 * the main window. Any failure along that path is logged, shown to the user in a message box and
 * ends the program.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Rocks.BL;
using Rocks.Common.Utils;
using Rocks.DL;
using Rocks.ViewModels;
using Rocks.Views;
using System.IO;
using System.Security.Principal;
using System.Windows;

namespace Rocks
{
    public partial class App : Application
    {
        public IServiceProvider ServiceProvider { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                // The folder is per user under local application data; CreateDirectory does
                // nothing if it already exists.
                string dbFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rocks");
                Directory.CreateDirectory(dbFolder);

                var services = new ServiceCollection();
                // Singleton lifetime gives one context for the whole run. Pooling=False turns off
                // Microsoft.Data.Sqlite connection pooling, so closing a connection releases the
                // file.
                services.AddDbContext<RocksDbContext>(options => options.UseSqlite("Data Source=" + Path.Combine(dbFolder, "Rocks.db") + ";Pooling=False"), ServiceLifetime.Singleton);
                services.AddSingleton<IIdentity>(WindowsIdentity.GetCurrent());
                services.AddSingleton<ICloudIntegration, CloudIntegration>();
                services.AddSingleton<IWorkingSession, WorkingSession>();
                ServiceProvider = services.BuildServiceProvider();
                // Set before the session is resolved below.
                WorkingSession.ServiceProvider = ServiceProvider;

                // Lo schema deve essere aggiornato prima della sessione di lavoro, che legge le impostazioni utente
                await new DbVersioning(ServiceProvider.GetRequiredService<RocksDbContext>()).UpgradeAll();
                // Resolved only to build the singleton now, after the upgrade, so any error raised
                // while constructing it lands in the catch below.
                ServiceProvider.GetRequiredService<IWorkingSession>();

                MainWindow = new MainView(new MainViewModel());
                MainWindow.Show();
            }
            catch (Exception ex)
            {
                Logger.Current.Log("App.OnStartup", ex, Logger.LogTypes.Error);
                MessageBox.Show("Si è verificato un errore durante l'avvio dell'applicazione.", "Rocks", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
    }
}
