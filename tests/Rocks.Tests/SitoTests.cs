using Microsoft.EntityFrameworkCore;
using Rocks.BL;
using Rocks.Entities;
using Xunit;
using Fattore = Rocks.DL.Entities.Fattore;

namespace Rocks.Tests;

/// <summary>
/// Siti: inserimento, modifica e cancellazione come li fanno l'assistente e la finestra principale,
/// criteri regionali come li salva CriteriRegionaliViewModel, consolidamento del DB.
/// </summary>
public class SitoTests
{
    /// <summary>
    /// Region ID used both for the session selection and for the sites.
    /// </summary>
    const int Lombardia = 3;

    /// <summary>
    /// Fields whose first value is summed into the expected score; the last four are collections on
    /// the site rather than single values.
    /// </summary>
    static readonly CampoTypes[] CampiSingoli = { CampoTypes.Mise, CampoTypes.StatoProcedurale, CampoTypes.AppartenenzaSIN, CampoTypes.AppartenenzaSIR, CampoTypes.SitoOrfano,
        CampoTypes.SuperficieContaminazione, CampoTypes.EventoInquinante, CampoTypes.UsoEffettivoSuolo, CampoTypes.AccessibilitaSito, CampoTypes.PotenzialeRecuperoSito,
        CampoTypes.ComplessitaContaminazione, CampoTypes.SoggiacenzaFalda, CampoTypes.PresenzaImpermeabili, CampoTypes.DistanzaPozziSorgenti, CampoTypes.DistanzaMare,
        CampoTypes.DistanzaAreeProtette, CampoTypes.SitoDissestoIdrogeologico, CampoTypes.DiffusioneContaminazione,
        CampoTypes.RilascioInquinanti, CampoTypes.MatriceContaminante, CampoTypes.UsoRisorsaIdrica, CampoTypes.DistanzaCentroAbitato };

    /// <summary>
    /// Selects the region and refreshes the normalisation values before any site exists, the
    /// starting state the save tests rely on.
    /// </summary>
    static async Task<TestDb> OpenLombardia()
    {
        var db = await TestDb.CreateAsync();
        db.Session.Regione = Regione.GetRegione(Lombardia);
        await SitoBL.Current.AggiornaValoriNormalizzazionePunteggio();
        return db;
    }

    /// <summary>Sito completo: per ogni campo con punteggio il valore di posto <paramref name="livello"/>, fonte dato sito specifico</summary>
    static async Task<Sito> SitoCompleto(string codice, int livello)
    {
        // The value at position livello, clamped to the last one: livello 2 on a field with two
        // values gives index 1.
        async Task<Fattore> F(CampoTypes c) { var l = await Campo.GetFattori(c); return l[Math.Min(livello, l.Count - 1)]; }
        var fonte = await Campo.GetFattoreAsync(CampoTypes.FonteDato, (int)FonteDatoTypes.SitoSpecifico);
        var sito = new Sito
        {
            Regione = Regione.GetRegione(Lombardia), CodiceRegionale = codice, Denominazione = "Sito " + codice,
            Mise = await F(CampoTypes.Mise), StatoProcedurale = await F(CampoTypes.StatoProcedurale), AppartenenzaSin = await F(CampoTypes.AppartenenzaSIN),
            AppartenenzaSir = await F(CampoTypes.AppartenenzaSIR), SitoOrfano = await F(CampoTypes.SitoOrfano),
            SuperficieContaminazione = await F(CampoTypes.SuperficieContaminazione), EventoInquinante = await F(CampoTypes.EventoInquinante),
            UsoEffettivoSuolo = await F(CampoTypes.UsoEffettivoSuolo), AccessibilitaSito = await F(CampoTypes.AccessibilitaSito),
            PotenzialeRecuperoSito = await F(CampoTypes.PotenzialeRecuperoSito), ComplessitaContaminazione = await F(CampoTypes.ComplessitaContaminazione),
            SoggiacenzaFalda = await F(CampoTypes.SoggiacenzaFalda), PresenzaImpermeabili = await F(CampoTypes.PresenzaImpermeabili),
            DistanzaPozziSorgenti = await F(CampoTypes.DistanzaPozziSorgenti), DistanzaMare = await F(CampoTypes.DistanzaMare),
            DistanzaAreeProtette = await F(CampoTypes.DistanzaAreeProtette), SitoDissestoIdrogeologico = await F(CampoTypes.SitoDissestoIdrogeologico),
            DiffusioneContaminazione = await F(CampoTypes.DiffusioneContaminazione),
        };
        // Every property whose name starts with FonteDato gets the site-specific value, so a new
        // one of those properties is covered too; the FonteDato1 score of 100 relies on it.
        foreach (var p in typeof(Sito).GetProperties().Where(p => p.Name.StartsWith("FonteDato")))
            p.SetValue(sito, fonte);
        sito.Comuni.Add(await Comune.GetComuneAsync(15146));
        sito.RilasciInquinanti.Add(await F(CampoTypes.RilascioInquinanti));
        sito.MatriciContaminante.Add(await F(CampoTypes.MatriceContaminante));
        sito.UsiRisorsaIdrica.Add(await F(CampoTypes.UsoRisorsaIdrica));
        sito.DistanzaCentroAbitato.Add(await F(CampoTypes.DistanzaCentroAbitato));
        return sito;
    }

