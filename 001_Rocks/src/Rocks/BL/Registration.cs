/*
 * Builds a 25-character access code from a persisted installation GUID and the machine's MAC
 * address, and caches it per instance. Both accessors read three settings from GlobalSettings,
 * insert any that are missing, then run the same derivation. Sync and async versions share the
 * `_AccessCode` cache, so whichever runs first fixes the result for that instance. Setting rows
 * are written through `WorkingSession.Current.DbContext`, so they persist across instances and
 * runs, and later calls reuse them.
 */
using Microsoft.EntityFrameworkCore;
using Rocks.DL.Entities;
using Rocks.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Rocks.BL
{
    public class Registration
    {
        /// <summary>
        /// Setting names used as lookup keys in GlobalSettings; changing any of them makes existing
        /// installations look unregistered and generates fresh values.
        /// </summary>
        private const string ConfigKey_encryptionId1 = "Registration_encryptionId1";
        private const string ConfigKey_encryptionId2 = "Registration_encryptionId2";
        private const string ConfigKey_installationId = "Registration_installationId";

        /// <summary>
        /// Holds the computed code; null means it has not been derived yet for this instance.
        /// </summary>
        private string _AccessCode;

        /// <summary>
        /// The constructor is internal, so instances can only be created inside this assembly.
        /// </summary>
        internal Registration()
        {

        }

        /// <summary>
        /// Async twin of `GetAccessCode`; the steps and the result are the same, and only the
        /// database calls are awaited.
        /// </summary>
        public async Task<string> GetAccessCodeAsync()
        {
            if (_AccessCode == null)
            {
                int? encryptionId1 = null;
                int? encryptionId2 = null;
                string installationId = null;
                GlobalSetting entry;
                entry = await WorkingSession.Current.DbContext.GlobalSettings.FirstOrDefaultAsync(r => r.SettingName == ConfigKey_encryptionId1);
                if (entry != null)
                {
                    // A value that is not a valid integer is treated the same as a missing row, so
                    // the block below creates a new one.
                    if (int.TryParse(entry?.SettingValue, out int parsedValue))
                        encryptionId1 = parsedValue;
                }
                entry = await WorkingSession.Current.DbContext.GlobalSettings.FirstOrDefaultAsync(r => r.SettingName == ConfigKey_encryptionId2);
                if (entry != null)
                {
                    if (int.TryParse(entry?.SettingValue, out int parsedValue))
                        encryptionId2 = parsedValue;
                }
                entry = await WorkingSession.Current.DbContext.GlobalSettings.FirstOrDefaultAsync(r => r.SettingName == ConfigKey_installationId);
                // An empty or whitespace-only value counts as missing, just like an absent row.
                if (entry != null && !string.IsNullOrWhiteSpace(entry.SettingValue))
                {
                    installationId = entry.SettingValue;
                }

                // `Next(1000) + 1` yields a value from 1 to 1000. Each new setting is saved
                // immediately with its own `SaveChangesAsync` call.
                if (!encryptionId1.HasValue) {
                    encryptionId1 = new Random().Next(1000) + 1;
                    entry = new GlobalSetting()
                    {
                        SettingName = ConfigKey_encryptionId1,
                        SettingValue = encryptionId1.ToString()
                    };
                    await WorkingSession.Current.DbContext.GlobalSettings.AddAsync(entry);
                    await WorkingSession.Current.DbContext.SaveChangesAsync();
                }

                if (!encryptionId2.HasValue)
                {
                    encryptionId2 = new Random().Next(1000) + 1;
                    entry = new GlobalSetting()
                    {
                        SettingName = ConfigKey_encryptionId2,
                        SettingValue = encryptionId2.ToString()
                    };
                    await WorkingSession.Current.DbContext.GlobalSettings.AddAsync(entry);
                    await WorkingSession.Current.DbContext.SaveChangesAsync();
                }

                // A new installation GUID is generated only on first use. After that the stored
                // value keeps the code stable across restarts on the same machine.
                if (string.IsNullOrWhiteSpace(installationId))
                {
                    installationId = Guid.NewGuid().ToString();
                    entry = new GlobalSetting()
                    {
                        SettingName = ConfigKey_installationId,
                        SettingValue = installationId
                    };
                    await WorkingSession.Current.DbContext.GlobalSettings.AddAsync(entry);
                    await WorkingSession.Current.DbContext.SaveChangesAsync();
                }

                // When no MAC address is returned, a fixed fallback string is used, so the code
                // then depends only on the installation GUID.
                string macAddress = Hardware.GetMACAddress();
                if (string.IsNullOrWhiteSpace(macAddress))
                    macAddress = "1234567890";
                // The text "installationId-mac" is encoded as UTF-16, converted to Base64 and
                // upper-cased. Only A–Z (65–90) and 0–9 (48–57) are kept, so '+', '/' and '=' are
                // dropped.
                List<char> macChars = Convert.ToBase64String(Encoding.Unicode.GetBytes(string.Format("{0}-{1}", installationId, macAddress))).ToUpper()
                    .ToCharArray().Where(c => (c >= 65 && c <= 90) || (c >= 48 && c <= 57)).ToList();

                // The loop below removes 25 characters from the list, so the list is padded with
                // '0' until at least 25 remain.
                while (macChars.Count < 25)
                {
                    macChars.Add('0');
                }

                // The fixed seed makes the generator produce the same index sequence every time.
                // The code is therefore repeatable for the same GUID and MAC.
                Random rnd = new Random(1352);
                string activationCode = "";
                for (int i = 0; i < 25; i++)
                {
                    // A dash goes before positions 5, 10, 15 and 20, giving five groups of five
                    // characters: 25 characters plus 4 dashes, 29 in total, shaped like
                    // XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.
                    if (i > 0 && i % 5 == 0)
                    {
                        activationCode += "-";
                    }

                    // Each draw removes the chosen character, so no list position is used twice.
                    // The next index is taken from the list after that removal.
                    int index = rnd.Next(macChars.Count);
                    activationCode += macChars[index];
                    macChars.RemoveAt(index);
                }
                _AccessCode = activationCode;
            }
            return _AccessCode;
        }

        /// <summary>
        /// Synchronous version of the same derivation; it must stay step-for-step identical to the
        /// async one, or the two could return different codes.
        /// </summary>
        public string GetAccessCode()
        {
            if (_AccessCode == null)
            {
                int? encryptionId1 = null;
                int? encryptionId2 = null;
                string installationId = null;
                GlobalSetting entry;
                entry = WorkingSession.Current.DbContext.GlobalSettings.FirstOrDefault(r => r.SettingName == ConfigKey_encryptionId1);
                if (entry != null)
                {
                    if (int.TryParse(entry?.SettingValue, out int parsedValue))
                        encryptionId1 = parsedValue;
                }
                entry =WorkingSession.Current.DbContext.GlobalSettings.FirstOrDefault(r => r.SettingName == ConfigKey_encryptionId2);
                if (entry != null)
                {
                    if (int.TryParse(entry?.SettingValue, out int parsedValue))
                        encryptionId2 = parsedValue;
                }
                entry = WorkingSession.Current.DbContext.GlobalSettings.FirstOrDefault(r => r.SettingName == ConfigKey_installationId);
                if (entry != null && !string.IsNullOrWhiteSpace(entry.SettingValue))
                {
                    installationId = entry.SettingValue;
                }

                // Same creation rule as the async path: the value is stored as text and saved at
                // once with `SaveChanges`.
                if (!encryptionId1.HasValue)
                {
                    encryptionId1 = new Random().Next(1000) + 1;
                    entry = new GlobalSetting()
                    {
                        SettingName = ConfigKey_encryptionId1,
                        SettingValue = encryptionId1.ToString()
                    };
                    WorkingSession.Current.DbContext.GlobalSettings.Add(entry);
                    WorkingSession.Current.DbContext.SaveChanges();
                }

                if (!encryptionId2.HasValue)
                {
                    encryptionId2 = new Random().Next(1000) + 1;
                    entry = new GlobalSetting()
                    {
                        SettingName = ConfigKey_encryptionId2,
                        SettingValue = encryptionId2.ToString()
                    };
                    WorkingSession.Current.DbContext.GlobalSettings.Add(entry);
                    WorkingSession.Current.DbContext.SaveChanges();
                }

                if (string.IsNullOrWhiteSpace(installationId))
                {
                    installationId = Guid.NewGuid().ToString();
                    entry = new GlobalSetting()
                    {
                        SettingName = ConfigKey_installationId,
                        SettingValue = installationId
                    };
                    WorkingSession.Current.DbContext.GlobalSettings.Add(entry);
                    WorkingSession.Current.DbContext.SaveChanges();
                }

                string macAddress = Hardware.GetMACAddress();
                if (string.IsNullOrWhiteSpace(macAddress))
                    macAddress = "1234567890";
                // The same filtering as the async version; any change here must be mirrored there.
                List<char> macChars = Convert.ToBase64String(Encoding.Unicode.GetBytes(string.Format("{0}-{1}", installationId, macAddress))).ToUpper()
                    .ToCharArray().Where(c => (c >= 65 && c <= 90) || (c >= 48 && c <= 57)).ToList();

                while (macChars.Count < 25)
                {
                    macChars.Add('0');
                }

                // Must use the same seed as the async method, so both pick the same positions.
                Random rnd = new Random(1352);
                string activationCode = "";
                for (int i = 0; i < 25; i++)
                {
                    if (i > 0 && i % 5 == 0)
                    {
                        activationCode += "-";
                    }

                    int index = rnd.Next(macChars.Count);
                    activationCode += macChars[index];
                    macChars.RemoveAt(index);
                }
                _AccessCode = activationCode;
            }
            // Later calls return the cached code without touching the database or the hardware.
            return _AccessCode;
        }
    }
}
