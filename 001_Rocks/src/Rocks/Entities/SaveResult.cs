using System.Linq;
using Rocks.DL.Entities;

namespace Rocks.Entities
{
    /// <summary>
    /// Oggetto usato per identificare il risultato del salvataggio di un compilato
    /// </summary>
    public class SaveResult
    {
        /// <summary>
        /// Elenco degli errori rilevati
        /// </summary>
        public WarningErrorData.WarningErrorDataInfo[]? Errors { get; set; }
        /// <summary>
        /// Check is Ok
        /// </summary>
        public bool IsOk { get; set; }
        
        /// <summary>
        /// Verifica se ci sono degli errori
        /// </summary>
        public bool IsErrors
        {
            get
            {
                // Null Errors counts as no errors. Errors can also hold warning and missing
                // entries, so this filters by IsError.
                return this.Errors?.Any(r => r.IsError) ?? false;
            }
        }
        /// <summary>
        /// Verifica se nel risultato erano presenti warnings
        /// </summary>
        public bool IsDrafts
        {
            get
            {
                // "Drafts" here means entries flagged IsWarning.
                return this.Errors?.Any(r => r.IsWarning) ?? false;
            }
        }

        /// <summary>
        /// Verifica se sono presenti errori nella sezione
        /// </summary>
        public bool GetIsErrors(int section)
        {
            return this.GetItems(true, false, section: section).Any();
        }
        /// <summary>
        /// Verifica se sono presenti errori nel campo
        /// </summary>
        public bool GetIsErrors(CampoTypes field)
        {
            return this.GetItems(true, false, field: field).Any();
        }
        /// <summary>
        /// Verifica se sono presenti bozze nella sezione
        /// </summary>
        public bool GetIsDrafts(int section)
        {
            return this.GetItems(false, true, section: section).Any();
        }
        /// <summary>
        /// Verfica se sono presenti mancanti nella sezione
        /// </summary>
        public bool GetIsMissings(int section)
        {
            // This needs the overload with includeMissing, because the shorter overload always
            // passes false for it.
            return this.GetItems(false, false, true, section: section).Any();
        }
        /// <summary>
        /// Verifica se sono presenti bozze nel campo
        /// </summary>
        public bool GetIsDrafts(CampoTypes field)
        {
            return this.GetItems(false, true, field: field).Any();
        }
        /// <summary>
        /// Verfica se sono presenti mancanti nel campo
        /// </summary>
        public bool GetIsMissing(CampoTypes field)
        {
            return this.GetItems(false, false, true, field: field).Any();
        }
        /// <summary>
        /// Estrae la lista degli errori attività
        /// </summary>
        public string? GetErrors(string newline)
        {
            // The private overload is called with both filters null, which means every error
            // entry.
            return this.GetErrors(newline, null, null);
        }
        /// <summary>
        /// Estrae la lista degli errori per la sezione indicata
        /// </summary>
        public string? GetErrors(string newline, int section)
        {
            return this.GetErrors(newline, section, null);
        }
        /// <summary>
        /// Estrae la lista degli warnings per la sezione indicata
        /// </summary>
        public string? GetDrafts(string newline, int section)
        {
            return this.GetDrafts(newline, section, null);
        }
        /// <summary>
        /// Estrae la lista degli errori per il campo indicato
        /// </summary>
        public string? GetErrors(string newline, CampoTypes field)
        {
            return this.GetErrors(newline, null, field);
        }
        /// <summary>
        /// Estrae la lista degli errori nella sezione o nel campo indicati
        /// E' possibile solo specificare la sezione o il campo (o nessuno dei due), non entrambi
        /// </summary>
        string? GetErrors(string newline, int? section = null, CampoTypes? field = null)
        {
            // Null or empty Errors gives null here, while GetDrafts and GetMissings return an
            // empty string in the same case.
            if (this.Errors == null || this.Errors.Length == 0)
                return null;
            // Each entry has one Messages list shared by all its flags. An entry that is both
            // error and warning therefore also contributes its warning text here.
            var retVal = this.GetItems(true, false, section: section, field: field).SelectMany(r => r.Messages).ToArray();
            // When no messages match, the result is an empty string, not null.
            return string.Join(newline, retVal);
        }
        /// <summary>
        /// Estrae la lista degli warnings nella sezione o nel campo indicati
        /// E' possibile solo specificare la sezione o il campo (o nessuno dei due), non entrambi
        /// </summary>
        string? GetDrafts(string newline, int? section = null, CampoTypes? field = null)
        {
            var retVal = (this.GetItems(false, true, section: section, field: field)).SelectMany(r => r.Messages).ToArray();
            return string.Join(newline, retVal);
        }
        /// <summary>
        /// Estrae la lista degli missings nella sezione o nel campo indicati
        /// E' possibile solo specificare la sezione o il campo (o nessuno dei due), non entrambi
        /// </summary>
        string? GetMissings(string newline, int? section = null, CampoTypes? field = null)
        {
            var retVal = this.GetItems(false, false, true, section: section, field: field).SelectMany(r => r.Messages).ToArray();
            return string.Join(newline, retVal);
        }
        public string? GetDrafts(string newline, CampoTypes field)
        {
            return this.GetDrafts(newline, null, field);
        }
        public string? GetMissings(string newline, CampoTypes field)
        {
            return this.GetMissings(newline, null, field);
        }
        /// <summary>
        /// Recupera gli item
        /// </summary>
        private WarningErrorData.WarningErrorDataInfo[] GetItems(
                bool includeError,
                bool includeDraft,
                int? section = null, 
                CampoTypes? field = null)
        {
            // includeMissing is always false here, so missing entries need the longer overload.
            return GetItems(includeError, includeDraft, false, section, field);
        }
        /// <summary>
        /// Recupera gli item
        /// </summary>
        private WarningErrorData.WarningErrorDataInfo[] GetItems(
                bool includeError,
                bool includeDraft,
                bool includeMissing,
                int? section = null,
                CampoTypes? field = null)
        {
            // The result is an empty array, never null, so callers can chain Any() directly.
            if (this.Errors == null || this.Errors.Length == 0)
                return new WarningErrorData.WarningErrorDataInfo[0];
            // The flags are ORed, so an entry qualifies if any requested flag is set. The section
            // and field filters are ANDed, and null means no filter. If both are given, only
            // entries matching both are returned.
            return this.Errors.Where(r => (includeDraft && r.IsWarning) || 
                                            (includeError && r.IsError) ||
                                            (includeMissing && r.IsMissing))
                                  .Where(r => section == null || r.CampoInfo.Sezione == section.Value)
                                  .Where(r => field == null || r.CampoType == field.Value)
                                  .ToArray();
        }

    }
}