    /// <summary>Salvataggio come WizardViewModel.SaveAsync: inserimento o modifica, poi la classifica delle regioni coinvolte</summary>
    static async Task<SaveResult> Salva(Sito sito)
    {
        // The old region is read before updating, so a site that changes region is re-ranked in
        // both regions; ID 0 means a new site.
        int? oldIdRegione = sito.ID > 0 ? (await SitoBL.Current.GetSite(sito.ID))?.Regione?.Id : null;
        var result = sito.ID > 0 ? await SitoBL.Current.Update(sito) : await SitoBL.Current.Insert(sito);
        // Ranks are recalculated only when the save succeeded.
        if (result.IsOk)
            await SitoBL.Current.RecalculateRegionalRanking(oldIdRegione, sito.Regione?.Id);
        return result;
    }

    /// <summary>Ricalcolo dei siti come CriteriRegionaliViewModel dopo il salvataggio dei criteri</summary>
    static async Task SalvaCriteri(CriteriRegionali.DatiImpostazioni impostazioni)
    {
        // Resetting the context makes the criteria save start with no tracked entities from
        // earlier steps.
        WorkingSession.Current.ResetDbContext();
        await new CriteriRegionali().Save(impostazioni);
        await WorkingSession.Current.DbContext.SaveChangesAsync();
        // The criteria are saved first; then the normalisation values, each site's score and
        // finally the ranks are recomputed in that order.
        await SitoBL.Current.AggiornaValoriNormalizzazionePunteggio(true);
        foreach (var item in await SitoBL.Current.GetSites(WorkingSession.Current.Regione.Id, true))
            Assert.True((await SitoBL.Current.Update(item, true)).IsOk);
        await WorkingSession.Current.DbContext.SaveChangesAsync();
        await SitoBL.Current.RecalculateRegionalRanking();
    }

    /// <summary>
    /// Returns ranks in the order of the given codes; Single throws if a code is missing or appears
    /// twice.
    /// </summary>
    static async Task<int?[]> Classifica(params string[] codici)
    {
        var siti = await SitoBL.Current.GetSites(Lombardia);
        return codici.Select(c => siti.Single(s => s.CodiceRegionale == c).RankRegione).ToArray();
    }

    [Fact]
    public async Task Insert_CompleteSite_IsScoredByTheSeededWeightsAndRanked()
    {
        using var db = await OpenLombardia();
        var sito = await SitoCompleto("LO-1", 0);

        var result = await Salva(sito);

        Assert.True(result.IsOk);
        var salvato = await SitoBL.Current.GetSite(sito.ID);
        Assert.False(salvato.IsDraft);
        var criteri = await db.DbContext.CriteriRegionali.Where(r => r.IdRegione == null).ToListAsync();
        // Rebuilds the expected score from the first value of each field in CampiSingoli and
        // checks it against the stored one.
        double tecnico = 0, amministrativo = 0;
        foreach (var c in CampiSingoli)
        {
            var f = (await Campo.GetFattori(c))[0];
            // Fields up to SitoOrfano in enum order are administrative: the default criterion's
            // field weight times its value points. The others use the value's own Peso times
            // Punteggio.
            if (c <= CampoTypes.SitoOrfano)
                amministrativo += criteri.Single(r => r.CampoId == (int)c).Peso.Value * criteri.Single(r => r.FattoreId == f.ID).Punteggio.Value;
            else
                tecnico += f.Peso * f.Punteggio;
        }
        Assert.Equal(tecnico, salvato.PunteggioTecnico);
        Assert.Equal(amministrativo, salvato.PunteggioAmministrativo);
        Assert.Equal(tecnico + amministrativo, salvato.Punteggio);
        // The normalised score must fall within 0 to 100.
        Assert.InRange(salvato.PunteggioNormalizzato, 0, 100);
        Assert.Equal(100, salvato.PunteggioFonteDato1); // fonte dato: sito specifico per tutti i campi
        // As the only site of the region it ranks first.
        Assert.Equal(1, salvato.RankRegione);
    }

