/*
 * Tests CloudAlignment against cloud tables that each test fills itself. CloudStandIns.SaveAsync
 * saves settings whose table names carry a per-test suffix and creates those tables empty. The
 * test then copies the local rows into them with chosen additions, renames and removals, and runs
 * the alignment. Results are read back through a second context, so only what was saved counts. A
 * missing table must make the alignment throw and leave the local data unchanged.
 */
using Azure.Data.Tables;
using Microsoft.EntityFrameworkCore;
using Rocks.BL;
using Sito = Rocks.DL.Entities.Sito;
using Rocks.DL.Entities;
using Rocks.RocksServices;
using Rocks.Utils.Exceptions;
using Xunit;

namespace Rocks.Tests;

/// <summary>Regions, provinces, comuni and SIN kept in step with the cloud tables (Azurite stand-in).</summary>
public class CloudAlignmentTests
{
    /// <summary>
    /// The table names come from the settings SaveAsync saved, which carry a per-test suffix, so
    /// rows added here reach only this test's tables.
    /// </summary>
    private static TableClient Table(RocksServiceClient.SourceTypes source, string name) => RocksServiceClient.Current.GetTableClient(source, name);

    /// <summary>
    /// Builds a cloud row whose RowKey is the id as text and whose Id property keeps the id's own
    /// type, then sets the named values in order, a later one overwriting the same key; Entity("R",
    /// 5, ("Descrizione", "Veneto")) gives PartitionKey "R", RowKey "5", Id 5 and Descrizione
    /// "Veneto".
    /// </summary>
    private static TableEntity Entity(string partition, object id, params (string Key, object Value)[] values)
    {
        var entity = new TableEntity(partition, id.ToString()) { ["Id"] = id };
        foreach (var (key, value) in values) entity[key] = value;
        return entity;
    }

    /// <summary>
    /// A saved, non-draft site with score 50 on a single comune; a null sin leaves it outside any
    /// SIN. The tests expect a site built on comune 17029 to follow the comune coded 017029, and
    /// one with sin 2 to follow SIN-15, when those leave the cloud.
    /// </summary>
    private static Sito Site(int regione, int provincia, int comune, int? sin) => new()
    {
        Denominazione = "Sito " + comune, IdRegione = regione, AppartenenzaSinIdSin = sin, IsDraft = false, Punteggio = 50,
        Comuni = new List<Sito_Comune> { new() { RegioneId = regione, ProvinciaId = provincia, ComuneId = comune } }
    };

