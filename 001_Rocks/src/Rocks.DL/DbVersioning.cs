/*
 * Brings the local database up to date. It creates the schema when the database does not exist
 * yet, then runs each step of the version table whose Id is not yet in DbVersions, in ascending Id
 * order. Each step only queues changes on the shared RocksDbContext, and UpgradeAll saves them
 * together with that step's DbVersions record. The single step present loads an embedded JSON
 * resource and queues every reference table it holds.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Rocks.Common.Utils;
using Rocks.DL.Entities;

namespace Rocks.DL
{
    /// <summary>
    /// Porta il database locale alla versione corrente: schema e dati di riferimento.
    /// Ogni versione applicata è registrata in DbVersions e non viene più ripetuta.
    /// </summary>
    public class DbVersioning
    {
        private readonly RocksDbContext _DbContext;

        /// <summary>
        /// Takes the context from the working session, so it can only be used once that session
        /// exists; startup uses the other constructor because the upgrade has to run before the
        /// session is created.
        /// </summary>
        public DbVersioning() : this(BL.WorkingSession.Current.DbContext)
        {
        }

        public DbVersioning(RocksDbContext dbContext)
        {
            _DbContext = dbContext;
        }

        #region Versioni

        /// <summary>
        /// A new array on each read. Ids must be unique and must not change once recorded, because
        /// an Id already in DbVersions is skipped on every later start. A new entry with a higher
        /// Id runs at the next start.
        /// </summary>
        private (int Id, Func<Task> Apply)[] Versioni => new (int, Func<Task>)[]
        {
            (1, AddReferenceData)
        };

        #endregion

        /// <summary>
        /// Crea lo schema se il database è nuovo e applica le versioni non ancora registrate
        /// </summary>
        public async Task UpgradeAll()
        {
            try
            {
                // Builds the whole current model only when the database does not exist; on an
                // existing database it alters nothing, so any later schema change needs its own
                // step.
                await _DbContext.Database.EnsureCreatedAsync();

                var applicate = await _DbContext.DbVersions.Select(r => r.ID).ToListAsync();
                foreach (var versione in Versioni.Where(r => !applicate.Contains(r.Id)).OrderBy(r => r.Id))
                {
                    await versione.Apply();
                    await _DbContext.DbVersions.AddAsync(new DbVersion { ID = versione.Id, InstallationDate = DateTime.Now });
                    // Saving after each step writes the step's queued rows and its version record
                    // together. If a step throws, its record is never saved and the step runs
                    // again at the next start, while steps saved before it stay recorded.
                    await _DbContext.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Log("DbVersioning.UpgradeAll", ex, Logger.LogTypes.Critical);
                // Rethrown after logging, so the startup in App fails and shuts down instead of
                // going on with a partly upgraded database.
                throw;
            }
        }

        /// <summary>
        /// Dati di riferimento: campi, fattori, criteri regionali di default, contaminanti, geografia e SIN
        /// </summary>
        private async Task AddReferenceData()
        {
            // If no embedded resource has exactly this name, the stream is null and the
            // StreamReader constructor throws.
            using var stream = typeof(DbVersioning).Assembly.GetManifestResourceStream("Rocks.DL.Data.ReferenceData.json");
            using var reader = new StreamReader(stream);
            var dati = JsonConvert.DeserializeObject<ReferenceData>(await reader.ReadToEndAsync());

            // Rows are only added to the context here and not saved; the caller's SaveChangesAsync
            // writes them along with the version record.
            await _DbContext.Campi.AddRangeAsync(dati.Campi);
            await _DbContext.Fattori.AddRangeAsync(dati.Fattori);
            await _DbContext.CriteriRegionali.AddRangeAsync(dati.CriteriRegionali);
            await _DbContext.ClassiContaminanti.AddRangeAsync(dati.ClassiContaminanti);
            await _DbContext.Contaminanti.AddRangeAsync(dati.Contaminanti);
            await _DbContext.Regioni.AddRangeAsync(dati.Regioni);
            await _DbContext.Province.AddRangeAsync(dati.Province);
            await _DbContext.Comuni.AddRangeAsync(dati.Comuni);
            await _DbContext.Sin.AddRangeAsync(dati.Sin);
        }

        /// <summary>
        /// Shape of the JSON resource. Json.NET fills each list from the top-level key with the
        /// same name, matched without regard to case.
        /// </summary>
        private class ReferenceData
        {
            public List<Campo> Campi { get; set; }
            public List<Fattore> Fattori { get; set; }
            public List<CriteriRegionali> CriteriRegionali { get; set; }
            public List<ClasseContaminante> ClassiContaminanti { get; set; }
            public List<Contaminante> Contaminanti { get; set; }
            public List<Regione> Regioni { get; set; }
            public List<Provincia> Province { get; set; }
            public List<Comune> Comuni { get; set; }
            public List<Sin> Sin { get; set; }
        }
    }
}