    [Fact]
    public async Task Insert_FurtherSites_ReRankTheRegion()
    {
        using var db = await OpenLombardia();
        await Salva(await SitoCompleto("MEDIO", 1));
        await Salva(await SitoCompleto("ALTO", 2));
        // The higher value positions score more, so ALTO is first and MEDIO second.
        Assert.Equal(new int?[] { 2, 1 }, await Classifica("MEDIO", "ALTO"));

        await Salva(await SitoCompleto("BASSO", 0));

        // The lower site joins at the bottom without shifting the two above.
        Assert.Equal(new int?[] { 2, 1, 3 }, await Classifica("MEDIO", "ALTO", "BASSO"));
    }

    [Fact]
    public async Task Insert_MissingRequiredValue_SavesDraftWithScoreZero()
    {
        using var db = await OpenLombardia();
        var sito = await SitoCompleto("BOZZA", 2);
        // Removing one required value must still save the site.
        sito.Mise = null;

        var result = await Salva(sito);

        Assert.True(result.IsOk);
        // The missing field is reported, yet the result is OK because the site is kept as a draft.
        Assert.Contains(result.Errors, r => r.CampoType == CampoTypes.Mise && r.IsMissing);
        var salvato = await SitoBL.Current.GetSite(sito.ID);
        Assert.True(salvato.IsDraft);
        Assert.Equal(0, salvato.Punteggio);
        // Drafts score zero and take no rank.
        Assert.Null(salvato.RankRegione);
    }

    [Fact]
    public async Task Insert_DuplicateRegionalCode_IsRefused()
    {
        using var db = await OpenLombardia();
        await Salva(await SitoCompleto("LO-1", 0));

        // The same code with spaces around it counts as a duplicate and is refused.
        var result = await Salva(await SitoCompleto(" LO-1 ", 1));

        Assert.False(result.IsOk);
        Assert.True(result.IsErrors);
        Assert.Contains(result.Errors, r => r.CampoType == CampoTypes.CodiceRegionale && r.IsError);
        // The refused site is not written, so the table keeps only the first.
        Assert.Equal(1, await db.DbContext.Siti.CountAsync());
    }

    [Fact]
    public async Task Update_ChangesScoreAndRank()
    {
        using var db = await OpenLombardia();
        await Salva(await SitoCompleto("A", 1));
        var b = await SitoCompleto("B", 0);
        await Salva(b);
        var prima = (await SitoBL.Current.GetSite(b.ID)).Punteggio;

        // l'assistente ricompone il sito dalle sue schede, con l'ID del sito aperto
        var modifica = await SitoCompleto("B", 2);
        // The edited site is a new object carrying the saved ID, so Salva takes the update path.
        modifica.ID = b.ID;
        // Adds the first release value beside the one at position 2, so two are expected
        // afterwards.
        modifica.RilasciInquinanti.Add((await Campo.GetFattori(CampoTypes.RilascioInquinanti)).First());
        var result = await Salva(modifica);

        Assert.True(result.IsOk);
        var dopo = await SitoBL.Current.GetSite(b.ID);
        Assert.True(dopo.Punteggio > prima);
        Assert.Equal(2, dopo.RilasciInquinanti.Count);
        // B's raised score now puts it above A.
        Assert.Equal(new int?[] { 2, 1 }, await Classifica("A", "B"));
    }

