/*
 * Entity Framework Core context over the local SQLite database, with one set for each table the
 * program reads or writes. It also sets up the keys of the link tables that join a site to its
 * selected values. App registers it as a singleton, so one instance and its change tracker serve
 * the whole run.
 */
using Microsoft.EntityFrameworkCore;
using Rocks.DL.Entities;

namespace Rocks.DL
{
    /// <summary>
    /// Contesto del database locale (SQLite) di Rocks
    /// </summary>
    public class RocksDbContext : DbContext
    {
        public RocksDbContext(DbContextOptions<RocksDbContext> options) : base(options)
        {
        }

        public DbSet<Sito> Siti { get; set; }
        public DbSet<Campo> Campi { get; set; }
        public DbSet<Fattore> Fattori { get; set; }
        public DbSet<Sin> Sin { get; set; }
        public DbSet<Contaminante> Contaminanti { get; set; }
        public DbSet<ClasseContaminante> ClassiContaminanti { get; set; }
        public DbSet<Regione> Regioni { get; set; }
        public DbSet<Provincia> Province { get; set; }
        public DbSet<Comune> Comuni { get; set; }
        public DbSet<UserSetting> UserSettings { get; set; }
        public DbSet<GlobalSetting> GlobalSettings { get; set; }
        public DbSet<CriteriRegionali> CriteriRegionali { get; set; }
        public DbSet<NormalizzazionePunteggio> NormalizzazionePunteggio { get; set; }
        /// <summary>
        /// Records which DbVersioning steps have already run; UpgradeAll reads it to decide which
        /// steps to skip.
        /// </summary>
        public DbSet<DbVersion> DbVersions { get; set; }
        public DbSet<Sito_Comune> Sito_Comuni { get; set; }
        public DbSet<Sito_AltraMatrice> Sito_AltreMatrici { get; set; }
        public DbSet<Sito_CriticitaAggiuntiva> Sito_CriticitaAggiuntive { get; set; }
        public DbSet<Sito_DistanzaCentroAbitato> Sito_DistanzeCentroAbitato { get; set; }
        public DbSet<Sito_MatriceContaminante> Sito_MatriciContaminante { get; set; }
        public DbSet<Sito_RilascioInquinanti> Sito_RilascioInquinanti { get; set; }

        /// <summary>
        /// Each link row is keyed by the pair of site and value. A site can therefore hold a given
        /// value only once, and saving a second identical row fails.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Tabelle di collegamento senza chiave propria: chiave composta (sito, valore)
            modelBuilder.Entity<Sito_RilascioInquinanti>().HasKey(r => new { r.SitoId, r.RilascioInquinantiId });
            modelBuilder.Entity<Sito_MatriceContaminante>().HasKey(r => new { r.SitoId, r.MatriceContaminanteId });
            modelBuilder.Entity<Sito_AltraMatrice>().HasKey(r => new { r.SitoId, r.AltraMatriceId });
            // Several of these types have no set on the context. Configuring them here still puts
            // them in the model, so their tables are created with the schema and they remain
            // reachable through Set<T>().
            modelBuilder.Entity<Sito_UsoRisorsaIdrica>().HasKey(r => new { r.SitoId, r.UsoRisorsaIdricaId });
            modelBuilder.Entity<Sito_DistanzaCentroAbitato>().HasKey(r => new { r.SitoId, r.DistanzaCentroAbitatoId });
            modelBuilder.Entity<Sito_CriticitaAggiuntiva>().HasKey(r => new { r.SitoId, r.CriticitaAggiuntivaId });
            modelBuilder.Entity<Sito_Contaminante_Acqua>().HasKey(r => new { r.SitoId, r.ContaminanteId });
            modelBuilder.Entity<Sito_Contaminante_Terreno>().HasKey(r => new { r.SitoId, r.ContaminanteId });
            modelBuilder.Entity<Sito_ClasseContaminante_Acqua>().HasKey(r => new { r.SitoId, r.ClasseContaminanteId });
            modelBuilder.Entity<Sito_ClasseContaminante_Terreno>().HasKey(r => new { r.SitoId, r.ClasseContaminanteId });
        }
    }
}
