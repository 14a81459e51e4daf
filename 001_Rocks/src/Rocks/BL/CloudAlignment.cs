/*
 * Brings the local reference tables for SIN entries and for ISTAT regions, provinces and
 * municipalities in line with the cloud services, then re-scores the sites those changes touch.
 * Each alignment is throttled by a timestamp stored in GlobalSettings and runs only when the local
 * data is older than the cloud's last-update date. A changed row is never edited in place: it is
 * disabled and a new row with a fresh ID is added, so sites that point at the old row can be found
 * and re-scored. Regions are aligned before provinces and provinces before municipalities, because
 * each level looks up its parent among the enabled rows already saved. Every step works on the
 * shared WorkingSession.Current.DbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;

namespace Rocks.BL
{
    /// <summary>
    /// Instances hold no state, so every method reads and writes only WorkingSession.Current and
    /// the SitoBL singleton.
    /// </summary>
    internal class CloudAlignment
    {
        public CloudAlignment()
        {
        }

        /// <summary>
        /// Runs the SIN alignment first and the ISTAT alignment second, each with its own cloud
        /// date and its own throttle. The sites from both are then re-scored and saved in one pass.
        /// The callback fires only when at least one site was affected, not when only reference
        /// rows changed.
        /// </summary>
        public async Task StartupAlignment(Func<Task>? cloudDataChangedCallback = null)
        {
            var cloudDataLastUpdateForSin = WorkingSession.Current.SinClient.GetCloudDataLastUpdateForSin();
            var affected_sites = new List<DL.Entities.Sito>();
            // The private overload returns null when it is throttled or finds nothing to do, so
            // the null is turned into an empty list before it is added.
            affected_sites.AddRange(await this.AlignSin(cloudDataLastUpdateForSin) ?? new List<DL.Entities.Sito>());

            var cloudDataLastUpdateForRegioni = WorkingSession.Current.IstatClient.GetCloudDataLastUpdateForRegioni();
            var cloudDataLastUpdateForProvince = WorkingSession.Current.IstatClient.GetCloudDataLastUpdateForProvince();
            var cloudDataLastUpdateForComuni = WorkingSession.Current.IstatClient.GetCloudDataLastUpdateForComuni();
            // The three ISTAT tables share one throttle and one threshold. The newest of the three
            // cloud dates is used, so that each table in turn is compared against it.
            var cloudDataLastUpdateForRegioniProvinceComuni = new List<DateTime> { cloudDataLastUpdateForRegioni, cloudDataLastUpdateForProvince, cloudDataLastUpdateForComuni }.Max();
            affected_sites.AddRange(await this.AlignRegioniProvinceComuni(cloudDataLastUpdateForRegioniProvinceComuni) ?? new List<DL.Entities.Sito>());

            // The private alignments already re-score their sites without saving. This second pass
            // repeats the scoring for the combined list and passes true so the results are saved.
            await this.RecalculateScores(affected_sites, true);

            if (affected_sites.Any() && cloudDataChangedCallback != null)
                await cloudDataChangedCallback.Invoke();
        }

        /// <summary>
        /// Manual entry point. It passes DateTime.Now as the cloud date, so every ISTAT table whose
        /// newest LastModified is earlier than now is re-fetched. The 20-minute throttle inside
        /// still applies.
        /// </summary>
        public async Task AlignRegioniProvinceComuni()
        {
            var affected_sites = new List<DL.Entities.Sito>();
            affected_sites.AddRange(await this.AlignRegioniProvinceComuni(DateTime.Now) ?? new List<DL.Entities.Sito>());

            await this.RecalculateScores(affected_sites, true);
        }

        /// <summary>
        /// Returns null when the last run was under 20 minutes ago. Otherwise it returns the sites
        /// linked to disabled rows, loaded with their child collections. A site can appear more
        /// than once if it is linked to several disabled rows. If cloudDataLastUpdate is null, each
        /// lifted "&lt;" comparison below is false, so no table is touched, but the sync timestamp
        /// is still written.
        /// </summary>
        private async Task<List<DL.Entities.Sito>> AlignRegioniProvinceComuni(DateTime? cloudDataLastUpdate = null)
        {
            var all_affected_sites = new List<DL.Entities.Sito>();

            try
            {
                const string globalSettingName = "LastSyncFromCloudData.Istat";
                const string dateFormat = "yyyy-MM-dd HH:mm.ss";
                var isDataChanged = false;

                var setting = await WorkingSession.Current.DbContext.GlobalSettings.FirstOrDefaultAsync(r => r.SettingName == globalSettingName);
                var settingDate = DateTime.MinValue;
                // If the setting is missing or does not match the format, TryParseExact leaves
                // settingDate at DateTime.MinValue, so the gap is huge and the sync goes ahead.
                // The value is written at the end with the same format string.
                DateTime.TryParseExact(setting?.SettingValue, dateFormat, CultureInfo.GetCultureInfo("it-IT"), DateTimeStyles.None, out settingDate);
                // Math.Abs means that a stored time up to 20 minutes in the future also blocks the
                // run. Example: a value written 12 minutes ago gives 12 < 20, so the method
                // returns null and writes nothing.
                if (Math.Abs((DateTime.Now - settingDate).TotalMinutes) < 20)
                    return null;

                var regioni_max_last_modified = await WorkingSession.Current.DbContext.Regioni.Select(r => r.LastModified).OrderByDescending(r => r).FirstOrDefaultAsync();
                // The region table is rebuilt only when its newest LastModified is earlier than
                // the cloud date. LastModified is overwritten below from the cloud Timestamp, or
                // from DateTime.Now when that is null.
                if (regioni_max_last_modified < cloudDataLastUpdate)
                {
                    var istatClient = new Istat.IstatClient();
                    var cloudItemsReg = istatClient.GetRegioni();
                    var synced_idsReg = new List<int>();
                    var disabled_idsReg = new List<int>();

                    // New IDs are assigned here and not by the database. The maximum covers
                    // disabled rows too, and it is read once and then incremented in memory for
                    // every row added in the loop. An empty table starts at 1.
                    var maxIdForRegioni = await WorkingSession.Current.DbContext.Regioni.AnyAsync() ?
                        await WorkingSession.Current.DbContext.Regioni.Select(r => r.ID).MaxAsync() : 0;

                    foreach (var cloudItemReg in cloudItemsReg)
                    {
                        // Lookups go to the database and only consider enabled rows. Rows added or
                        // disabled earlier in this loop are not saved yet, so these queries do not
                        // see those changes.
                        var dbItemReg = await WorkingSession.Current.DbContext.Regioni.FirstOrDefaultAsync(r => r.CloudId == cloudItemReg.Id && !r.IsDisabled);
                        if (dbItemReg == null)
                        {
                            // A local region that has no cloud id yet is matched by its exact name
                            // and adopts the cloud id. Later runs then find it by CloudId.
                            dbItemReg = await WorkingSession.Current.DbContext.Regioni.FirstOrDefaultAsync(r => r.Nome == cloudItemReg.Descrizione && !r.IsDisabled);
                            if (dbItemReg != null)
                                dbItemReg.CloudId = cloudItemReg.Id;
                        }

                        if (dbItemReg == null)
                        {
                            dbItemReg = new();
                            await WorkingSession.Current.DbContext.Regioni.AddAsync(dbItemReg);
                            // The ID is set after AddAsync, while the entity is still in the Added
                            // state. This works because the key is set by hand and not generated
                            // by the database.
                            dbItemReg.ID = ++maxIdForRegioni;
                            dbItemReg.CloudId = cloudItemReg.Id;
                            dbItemReg.LastModified = cloudItemReg.Timestamp?.DateTime ?? DateTime.Now;
                            dbItemReg.Nome = cloudItemReg.Descrizione?.Trim();
                            dbItemReg.IsHasActingProvinces = cloudItemReg.IsHasActingProvinces;

                            synced_idsReg.Add(dbItemReg.ID);

                            isDataChanged = true;
                        }
                        else
                        {
                            dbItemReg.LastModified = cloudItemReg.Timestamp?.DateTime ?? DateTime.Now;
                            // The old row's ID is marked as synced even if it is disabled just
                            // below. This keeps it out of the "missing from cloud" sweep, and
                            // disabled_idsReg records it instead.
                            synced_idsReg.Add(dbItemReg.ID);

                            // Names are compared after trimming, with null treated as empty. A
                            // difference in name or in the acting-provinces flag counts as a
                            // change.
                            if ((dbItemReg.Nome?.Trim() ?? "") != (cloudItemReg.Descrizione?.Trim() ?? "") ||
                                dbItemReg.IsHasActingProvinces != cloudItemReg.IsHasActingProvinces)
                            {
                                // The old row is kept but disabled, and a replacement with the
                                // next ID and the same CloudId takes its place. Sites still
                                // pointing at the old ID are gathered below and re-scored.
                                dbItemReg.IsDisabled = true;
                                disabled_idsReg.Add(dbItemReg.ID);

                                DL.Entities.Regione dbItemRegNew = new();
                                await WorkingSession.Current.DbContext.Regioni.AddAsync(dbItemRegNew);

                                dbItemRegNew.ID = ++maxIdForRegioni;
                                dbItemRegNew.CloudId = cloudItemReg.Id;
                                dbItemRegNew.LastModified = cloudItemReg.Timestamp?.DateTime ?? DateTime.Now;
                                dbItemRegNew.Nome = cloudItemReg.Descrizione?.Trim();
                                dbItemRegNew.IsHasActingProvinces = cloudItemReg.IsHasActingProvinces;

                                synced_idsReg.Add(dbItemRegNew.ID);

                                isDataChanged = true;
                            }
                        }
                    }

                    // Every enabled row in the database whose ID was not synced is missing from
                    // the cloud and is disabled. Example: enabled {1,2,3}, with 2 changed and
                    // replaced by 4, gives synced {1,2,4}. The list starts as {2}, the Except adds
                    // 3, and the result is {2,3}.
                    disabled_idsReg.AddRange((await WorkingSession.Current.DbContext.Regioni.Where(r => !r.IsDisabled).Select(r => r.ID).ToListAsync()).Except(synced_idsReg));
                    (await WorkingSession.Current.DbContext.Regioni.Where(r => !r.IsDisabled && disabled_idsReg.Contains(r.ID)).ToListAsync()).ForEach(r => { r.IsDisabled = true; isDataChanged = true; });

                    // isDataChanged is shared by all three levels. Once a region has changed, the
                    // province and municipality blocks also enter their site-collection step, but
                    // they only find sites for their own disabled IDs.
                    if (isDataChanged)
                    {
                        // SITI associati a REGIONI disabilitate aggiornamento localitati
                        var affected_sites_ids = new List<int>();
                        foreach (var disabled_id in disabled_idsReg)
                        {
                            // Regions are linked to sites directly through Siti.IdRegione.
                            affected_sites_ids.AddRange(await WorkingSession.Current.DbContext.Siti.Where(r => r.IdRegione == disabled_id).Select(r => r.ID).ToListAsync());
                        }
                        if (affected_sites_ids.Any())
                        {
                            // The child collections are loaded eagerly so that scoring can work on
                            // complete sites.
                            var affected_sites = await WorkingSession.Current.DbContext.Siti
                                   .Include(r => r.Comuni).Include(r => r.RilascioInquinanti).Include(r => r.MatriciContaminante).Include(r => r.AltreMatrici).Include(r => r.UsiRisorsaIdrica).Include(r => r.DistanzeCentroAbitato).Include(r => r.CriticitaAggiuntive).Include(r => r.ContaminantiAcqua).Include(r => r.ContaminantiTerreno).Include(r => r.ClassiContaminantiAcqua).Include(r => r.ClassiContaminantiTerreno)
                                   .Where(r => affected_sites_ids.Contains(r.ID))
                                   .ToListAsync();
                            all_affected_sites.AddRange(affected_sites);
                        }
                    }

                    // Saving here is required before provinces are aligned. The province loop
                    // finds its region with SingleAsync over enabled database rows, so new regions
                    // must exist and replaced ones must already be stored as disabled.
                    await WorkingSession.Current.DbContext.SaveChangesAsync();
                }

                // PROVINCE
                var province_max_last_modified = await WorkingSession.Current.DbContext.Province.Select(r => r.LastModified).OrderByDescending(r => r).FirstOrDefaultAsync();
                // Same pattern as regions. Provinces are matched first by CloudId and then by
                // Sigla against codProvincia, and each new or replaced row is linked to its
                // region.
                if (province_max_last_modified < cloudDataLastUpdate)
                {
                    var istatClient = new Istat.IstatClient();
                    var cloudItemsProv = istatClient.GetProvince(null);
                    var synced_idsProv = new List<int>();
                    var disabled_idsProv = new List<int>();

                    var maxIdForProvince = await WorkingSession.Current.DbContext.Province.AnyAsync() ?
                        await WorkingSession.Current.DbContext.Province.Select(r => r.ID).MaxAsync() : 0;

                    foreach (var cloudItemProv in cloudItemsProv)
                    {
                        // SingleAsync throws when there is no enabled region with this cloud id or
                        // there are several. The catch below handles it, and any region changes
                        // already saved stay saved.
                        var regione = await WorkingSession.Current.DbContext.Regioni.SingleAsync(r => r.CloudId == cloudItemProv.IdRegione && !r.IsDisabled);
                        var dbItemProv = await WorkingSession.Current.DbContext.Province.FirstOrDefaultAsync(r => r.CloudId == cloudItemProv.Id && !r.IsDisabled);
                        if (dbItemProv == null)
                        {
                            dbItemProv = await WorkingSession.Current.DbContext.Province.FirstOrDefaultAsync(r => r.Sigla == cloudItemProv.codProvincia && !r.IsDisabled);
                            if (dbItemProv != null)
                                dbItemProv.CloudId = cloudItemProv.Id;
                        }

                        if (dbItemProv == null)
                        {
                            dbItemProv = new();
                            await WorkingSession.Current.DbContext.Province.AddAsync(dbItemProv);

                            dbItemProv.ID = ++maxIdForProvince;
                            dbItemProv.CloudId = cloudItemProv.Id;
                            dbItemProv.LastModified = cloudItemProv.Timestamp?.DateTime ?? DateTime.Now;
                            dbItemProv.Nome = cloudItemProv.Descrizione?.Trim();
                            dbItemProv.Sigla = cloudItemProv.codProvincia?.Trim();
                            dbItemProv.IsActsAsRegion = cloudItemProv.IsActsAsRegion;
                            dbItemProv.IdRegione = regione.ID;

                            synced_idsProv.Add(dbItemProv.ID);

                            isDataChanged = true;
                        }
                        else
                        {
                            dbItemProv.LastModified = cloudItemProv.Timestamp?.DateTime ?? DateTime.Now;
                            synced_idsProv.Add(dbItemProv.ID);

                            // Comparing IdRegione with the current region's ID makes changes
                            // cascade. When a region was replaced and has a new ID, every province
                            // under it fails this test and is replaced too.
                            if (dbItemProv.IsActsAsRegion != cloudItemProv.IsActsAsRegion ||
                                (dbItemProv.Nome?.Trim() ?? "") != (cloudItemProv.Descrizione?.Trim() ?? "") ||
                                (dbItemProv.Sigla?.Trim() ?? "") != (cloudItemProv.codProvincia?.Trim() ?? "") ||
                                dbItemProv.IdRegione != regione.ID)
                            {
                                dbItemProv.IsDisabled = true;
                                disabled_idsProv.Add(dbItemProv.ID);

                                var dbItemProvNew = new DL.Entities.Provincia();
                                await WorkingSession.Current.DbContext.Province.AddAsync(dbItemProvNew);

                                dbItemProvNew.ID = ++maxIdForProvince;
                                dbItemProvNew.CloudId = cloudItemProv.Id;
                                dbItemProvNew.LastModified = cloudItemProv.Timestamp?.DateTime ?? DateTime.Now;
                                dbItemProvNew.Nome = cloudItemProv.Descrizione?.Trim();
                                dbItemProvNew.Sigla = cloudItemProv.codProvincia?.Trim();
                                dbItemProvNew.IsActsAsRegion = cloudItemProv.IsActsAsRegion;
                                dbItemProvNew.IdRegione = regione.ID;

                                synced_idsProv.Add(dbItemProvNew.ID);

                                isDataChanged = true;
                            }
                        }
                    }

                    // The sweep is the same as for regions: enabled provinces the cloud no longer
                    // lists are disabled.
                    disabled_idsProv.AddRange((await WorkingSession.Current.DbContext.Province.Where(r => !r.IsDisabled).Select(r => r.ID).ToListAsync()).Except(synced_idsProv));
                    (await WorkingSession.Current.DbContext.Province.Where(r => !r.IsDisabled && disabled_idsProv.Contains(r.ID)).ToListAsync()).ForEach(r => { r.IsDisabled = true; isDataChanged = true; });

                    if (isDataChanged)
                    {
                        // SITI associati a PROVINCE disabilitate aggiornamento localitati
                        var affected_sites_ids = new List<int>();
                        foreach (var disabled_id in disabled_idsProv)
                        {
                            // Provinces are linked to sites only through the sites' Comuni link
                            // rows, so sites are found by the ProvinciaId on those rows.
                            affected_sites_ids.AddRange(await WorkingSession.Current.DbContext.Siti.Where(r => r.Comuni != null).SelectMany(r => r.Comuni).Where(r => r.ProvinciaId == disabled_id).Select(r => r.SitoId).ToListAsync());
                        }
                        if (affected_sites_ids.Any())
                        {
                            var affected_sites = await WorkingSession.Current.DbContext.Siti
                                   .Include(r => r.Comuni).Include(r => r.RilascioInquinanti).Include(r => r.MatriciContaminante).Include(r => r.AltreMatrici).Include(r => r.UsiRisorsaIdrica).Include(r => r.DistanzeCentroAbitato).Include(r => r.CriticitaAggiuntive).Include(r => r.ContaminantiAcqua).Include(r => r.ContaminantiTerreno).Include(r => r.ClassiContaminantiAcqua).Include(r => r.ClassiContaminantiTerreno)
                                   .Where(r => affected_sites_ids.Contains(r.ID))
                                   .ToListAsync();
                            all_affected_sites.AddRange(affected_sites);
                        }
                    }

                    // Saved so that the municipality loop can find new or replacement provinces
                    // through its SingleAsync.
                    await WorkingSession.Current.DbContext.SaveChangesAsync();
                }

                // COMUNI
                var comuni_max_last_modified = await WorkingSession.Current.DbContext.Comuni.Select(r => r.LastModified).OrderByDescending(r => r).FirstOrDefaultAsync();
                if (comuni_max_last_modified < cloudDataLastUpdate)
                {
                    var istatClient = new Istat.IstatClient();
                    var cloudItemsCom = istatClient.GetComuni(null);
                    var synced_idsCom = new List<int>();
                    var disabled_idsCom = new List<int>();

                    var maxIdForComuni = await WorkingSession.Current.DbContext.Comuni.AnyAsync() ?
                        await WorkingSession.Current.DbContext.Comuni.Select(r => r.ID).MaxAsync() : 0;

                    foreach (var cloudItemCom in cloudItemsCom)
                    {
                        // The municipality's province must be exactly one enabled row with the
                        // cloud IdProvincia, otherwise SingleAsync throws.
                        var provincia = await WorkingSession.Current.DbContext.Province.SingleAsync(r => r.CloudId == cloudItemCom.IdProvincia && !r.IsDisabled);
                        var dbItemCom = await WorkingSession.Current.DbContext.Comuni.FirstOrDefaultAsync(r => r.CloudId == cloudItemCom.Id && !r.IsDisabled);
                        if (dbItemCom == null)
                        {
                            // The fallback match is on the ISTAT code, and the matched row adopts
                            // the cloud id.
                            dbItemCom = await WorkingSession.Current.DbContext.Comuni.FirstOrDefaultAsync(r => r.CodiceIstat == cloudItemCom.codIstat && !r.IsDisabled);
                            if (dbItemCom != null)
                                dbItemCom.CloudId = cloudItemCom.Id;
                        }

                        if (dbItemCom == null)
                        {
                            dbItemCom = new();
                            await WorkingSession.Current.DbContext.Comuni.AddAsync(dbItemCom);

                            dbItemCom.ID = ++maxIdForComuni;
                            dbItemCom.CloudId = cloudItemCom.Id;
                            dbItemCom.LastModified = cloudItemCom.Timestamp?.DateTime ?? DateTime.Now;
                            dbItemCom.Nome = cloudItemCom.Descrizione?.Trim();
                            dbItemCom.CodiceIstat = cloudItemCom.codIstat?.Trim();
                            dbItemCom.IdProvincia = provincia.ID;

                            synced_idsCom.Add(dbItemCom.ID);

                            isDataChanged = true;
                        }
                        else
                        {
                            dbItemCom.LastModified = cloudItemCom.Timestamp?.DateTime ?? DateTime.Now;
                            synced_idsCom.Add(dbItemCom.ID);

                            // The IdProvincia check cascades province replacements down to their
                            // municipalities, in the same way as regions to provinces.
                            if ((dbItemCom.Nome?.Trim() ?? "") != (cloudItemCom.Descrizione?.Trim() ?? "") ||
                                (dbItemCom.CodiceIstat?.Trim() ?? "") != (cloudItemCom.codIstat?.Trim() ?? "") ||
                                dbItemCom.IdProvincia != provincia.ID)
                            {
                                dbItemCom.IsDisabled = true;
                                disabled_idsCom.Add(dbItemCom.ID);

                                var dbItemComNew = new DL.Entities.Comune();
                                await WorkingSession.Current.DbContext.Comuni.AddAsync(dbItemComNew);

                                dbItemComNew.ID = ++maxIdForComuni;
                                dbItemComNew.CloudId = cloudItemCom.Id;
                                dbItemComNew.LastModified = cloudItemCom.Timestamp?.DateTime ?? DateTime.Now;
                                dbItemComNew.Nome = cloudItemCom.Descrizione?.Trim();
                                dbItemComNew.CodiceIstat = cloudItemCom.codIstat?.Trim();
                                dbItemComNew.IdProvincia = provincia.ID;

                                synced_idsCom.Add(dbItemComNew.ID);

                                isDataChanged = true;
                            }
                        }
                    }

                    disabled_idsCom.AddRange((await WorkingSession.Current.DbContext.Comuni.Where(r => !r.IsDisabled).Select(r => r.ID).ToListAsync()).Except(synced_idsCom));
                    (await WorkingSession.Current.DbContext.Comuni.Where(r => !r.IsDisabled && disabled_idsCom.Contains(r.ID)).ToListAsync()).ForEach(r => { r.IsDisabled = true; isDataChanged = true; });

                    if (isDataChanged)
                    {
                        // SITI associati a COMUNI disabilitati
                        var affected_sites_ids = new List<int>();
                        foreach (var disabled_id in disabled_idsCom)
                        {
                            // Sites are found through the ComuneId of their Comuni link rows.
                            affected_sites_ids.AddRange(await WorkingSession.Current.DbContext.Siti.Where(r => r.Comuni != null).SelectMany(r => r.Comuni).Where(r => r.ComuneId == disabled_id).Select(r => r.SitoId).ToListAsync());
                        }
                        if (affected_sites_ids.Any())
                        {
                            var affected_sites = await WorkingSession.Current.DbContext.Siti
                                   .Include(r => r.Comuni).Include(r => r.RilascioInquinanti).Include(r => r.MatriciContaminante).Include(r => r.AltreMatrici).Include(r => r.UsiRisorsaIdrica).Include(r => r.DistanzeCentroAbitato).Include(r => r.CriticitaAggiuntive).Include(r => r.ContaminantiAcqua).Include(r => r.ContaminantiTerreno).Include(r => r.ClassiContaminantiAcqua).Include(r => r.ClassiContaminantiTerreno)
                                   .Where(r => affected_sites_ids.Contains(r.ID))
                                   .ToListAsync();
                            all_affected_sites.AddRange(affected_sites);
                        }
                    }

                    await WorkingSession.Current.DbContext.SaveChangesAsync();
                }

                // These scores are not saved here. The save is left to the SaveChangesAsync calls
                // below and to the callers' own re-scoring pass.
                if (isDataChanged)
                {
                    await RecalculateScores(all_affected_sites, false);
                }

                // The throttle row is created on the first successful run. It is written only on
                // this path, so a run that throws leaves the previous timestamp and is not
                // throttled next time.
                if (setting == null)
                {
                    setting = new DL.Entities.GlobalSetting();
                    setting.SettingName = globalSettingName;
                    await WorkingSession.Current.DbContext.AddAsync(setting);
                }

                // The value is written in the same format that is parsed at the top of the method,
                // using the current culture.
                setting.SettingValue = DateTime.Now.ToString(dateFormat);

                await WorkingSession.Current.DbContext.SaveChangesAsync();

                // CONTROLLO SE L'UTENTE ONLINE STA LAVORANDO CON UNO DEI COMUNI/PROVINCE AFFECTED
                if (WorkingSession.Current.Comune?.Id != null &&
                    (await WorkingSession.Current.DbContext.Comuni.FirstOrDefaultAsync(r => r.ID == WorkingSession.Current.Comune.Id))?.IsDisabled == true)
                {
                    // The session's selected municipality is cleared when the database row with
                    // its Id is now disabled. The same check follows for the province and the
                    // region.
                    WorkingSession.Current.Comune = null;
                }
                if (WorkingSession.Current.Provincia?.Id != null &&
                    (await WorkingSession.Current.DbContext.Province.FirstOrDefaultAsync(r => r.ID == WorkingSession.Current.Provincia.Id))?.IsDisabled == true)
                {
                    WorkingSession.Current.Provincia = null;
                }
                if (WorkingSession.Current.Regione?.Id != null &&
                    (await WorkingSession.Current.DbContext.Regioni.FirstOrDefaultAsync(r => r.ID == WorkingSession.Current.Regione.Id))?.IsDisabled == true)
                {
                    WorkingSession.Current.Regione = null;
                }

                // Clearing goes down the hierarchy. Without a region the province and municipality
                // are cleared, and without a province the municipality is cleared, so a selection
                // never keeps a child whose parent was dropped.
                if (WorkingSession.Current.Regione == null)
                {
                    WorkingSession.Current.Provincia = null;
                    WorkingSession.Current.Comune = null;
                }

                if (WorkingSession.Current.Provincia == null)
                {
                    WorkingSession.Current.Comune = null;
                }

                await WorkingSession.Current.DbContext.SaveChangesAsync();

                // The flag is only ever set to true here and is never reset.
                if (isDataChanged)
                    WorkingSession.Current.ReloadDataAfterSyncFromCloud = true;
            }
            catch
            {
                // Any failure resets the session context and rethrows the same exception. Levels
                // that were saved earlier in this run stay in the database.
                WorkingSession.Current.ResetDbContext();
                throw;
            }

            // The combined list from all three levels. It may contain duplicates and is empty when
            // nothing was disabled.
            return all_affected_sites;
        }

        /// <summary>
        /// Manual entry point. It passes DateTime.Now, so the check against local LastModified
        /// values lets the sync proceed unless a SIN row is dated in the future. The 20-minute
        /// throttle still applies.
        /// </summary>
        public async Task AlignSin()
        {
            var affected_sites = new List<DL.Entities.Sito>();
            affected_sites.AddRange(await this.AlignSin(DateTime.Now) ?? new List<DL.Entities.Sito>());

            await this.RecalculateScores(affected_sites, true);
        }
        /// <summary>
        /// Returns null when throttled or when local SIN data is newer than the cloud date.
        /// Otherwise it returns the sites linked to disabled SIN rows.
        /// </summary>
        private async Task<List<DL.Entities.Sito>> AlignSin(DateTime? cloudDataLastUpdate = null)
        {
            var all_affected_sites = new List<DL.Entities.Sito>();
            try
            {
                const string globalSettingName = "LastSyncFromCloudData.Sin";
                const string dateFormat = "yyyy-MM-dd HH:mm.ss";
                var isDataChanged = false;

                var setting = await WorkingSession.Current.DbContext.GlobalSettings.FirstOrDefaultAsync(r => r.SettingName == globalSettingName);
                var settingDate = DateTime.MinValue;
                // This is the same throttle as the ISTAT alignment, but it uses its own setting
                // name, so the two run independently.
                DateTime.TryParseExact(setting?.SettingValue, dateFormat, CultureInfo.GetCultureInfo("it-IT"), DateTimeStyles.None, out settingDate);
                if (Math.Abs((DateTime.Now - settingDate).TotalMinutes) < 20)
                    return null;

                // The local SIN list comes from SitoBL and not straight from the DbContext. Its
                // newest LastModified decides whether a sync is needed.
                var sinItems = await SitoBL.Current.GetSin();
                var sin_max_last_modified = sinItems.OrderByDescending(r => r.LastModified).Select(r => r.LastModified).FirstOrDefault();
                // The test is the reverse of the ISTAT one. It skips only when the local data is
                // strictly newer, so equal dates still sync. When cloudDataLastUpdate is null the
                // lifted ">" is false, so the sync always runs.
                if (sin_max_last_modified > cloudDataLastUpdate)
                {
                    return null;
                }

                var cloudItems = new SinService.SinClient().GetSin();
                var synced_ids = new List<int>();
                var disabled_ids = new List<int>();

                // IDs are assigned by hand, exactly as for the ISTAT tables. The maximum is read
                // once and incremented in memory.
                var maxId = await WorkingSession.Current.DbContext.Sin.AnyAsync() ?
                    await WorkingSession.Current.DbContext.Sin.Select(r => r.ID).MaxAsync() : 0;

                foreach (var cloudItem in cloudItems)
                {
                    // SIN rows are matched only by Codice among enabled rows. There is no cloud-id
                    // field and no fallback key.
                    var dbItem = await WorkingSession.Current.DbContext.Sin.FirstOrDefaultAsync(r => r.Codice == cloudItem.Codice && !r.IsDisabled);

                    if (dbItem == null)
                    {
                        dbItem = new();
                        await WorkingSession.Current.DbContext.Sin.AddAsync(dbItem);
                        dbItem.ID = ++maxId;
                        // A brand-new row is dated with the local clock, while updated and
                        // replacement rows take the cloud Timestamp when it is present.
                        dbItem.LastModified = DateTime.Now;
                        dbItem.Codice = cloudItem.Codice;
                        dbItem.Denominazione = cloudItem.Denominazione;

                        synced_ids.Add(dbItem.ID);

                        isDataChanged = true;
                    }
                    else
                    {
                        dbItem.LastModified = cloudItem.Timestamp?.DateTime ?? DateTime.Now;
                        synced_ids.Add(dbItem.ID);

                        // Only Denominazione is compared, without trimming or null normalisation.
                        // Any difference, even in whitespace, replaces the row.
                        if (dbItem.Denominazione != cloudItem.Denominazione)
                        {
                            dbItem.IsDisabled = true;
                            disabled_ids.Add(dbItem.ID);

                            DL.Entities.Sin dbItemNew = new();
                            await WorkingSession.Current.DbContext.Sin.AddAsync(dbItemNew);

                            dbItemNew.ID = ++maxId;
                            dbItemNew.LastModified = cloudItem.Timestamp?.DateTime ?? DateTime.Now;
                            dbItemNew.Codice = cloudItem.Codice;
                            dbItemNew.Denominazione = cloudItem.Denominazione;

                            synced_ids.Add(dbItemNew.ID);

                            isDataChanged = true;
                        }
                    }
                }

                // Enabled SIN rows that the cloud no longer lists are disabled. The database still
                // shows the rows changed in the loop as enabled, so they are returned and flagged
                // again.
                disabled_ids.AddRange((await WorkingSession.Current.DbContext.Sin.Where(r => !r.IsDisabled).Select(r => r.ID).ToListAsync()).Except(synced_ids));
                (await WorkingSession.Current.DbContext.Sin.Where(r => !r.IsDisabled && disabled_ids.Contains(r.ID)).ToListAsync()).ForEach(r => { r.IsDisabled = true; isDataChanged = true; });

                if (isDataChanged)
                {
                    var affected_sites_ids = new List<int>();
                    foreach (var disabled_id in disabled_ids)
                    {
                        // Sites reference a SIN through AppartenenzaSinIdSin, so only sites tied
                        // to a disabled SIN row are re-scored.
                        affected_sites_ids.AddRange(await WorkingSession.Current.DbContext.Siti.Where(r => r.AppartenenzaSinIdSin != null && r.AppartenenzaSinIdSin.Value == disabled_id).Select(r => r.ID).ToListAsync());
                    }
                    if (affected_sites_ids.Any())
                    {
                        var affected_sites = await WorkingSession.Current.DbContext.Siti
                               .Include(r => r.Comuni).Include(r => r.RilascioInquinanti).Include(r => r.MatriciContaminante).Include(r => r.AltreMatrici).Include(r => r.UsiRisorsaIdrica).Include(r => r.DistanzeCentroAbitato).Include(r => r.CriticitaAggiuntive).Include(r => r.ContaminantiAcqua).Include(r => r.ContaminantiTerreno).Include(r => r.ClassiContaminantiAcqua).Include(r => r.ClassiContaminantiTerreno)
                               .Where(r => affected_sites_ids.Contains(r.ID))
                               .ToListAsync();
                        all_affected_sites.AddRange(affected_sites);
                    }
                }

                // Unlike the ISTAT path, nothing is saved before scoring. The SIN changes, the
                // scores and the timestamp are all written by the single SaveChangesAsync below.
                if (isDataChanged)
                {
                    await RecalculateScores(all_affected_sites, false);
                }

                if (setting == null)
                {
                    setting = new DL.Entities.GlobalSetting();
                    setting.SettingName = globalSettingName;
                    await WorkingSession.Current.DbContext.AddAsync(setting);
                }

                // The timestamp is set only after a sync that completes. The early null returns
                // above leave it unchanged.
                setting.SettingValue = DateTime.Now.ToString(dateFormat);

                await WorkingSession.Current.DbContext.SaveChangesAsync();

                // Unlike the ISTAT alignment, this does not clear any session selection, because
                // SIN rows are not part of the session's region, province or municipality.
                if (isDataChanged)
                    WorkingSession.Current.ReloadDataAfterSyncFromCloud = true;
            }
            catch 
            {
                // The same failure handling as the ISTAT path: the context is reset and the
                // exception propagates.
                WorkingSession.Current.ResetDbContext();
                throw;
            }

            // The list is empty when no SIN row was disabled, and it may hold the same site more
            // than once.
            return all_affected_sites;
        }

        /// <summary>
        /// For each site it reloads the full object, recomputes its draft state and score, and
        /// updates it. Then it refreshes the regional ranking for each region that has a loaded
        /// Regione. With isSave false the changes stay pending in the context.
        /// </summary>
        private async Task RecalculateScores(List<DL.Entities.Sito> affected_sites, bool isSave)
        {
            // A null or empty list skips all scoring, but isSave is still honoured below.
            if (affected_sites != null && affected_sites.Any())
            {
                foreach (var affected_site in affected_sites)
                {
                    // Each site is rebuilt through SitoBL from the entity, so scoring works on
                    // SitoBL's object and not on the tracked entity.
                    var sito = await SitoBL.Current.GetSitoObjFromDb(affected_site);

                    await SitoBL.Current.SetSiteDraftAndScore(sito);
                    await SitoBL.Current.Update(sito, true);
                }

                // Ranking runs once per site and not once per distinct region, so a region with
                // three affected sites is recalculated three times. Sites whose Regione navigation
                // is null are skipped.
                foreach (var idRegione in affected_sites.Where(r => r.Regione != null).Select(r => r.Regione!.ID))
                {
                    await SitoBL.Current.RecalculateRegionalRanking(idRegione);
                }
            }

            // Only the public entry points pass true. The private alignments pass false and leave
            // the save to their own later SaveChangesAsync calls.
            if (isSave)
                await WorkingSession.Current.DbContext.SaveChangesAsync();
        }
    }
}