    [Fact]
    public async Task Delete_RemovesSiteAndLinkRows_AndReRanks()
    {
        using var db = await OpenLombardia();
        var alto = await SitoCompleto("ALTO", 2);
        await Salva(alto);
        await Salva(await SitoCompleto("BASSO", 0));

        // come MainViewModel.DeleteSite
        var daCancellare = await SitoBL.Current.GetSite(alto.ID);
        await SitoBL.Current.Delete(alto.ID, false);
        await SitoBL.Current.RecalculateRegionalRanking(daCancellare.Regione.Id, null);

        // A fresh context reads the file, not entities tracked by the session's context.
        using var ctx = db.NewContext();
        Assert.False(await ctx.Siti.AnyAsync(s => s.ID == alto.ID));
        Assert.False(await ctx.Sito_Comuni.AnyAsync(s => s.SitoId == alto.ID));
        Assert.False(await ctx.Sito_RilascioInquinanti.AnyAsync(s => s.SitoId == alto.ID));
        // The remaining site moves up to rank 1.
        Assert.Equal(1, (await ctx.Siti.SingleAsync()).RankRegione);
    }

    [Fact]
    public async Task RegionalCriteria_ChangeScoresOfTheRegion_ResetToDefaultRestoresThem()
    {
        using var db = await OpenLombardia();
        var sito = await SitoCompleto("LO-1", 0);
        await Salva(sito);
        var predefinito = (await SitoBL.Current.GetSite(sito.ID)).PunteggioAmministrativo;

        // come CriteriRegionaliViewModel.SaveAsync: MISE pesato 2, gli altri valori come da default
        var impostazioni = new CriteriRegionali.DatiImpostazioni();
        // Copies every current criterion unchanged except the MISE weight, which becomes 2.
        foreach (var criterio in (await new CriteriRegionali().Get()).ElencoCriteri)
            impostazioni.ElencoCriteri.Add(new DL.Entities.CriteriRegionali { CampoId = criterio.CampoId, FattoreId = criterio.FattoreId, Punteggio = criterio.Punteggio,
                                                                             Peso = criterio.CampoId == (int)CampoTypes.Mise ? 2 : criterio.Peso });
        await SalvaCriteri(impostazioni);

        // Points of the site's MISE value in the default criteria.
        var mise = await db.DbContext.CriteriRegionali.SingleAsync(r => r.IdRegione == null && r.FattoreId == sito.Mise.ID);
        Assert.False((await new CriteriRegionali().Get()).UtilizzaDefault);
        // Administrative score rises by exactly the MISE points, which holds while the seeded MISE
        // weight is 1: (2 − 1) × points.
        Assert.Equal(predefinito + mise.Punteggio, (await SitoBL.Current.GetSite(sito.ID)).PunteggioAmministrativo);

        // Going back to the defaults must restore the original administrative score.
        await SalvaCriteri(new CriteriRegionali.DatiImpostazioni { UtilizzaDefault = true });

        Assert.True((await new CriteriRegionali().Get()).UtilizzaDefault);
        Assert.Equal(predefinito, (await SitoBL.Current.GetSite(sito.ID)).PunteggioAmministrativo);
    }

    [Fact]
    public async Task ConsolidateDb_RepairsSitePointingAtValueThatNoLongerExists()
    {
        using var db = await OpenLombardia();
        var sito = await SitoCompleto("LO-1", 0);
        // The last release value is linked to the site and then deleted from Fattori directly,
        // leaving the site pointing at a value that no longer exists.
        var rimosso = (await Campo.GetFattori(CampoTypes.RilascioInquinanti)).Last();
        sito.RilasciInquinanti.Add(rimosso);
        await Salva(sito);
        db.DbContext.Fattori.Remove(await db.DbContext.Fattori.SingleAsync(f => f.ID == rimosso.ID));
        await db.DbContext.SaveChangesAsync();

        // With false it only reports; the message starts with the site code and names the release
        // field.
        var errori = await SitoBL.Current.ConsolidateDb(false);
        Assert.Contains(errori, e => e.StartsWith("LO-1") && e.Contains("rilascio"));

        // With true the dangling link is removed, so a further report comes back empty.
        await SitoBL.Current.ConsolidateDb(true);

        Assert.Empty(await SitoBL.Current.ConsolidateDb(false));
        // Only the first release value added by SitoCompleto stays linked.
        Assert.Equal(new[] { sito.RilasciInquinanti[0].ID }, (await SitoBL.Current.GetSite(sito.ID)).RilasciInquinanti.Select(f => f.ID));
    }
}
