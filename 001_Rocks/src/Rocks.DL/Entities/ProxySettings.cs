/*
 * Reads and writes the HTTP and HTTPS proxy addresses, stored as name/value rows in the
 * GlobalSettings set of the current session's DbContext. Get and GetAsync look up each row by its
 * setting name and copy the value only when it is not blank, so an unset proxy stays null. Set
 * updates existing rows or creates missing ones, then saves both in one call. All three methods
 * log any exception under their own tag and then rethrow it.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Rocks.BL;
using Rocks.Common.Utils;
using Rocks.DL.Entities;
using Rocks.Entities;

namespace Rocks.Entities
{
    /// <summary>
    /// Settings per la connessione ad Internet utilizzando un eventuale proxy
    /// </summary>
    public class ProxySettings
    {
        /// <summary>
        /// Setting names used as lookup keys, shared by the read and write paths so that they hit
        /// the same rows.
        /// </summary>
        const string _HttpField = "ProxyHttp";
        const string _HttpsField = "ProxyHttps";

        /// <summary>
        /// Proxy HTTP (formato http://[host:port)
        /// </summary>
        public string? ProxyHttp { get; set; }
        /// <summary>
        /// Proxy HTTPS (formato http://[host:port)
        /// Se nullo, utilizza quello Http
        /// </summary>
        public string? ProxyHttps { get; set; }

        /// <summary>
        /// Recupera l'oggetto dei settings
        /// </summary>
        public static ProxySettings Get()
        {
            var proxy = new ProxySettings();
            // SingleOrDefault throws if more than one row has the same name, and that exception
            // reaches the catch below.
            try
            {
                //------> Http
                var httpProxy = WorkingSession.Current.DbContext.GlobalSettings.SingleOrDefault(r => r.SettingName == _HttpField)?.SettingValue;
                // Blank or whitespace values count as unset, so the property keeps null rather
                // than an empty string.
                if (!string.IsNullOrWhiteSpace(httpProxy))
                    proxy.ProxyHttp = httpProxy;

                //------> Https
                var httpsProxy = WorkingSession.Current.DbContext.GlobalSettings.SingleOrDefault(r => r.SettingName == _HttpsField)?.SettingValue;
                if (!string.IsNullOrWhiteSpace(httpsProxy))
                    proxy.ProxyHttps = httpsProxy;
            }
            catch (Exception ex)
            {
                Logger.Current.Log("Entities.ProxySettings.Get", ex, Logger.LogTypes.Error);
                // The bare throw rethrows the original exception with its stack trace after it is
                // logged.
                throw;
            }
            //--->
            return proxy;
        }
        /// <summary>
        /// Recupera l'oggetto dei settings asincrono
        /// </summary>
        public static async Task<ProxySettings> GetAsync()
        {
            var proxy = new ProxySettings();
            try
            {
                //------> Http
                var httpProxy = (await WorkingSession.Current.DbContext.GlobalSettings.SingleOrDefaultAsync(r => r.SettingName == _HttpField))?.SettingValue;
                if (!string.IsNullOrWhiteSpace(httpProxy))
                    proxy.ProxyHttp = httpProxy;
                //------> Https
                var httpsProxy = (await WorkingSession.Current.DbContext.GlobalSettings.SingleOrDefaultAsync(r => r.SettingName == _HttpsField))?.SettingValue;
                if (!string.IsNullOrWhiteSpace(httpsProxy))
                    proxy.ProxyHttps = httpsProxy;
            }
            catch (Exception ex)
            {
                Logger.Current.Log("Entities.ProxySettings.GetAsync", ex, Logger.LogTypes.Error);
                throw;
            }
            //--->
            return proxy;
        }
        /// <summary>
        /// Imposta i settings
        /// </summary>
        public static async Task Set(ProxySettings settings)
        {
            try
            {
                var record = await WorkingSession.Current.DbContext.GlobalSettings.SingleOrDefaultAsync(r => r.SettingName == _HttpField);
                // A missing row is created but added to the context only when there is a non-blank
                // value. Otherwise it stays detached, and the assignment below does not reach the
                // database.
                if (record == null)
                {
                    record = new GlobalSetting
                    {
                        SettingName = _HttpField
                    };
                    if (!string.IsNullOrWhiteSpace(settings.ProxyHttp))
                        await WorkingSession.Current.DbContext.GlobalSettings.AddAsync(record);
                }
                // A row that was found gets the new value even when it is null or blank, so
                // clearing a proxy keeps the row with an empty value.
                record.SettingValue = settings.ProxyHttp;
                //---
                record = await WorkingSession.Current.DbContext.GlobalSettings.SingleOrDefaultAsync(r => r.SettingName == _HttpsField);
                if (record == null)
                {
                    record = new GlobalSetting
                    {
                        SettingName = _HttpsField
                    };
                    if (!string.IsNullOrWhiteSpace(settings.ProxyHttps))
                        await WorkingSession.Current.DbContext.GlobalSettings.AddAsync(record);
                }
                record.SettingValue = settings.ProxyHttps;
                //---
                WorkingSession.Current.DbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                Logger.Current.Log("Entities.ProxySettings.Set", ex, Logger.LogTypes.Error);
                throw;
            }
        }
    }
}