    [Fact]
    public async Task StartupAlignment_BringsInAddedAndRenamed_DisablesRemoved_AndItsSitesTurnDraft()
    {
        using var db = await TestDb.CreateAsync();
        var ctx = db.DbContext;
        // Settings must be saved and the tables made before any Table call, since the table names
        // are read from these settings.
        var settings = await CloudStandIns.SaveAsync();
        var onRemoved = Site(3, 17, 17029, 2);
        var elsewhere = Site(12, 58, 58091, null);
        ctx.Siti.AddRange(onRemoved, elsewhere);
        await ctx.SaveChangesAsync();

        // the cloud holds the local geography and SIN, with Veneto/Venezia and SIN-99 added, the province of Bolzano,
        // the comune of Sesto San Giovanni and SIN-03 renamed, the comune of Brescia and SIN-15 removed
        var istat = RocksServiceClient.SourceTypes.Istat;
        foreach (var r in await ctx.Regioni.ToListAsync())
            await Table(istat, settings.IstatTableRegioni).AddEntityAsync(Entity("R", r.CloudId, ("Descrizione", r.Nome), ("IsHasActingProvinces", r.IsHasActingProvinces)));
        await Table(istat, settings.IstatTableRegioni).AddEntityAsync(Entity("R", 5, ("Descrizione", "Veneto"), ("IsHasActingProvinces", false)));
        // Provinces are copied unchanged except BZ, whose cloud name differs from the local one
        // and so reads as a rename.
        foreach (var p in await ctx.Province.ToListAsync())
            await Table(istat, settings.IstatTableProvince).AddEntityAsync(Entity("P", p.CloudId, ("Descrizione", p.Sigla == "BZ" ? "Bolzano - Bozen" : p.Nome),
                ("codProvincia", p.Sigla), ("IsActsAsRegion", p.IsActsAsRegion), ("IdRegione", p.IdRegione)));
        await Table(istat, settings.IstatTableProvince).AddEntityAsync(Entity("P", 27, ("Descrizione", "Venezia"), ("codProvincia", "VE"), ("IsActsAsRegion", false), ("IdRegione", 5)));
        // Leaving out the comune coded 017029 is what makes it a removal; 015209 keeps its id and
        // code but takes a new name.
        foreach (var c in await ctx.Comuni.Where(c => c.CodiceIstat != "017029").ToListAsync())
            await Table(istat, settings.IstatTableComuni).AddEntityAsync(Entity("C", c.CloudId, ("Descrizione", c.CodiceIstat == "015209" ? "Sesto S. Giovanni" : c.Nome),
                ("codIstat", c.CodiceIstat), ("IdProvincia", c.IdProvincia)));
        await Table(istat, settings.IstatTableComuni).AddEntityAsync(Entity("C", 27042, ("Descrizione", "Venezia"), ("codIstat", "027042"), ("IdProvincia", 27)));
        await Table(istat, settings.IstatTableStats).AddEntityAsync(new TableEntity("S", "1")
            { ["LastUpdateRegioni"] = DateTimeOffset.Now, ["LastUpdateProvince"] = DateTimeOffset.Now, ["LastUpdateComuni"] = DateTimeOffset.Now });
        var sinTable = Table(RocksServiceClient.SourceTypes.Sin, settings.SinTableSin);
        // SIN rows are keyed by code in partition "SIN": SIN-15 is left out, SIN-03 keeps its code
        // with a new name, and SIN-99 is added below.
        foreach (var s in await ctx.Sin.Where(s => s.Codice != "SIN-15").ToListAsync())
            await sinTable.AddEntityAsync(new TableEntity("SIN", s.Codice) { ["Codice"] = s.Codice, ["Denominazione"] = s.Codice == "SIN-03" ? "Sesto S. Giovanni" : s.Denominazione });
        await sinTable.AddEntityAsync(new TableEntity("SIN", "SIN-99") { ["Codice"] = "SIN-99", ["Denominazione"] = "Nuovo SIN" });

        // The callback only records that it ran; the test expects the alignment to call it because
        // rows changed.
        var changed = false;
        await new CloudAlignment().StartupAlignment(async () => changed = true);

        // A fresh context reads the saved state; ctx still tracks the entities it saved, and a
        // query through it would hand those instances back.
        using var check = db.NewContext();
        Assert.True(await check.Regioni.AnyAsync(r => r.Nome == "Veneto" && r.CloudId == 5 && !r.IsDisabled));
        Assert.True(await check.Province.AnyAsync(p => p.Nome == "Venezia" && p.Sigla == "VE" && !p.IsDisabled));
        Assert.True(await check.Comuni.AnyAsync(c => c.Nome == "Venezia" && c.CodiceIstat == "027042" && !c.IsDisabled));
        // Exactly one enabled BZ province may remain, holding the cloud name, while the next line
        // finds the old-named row kept but disabled.
        Assert.Equal(new[] { "Bolzano - Bozen" }, await check.Province.Where(p => p.Sigla == "BZ" && !p.IsDisabled).Select(p => p.Nome).ToListAsync());
        Assert.True(await check.Province.AnyAsync(p => p.Nome == "Bolzano/Bozen" && p.IsDisabled));
        Assert.Equal(new[] { "Sesto S. Giovanni" }, await check.Comuni.Where(c => c.CodiceIstat == "015209" && !c.IsDisabled).Select(c => c.Nome).ToListAsync());
        // The removed comune stays in the table, disabled, and no enabled copy of it may exist.
        Assert.True(await check.Comuni.AnyAsync(c => c.CodiceIstat == "017029" && c.IsDisabled));
        Assert.False(await check.Comuni.AnyAsync(c => c.CodiceIstat == "017029" && !c.IsDisabled));
        Assert.Equal(new[] { "Sesto S. Giovanni" }, await check.Sin.Where(s => s.Codice == "SIN-03" && !s.IsDisabled).Select(s => s.Denominazione).ToListAsync());
        Assert.True(await check.Sin.AnyAsync(s => s.Codice == "SIN-99" && !s.IsDisabled));
        // SingleAsync also proves SIN-15 was neither duplicated nor deleted.
        Assert.True((await check.Sin.SingleAsync(s => s.Codice == "SIN-15")).IsDisabled);

        Assert.True(changed);
        // Only the site on the removed comune and SIN turns draft; the other keeps its state.
        Assert.True((await check.Siti.SingleAsync(s => s.ID == onRemoved.ID)).IsDraft);
        Assert.False((await check.Siti.SingleAsync(s => s.ID == elsewhere.ID)).IsDraft);
    }

