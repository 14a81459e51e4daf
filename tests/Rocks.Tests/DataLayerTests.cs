/*
 * Tests of the data layer, each on its own SQLite file from TestDb. They cover the reference data
 * written by DbVersioning.UpgradeAll and the fact that running it again adds nothing. They also
 * cover the per-user memory of the session's region, province and comune, the silent-disclaimer
 * flag and the proxy settings. OpenSessionAsync stands for a restart: it disposes the context,
 * builds a new one, upgrades and creates a new WorkingSession. Anything checked after that call
 * has gone through the database file.
 */
using Microsoft.EntityFrameworkCore;
using Rocks.BL;
using Rocks.DL;
using Rocks.Entities;
using Xunit;

namespace Rocks.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task UpgradeAll_NewFileGetsReferenceData_SecondRunChangesNothing()
    {
        using var db = await TestDb.CreateAsync();
        var ctx = db.DbContext;

        // The 49 fields must match the CampoTypes members one to one by ID, as the next assertion
        // checks, so adding an enum member means changing this count too.
        Assert.Equal(49, await ctx.Campi.CountAsync());
        Assert.Equal(Enum.GetValues<CampoTypes>().Select(c => (int)c).OrderBy(i => i), await ctx.Campi.Select(c => c.ID).OrderBy(i => i).ToListAsync());
        // The values of the FonteDato field use the FonteDatoTypes numbers as their IDs, so code
        // can cast the enum straight to a Fattore ID.
        Assert.Equal(Enum.GetValues<FonteDatoTypes>().Select(c => (int)c).OrderBy(i => i),
            await ctx.Fattori.Where(f => f.CampoId == (int)CampoTypes.FonteDato).Select(f => f.ID).OrderBy(i => i).ToListAsync());
        // At least one surface value has a positive weight and positive points, so the technical
        // score has data to work with.
        Assert.True(await ctx.Fattori.AnyAsync(f => f.CampoId == (int)CampoTypes.SuperficieContaminazione && f.Peso > 0 && f.Punteggio > 0));
        // default regional criteria: a weight for each administrative field, points for each of its values
        foreach (var campo in await ctx.Campi.Where(c => c.Sezione == 2).ToListAsync())
        {
            var fattori = await ctx.Fattori.Where(f => f.CampoId == campo.ID).Select(f => f.ID).ToListAsync();
            // Section 2 fields with no values of their own have no regional criteria to check.
            if (fattori.Count == 0) continue;
            // Default criteria have a null IdRegione; each field must have exactly one weighted
            // row.
            Assert.Single(await ctx.CriteriRegionali.Where(r => r.IdRegione == null && r.CampoId == campo.ID && r.Peso > 0).ToListAsync());
            // One default row per value of the field; a missing or doubled row changes this count.
            Assert.Equal(fattori.Count, await ctx.CriteriRegionali.CountAsync(r => r.IdRegione == null && fattori.Contains(r.FattoreId.Value)));
        }
        Assert.True(await ctx.Comuni.AnyAsync(c => c.CodiceIstat == "058091" && c.Nome == "Roma"));
        Assert.True(await ctx.Sin.AnyAsync());

        var counts = new[] { await ctx.Campi.CountAsync(), await ctx.Fattori.CountAsync(), await ctx.CriteriRegionali.CountAsync(), await ctx.Comuni.CountAsync() };
        // The second and third runs, one on the same context and one on a fresh one, must find
        // everything already present.
        await new DbVersioning(ctx).UpgradeAll();
        using var other = db.NewContext();
        await new DbVersioning(other).UpgradeAll();
        Assert.Equal(counts, new[] { await other.Campi.CountAsync(), await other.Fattori.CountAsync(), await other.CriteriRegionali.CountAsync(), await other.Comuni.CountAsync() });
        // Three upgrades in all, counting the one in CreateAsync, still leave a single version
        // row.
        Assert.Equal(1, await other.DbVersions.CountAsync());
    }

    [Fact]
    public async Task WorkingSession_RemembersSelectionsOfEarlierSession_AndFollowsActingProvinces()
    {
        // A non-default user name, because selections are remembered per user and the test later
        // switches user.
        using var db = await TestDb.CreateAsync("utente");
        var lazio = Regione.GetRegione(12);
        db.Session.Regione = lazio;
        db.Session.Provincia = Provincia.GetProvincia(58);
        db.Session.Comune = Comune.GetComune(58091);
        Assert.True(db.Session.IsRegioneSelected());

        // Constructing the new WorkingSession makes it Current, as the next assertion checks, and
        // it restores this user's saved selection.
        await db.OpenSessionAsync("utente");
        Assert.Same(db.Session, WorkingSession.Current);
        Assert.Equal(12, WorkingSession.Current.Regione.Id);
        Assert.Equal(58, WorkingSession.Current.Provincia.Id);
        Assert.Equal(58091, WorkingSession.Current.Comune.Id);

        // another user has no selection of their own
        await db.OpenSessionAsync("altro");
        Assert.Null(WorkingSession.Current.Regione);
        Assert.False(WorkingSession.Current.IsRegioneSelected());

        // a region with acting provinces is selected only with one of them
        WorkingSession.Current.Regione = Regione.GetRegione(4);
        // A region alone is not a complete selection when it has acting provinces; choosing one of
        // them completes it.
        Assert.False(WorkingSession.Current.IsRegioneSelected());
        WorkingSession.Current.Provincia = Provincia.GetProvincia(22);
        Assert.True(WorkingSession.Current.IsRegioneSelected());
    }

    [Fact]
    public async Task SilentDisclaimer_Persists()
    {
        using var db = await TestDb.CreateAsync();
        // The flag starts false on a new file and must survive the reopen that follows.
        Assert.False(await db.Session.IsUserSilentDisclaimer());
        await db.Session.SetUserSilentDisclaimer(true);

        await db.OpenSessionAsync();
        Assert.True(await WorkingSession.Current.IsUserSilentDisclaimer());
    }

    [Fact]
    public async Task ProxySettings_SavedAndCleared()
    {
        using var db = await TestDb.CreateAsync();
        // ProxySettings.Set is static and stores into the current session's database, so the
        // reopen that follows proves it was persisted.
        await ProxySettings.Set(new ProxySettings { ProxyHttp = "http://proxy.local:8080" });
        await db.OpenSessionAsync();
        var saved = await ProxySettings.GetAsync();
        Assert.Equal("http://proxy.local:8080", saved.ProxyHttp);
        // Only the HTTP address was set; the HTTPS one stays null rather than copying it.
        Assert.Null(saved.ProxyHttps);

        // Saving an empty instance clears the stored address, checked here after another reopen
        // through the synchronous Get.
        await ProxySettings.Set(new ProxySettings());
        await db.OpenSessionAsync();
        Assert.Null(ProxySettings.Get().ProxyHttp);
    }
}
