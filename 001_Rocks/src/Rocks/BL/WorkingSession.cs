/*
 * Holds the per-user session state: the database context, the user identity, the two service
 * clients and the selected Regione, Provincia and Comune. Each selection setter writes its Id into
 * the user's UserSetting row and saves at once, and the constructor reads those Ids back to
 * restore the last selections. The constructor also records itself as the static Current instance,
 * so Current can create the session on demand through the application's service provider.
 */
using Microsoft.EntityFrameworkCore;
using Rocks.DL;
using Rocks.DL.Entities;
using Rocks.DTS.Models;
using Rocks.Entities;
using Rocks.Helpers;
using Rocks.Report;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EFC = Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Rocks.BL
{
    public class WorkingSession : IWorkingSession
    {
        /// <summary>
        /// Assigned by the constructor, so it always refers to the most recently built session.
        /// </summary>
        static WorkingSession _Current;
        /// <summary>
        /// Service provider dell'applicazione (impostato dall'App), da cui si ricava la sessione se non ancora creata
        /// </summary>
        public static IServiceProvider ServiceProvider { get; set; }
        public static WorkingSession Current
        {
            get
            {
                // The resolved service is discarded; resolving it runs the constructor, which
                // assigns _Current. If ServiceProvider is null or cannot resolve the service,
                // Current stays null.
                if (_Current == null) ServiceProvider?.GetService(typeof(IWorkingSession));
                
                return _Current;
            }
        }

        public RocksDbContext DbContext { get; private set; }
        /// <summary>
        /// Case-insensitive; captures the text after "Data Source =" up to the next semicolon, e.g.
        /// "data source=rocks.db;Mode=ReadOnly" gives "rocks.db". Spaces before the semicolon stay
        /// in the capture.
        /// </summary>
        private readonly Regex _RxConnString = new Regex(@"(?i)Data Source *\= *(?<name>([^ ][^\;]*))", RegexOptions.Compiled);

        internal ICloudIntegration CloudIntegration { get; }

        // Un metodo utile per annullare tutte le modifiche apportate all'interno della sessione reimpostando il contesto db ai sui valori iniziali.
        public void ResetDbContext()
        {

            // The entries are copied with ToList first because changing their state alters the
            // tracker while it is being enumerated. Only tracked entities are reverted; nothing is
            // written to the database.
            foreach (var entry in DbContext.ChangeTracker.Entries()
                                        .Where(x => x.State != EntityState.Unchanged)
                                        .ToList())
            {
                switch (entry.State)
                {
                    case EntityState.Modified:
                        // Values are restored before the state is reset, so the entity no longer
                        // carries the edited values.
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                        break;
                    case EntityState.Added:
                        // Detaching an added entity stops it from being inserted on a later
                        // SaveChanges.
                        entry.State = EntityState.Detached;
                        break;
                    case EntityState.Deleted:
                        entry.State = EntityState.Unchanged;
                        break;
                }
            }
        }
        public string GetDbFullPath()
        {
            var cs = DbContext.Database.GetConnectionString();
            var match = _RxConnString.Match(cs);

            // Returns null when the connection string has no Data Source key.
            if (!match.Success) return null;

            return match.Groups["name"].Value;
        }

        IIdentity Identity { get; set; }
        public Rocks.Istat.IstatClient IstatClient { get; private set; }
        public SinService.SinClient SinClient { get; private set; }
        Regione _Regione;
        public Regione Regione
        {
            get => _Regione;
            set
            {
                // When the current value is null this is always true, so even assigning null over
                // null saves again.
                var changed = (_Regione?.Equals(value) != true);
                if (changed)
                {
                    _Regione = value;
                    // Every change is persisted immediately, so the selection is restored by the
                    // next session.
                    GetUserSetting().SelectedRegioneId = value?.Id;
                    DbContext.SaveChanges();
                }
            }
        }
        Provincia _Provincia;
        public Provincia Provincia
        {
            get => _Provincia;
            set
            {
                var changed = (_Provincia?.Equals(value) != true);
                if (changed)
                {
                    _Provincia = value;

                    if (_Provincia != null)
                    {
                        // The Regione is refilled from a lookup by Id and becomes null if the
                        // lookup finds nothing.
                        _Provincia.Regione = Provincia.GetProvincia(_Provincia.Id)?.Regione;
                    }

                    GetUserSetting().SelectedProvinciaId = value?.Id;
                    DbContext.SaveChanges();
                }
            }
        }
        Comune _Comune;
        public Comune Comune
        {
            get => _Comune;
            set
            {
                var changed = (_Comune?.Equals(value) != true);
                if (changed)
                {
                    _Comune = value;

                    if (_Comune != null)
                    {
                        // As for Provincia, the parent Provincia is refilled from a lookup by Id.
                        _Comune.Provincia = Comune.GetComune(_Comune.Id)?.Provincia;
                    }

                    GetUserSetting().SelectedComuneId = value?.Id;
                    DbContext.SaveChanges();
                }
            }
        }
        public bool ReloadDataAfterSyncFromCloud { get; set; }
        
        public string UserName => Identity?.Name;
        public Registration Registration { get; }

        public WorkingSession(RocksDbContext dbContext, IIdentity identity, ICloudIntegration cloudIntegration)
        {
            // Set before anything else so Current returns this instance even while the rest of the
            // constructor runs.
            _Current = this;
            this.DbContext = dbContext;
            this.Identity = identity;
            CloudIntegration = cloudIntegration;
            Registration = new Registration();

            IstatClient = new Istat.IstatClient();
            SinClient = new SinService.SinClient();

            // Variabile di supporto per inibire gli aggiornamenti sulla lista dei siti dopo la sync.
            this.ReloadDataAfterSyncFromCloud = false;

            // Reimpostazione delle selezioni di Regione e Provincia (se valide) inserite per ultimo dal parte dell'utente 
            var userSettings = GetUserSetting();

            // The saved selections are restored through the property setters, in the order
            // Regione, Provincia, Comune. Each lookup yields null if the stored Id no longer
            // matches a row.
            if (userSettings.SelectedRegioneId != null)
            {
                this.Regione = DbContext.Regioni.Where(r => r.ID == userSettings.SelectedRegioneId.Value).Select(r => new Regione { Id = r.ID, Descrizione = r.Nome, IsHasActingProvinces = r.IsHasActingProvinces}).FirstOrDefault();

            }
            if (userSettings.SelectedProvinciaId != null)
            {
                this.Provincia = DbContext.Province.Where(r => r.ID == userSettings.SelectedProvinciaId.Value).Select(r => new Provincia { Id = r.ID, Descrizione = r.Nome, IsActsAsRegione = r.IsActsAsRegion }).FirstOrDefault();
            }

            if (userSettings.SelectedComuneId != null)
            {
                this.Comune = DbContext.Comuni.Where(r => r.ID == userSettings.SelectedComuneId.Value).Select(r => new Comune { Id = r.ID, Descrizione = r.Nome }).FirstOrDefault();

            }
        }
        
        // Vero se sono selezionate regione e provincia (se bisogna)
        public bool IsRegioneSelected()
        {
            // E.g. a Regione with IsHasActingProvinces needs a Provincia with IsActsAsRegione;
            // otherwise the Regione alone is enough.
            return (Regione != null && (!Regione.IsHasActingProvinces || (Provincia != null && Provincia.IsActsAsRegione)));
        }

        private UserSetting GetUserSetting()
        {
            // On first use for this UserName a row is created and saved, so the First below always
            // finds one.
            if (DbContext.UserSettings.Count(r => r.UserName == UserName) == 0)
            {
                var userS = new UserSetting
                {
                    UserName = UserName
                };
                DbContext.UserSettings.Add(userS);
                DbContext.SaveChanges();
            }

            return DbContext.UserSettings.First(r => r.UserName == UserName);
        }
        public async Task<bool> IsUserSilentDisclaimer()
        {
            // A disclaimer setting that was never stored counts as false.
            return GetUserSetting().SilentDisclaimer.GetValueOrDefault();
        }

        public async Task SetUserSilentDisclaimer(bool value)
        {
            GetUserSetting().SilentDisclaimer = value;
            DbContext.SaveChanges();
        }
    }

    internal enum RankingTypes
    {
        Regionale,
        Provinciale,
        Comunale
    }
}