    /// <summary>
    /// Here the cloud differs only by the missing comune 017029 and SIN-15; removals alone must
    /// call the callback, set the session's ReloadDataAfterSyncFromCloud flag and turn both sites
    /// draft, onRemovedSin through SIN id 2 while its comune is still present.
    /// </summary>
    [Fact]
    public async Task StartupAlignment_OnlyRemovals_CountAsChange_AndTheirSitesAreRescored()
    {
        using var db = await TestDb.CreateAsync();
        var ctx = db.DbContext;
        var settings = await CloudStandIns.SaveAsync();
        var onRemovedComune = Site(3, 17, 17029, null);
        var onRemovedSin = Site(12, 58, 58091, 2);
        ctx.Siti.AddRange(onRemovedComune, onRemovedSin);
        await ctx.SaveChangesAsync();

        // the cloud holds the local geography and SIN but the comune of Brescia and SIN-15, nothing else changed
        var istat = RocksServiceClient.SourceTypes.Istat;
        foreach (var r in await ctx.Regioni.ToListAsync())
            await Table(istat, settings.IstatTableRegioni).AddEntityAsync(Entity("R", r.CloudId, ("Descrizione", r.Nome), ("IsHasActingProvinces", r.IsHasActingProvinces)));
        foreach (var p in await ctx.Province.ToListAsync())
            await Table(istat, settings.IstatTableProvince).AddEntityAsync(Entity("P", p.CloudId, ("Descrizione", p.Nome), ("codProvincia", p.Sigla), ("IsActsAsRegion", p.IsActsAsRegion), ("IdRegione", p.IdRegione)));
        foreach (var c in await ctx.Comuni.Where(c => c.CodiceIstat != "017029").ToListAsync())
            await Table(istat, settings.IstatTableComuni).AddEntityAsync(Entity("C", c.CloudId, ("Descrizione", c.Nome), ("codIstat", c.CodiceIstat), ("IdProvincia", c.IdProvincia)));
        await Table(istat, settings.IstatTableStats).AddEntityAsync(new TableEntity("S", "1")
            { ["LastUpdateRegioni"] = DateTimeOffset.Now, ["LastUpdateProvince"] = DateTimeOffset.Now, ["LastUpdateComuni"] = DateTimeOffset.Now });
        foreach (var s in await ctx.Sin.Where(s => s.Codice != "SIN-15").ToListAsync())
            await Table(RocksServiceClient.SourceTypes.Sin, settings.SinTableSin).AddEntityAsync(new TableEntity("SIN", s.Codice) { ["Codice"] = s.Codice, ["Denominazione"] = s.Denominazione });

        var changed = false;
        await new CloudAlignment().StartupAlignment(async () => changed = true);

        Assert.True(changed);
        Assert.True(db.Session.ReloadDataAfterSyncFromCloud);
        using var check = db.NewContext();
        Assert.True((await check.Siti.SingleAsync(s => s.ID == onRemovedComune.ID)).IsDraft);
        Assert.True((await check.Siti.SingleAsync(s => s.ID == onRemovedSin.ID)).IsDraft);
    }

    [Fact]
    public async Task AlignRegioniProvinceComuni_TablesMissing_ThrowsAndLeavesLocalDataAsItWas()
    {
        using var db = await TestDb.CreateAsync();
        // Settings are saved without SaveAsync, so none of this test's tables exist in the cloud.
        await RocksServiceClient.Current.SaveConnectionSettings(CloudStandIns.NewSettings(), CloudStandIns.ClientSecret, new Entities.ProxySettings());
        var before = await db.DbContext.Comuni.CountAsync(c => !c.IsDisabled);

        // The unchanged count of enabled comuni and the absent LastSyncFromCloudData.Istat setting
        // show that the failed run disabled nothing and recorded no sync.
        await Assert.ThrowsAsync<MsgException>(() => new CloudAlignment().AlignRegioniProvinceComuni());

        using var check = db.NewContext();
        Assert.Equal(before, await check.Comuni.CountAsync(c => !c.IsDisabled));
        Assert.False(await check.GlobalSettings.AnyAsync(s => s.SettingName == "LastSyncFromCloudData.Istat"));
    }
}
