using Rocks.DL.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Rocks.Entities
{
    /// <summary>
    /// Oggetto utilizzato per la gestione dei warning degli errori
    /// </summary>
    public class WarningErrorData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public WarningErrorData()
        {
            // The list starts empty. CheckNewItem creates entries lazily, one per CampoType.
            this.InfoWarningErrorCampi = new List<WarningErrorDataInfo>();
        }

        /// <summary>
        /// Verifica la presenza di almeno un Warning nella sezione indicata
        /// </summary>
        public bool IsWarningBySection(int section)
        {
            // Only entries whose Campo has this Sezione count; an empty list gives false.
            return this.InfoWarningErrorCampi.Where(r => r.CampoInfo.Sezione == section).Any(r=> r.IsWarning);
        }
        /// <summary>
        /// Verifica la presenza di almeno un Missing nella sezione indicata
        /// </summary>
        public bool IsMissingBySection(int section)
        {
            return this.InfoWarningErrorCampi.Where(r => r.CampoInfo.Sezione == section).Any(r => r.IsMissing);
        }
        /// <summary>
        /// Verifica la presenza di almeno un warning Nelle sezione
        /// </summary>
        public bool IsWarning
        {
            get
            {
                // Only sections 1 to 7 are scanned. An entry whose Sezione is outside that range
                // never makes this true, though GetWarnings still returns it.
                for (int i = 1; i <= 7; i++)
                {
                    if (IsWarningBySection(i))
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Verifica la presenza di almeno un missing Nelle sezione
        /// </summary>
        public bool IsMissing
        {
            get
            {
                // The same 1 to 7 range as IsWarning applies here.
                for (int i = 1; i <= 7; i++)
                {
                    if (IsMissingBySection(i))
                        return true;
                }
                return false;
            }
        }


        /// <summary>
        /// Verifica la presenza di almeno un errore nella sezione indicata
        /// </summary>
        public bool IsErrorBySection(int section)
        {
            return this.InfoWarningErrorCampi.Where(r => r.CampoInfo.Sezione == section).Any(r => r.IsError);
        }
        /// <summary>
        /// Verifica la presenza di almeno un errore in tutto il compilato
        /// </summary>
        public bool IsError
        {
            get
            {
                // The same 1 to 7 range applies; GetErrors is not limited by section.
                for (int i = 1; i <= 7; i++)
                {
                    if (IsErrorBySection(i))
                        return true;
                }
                return false;
            }
        }
    
        /// <summary>
        /// Informazioni sugli errori riscontrati
        /// </summary>
        List<WarningErrorDataInfo> InfoWarningErrorCampi { get; set; }

        /// <summary>
        /// Verifica se esiste nello stato il campo richiesto
        /// </summary>
        private async Task CheckNewItem(CampoTypes campoType)
        {
            // At most one entry is kept per CampoType. A duplicate would make this SingleOrDefault
            // and the Single calls in the callers throw.
            var info = this.InfoWarningErrorCampi.SingleOrDefault(r => r.CampoType == campoType);
            // Se non esiste nello stato il record lo creo mediante una copia dello stato iniziale
            if (info == null)
            {
                // The Campo metadata is loaded only the first time a CampoType is seen; later
                // calls reuse the stored entry.
                var campo = await BL.Campo.Get(campoType);
                // All flags start false; the calling Set or Add method applies its own flag right
                // after.
                this.InfoWarningErrorCampi.Add(new WarningErrorDataInfo(campoType, campo, false, false, false));
            }
        }
        /// <summary>
        /// Aggiunge l-informazione al campo indicato
        /// </summary>
        public async Task AddMissingInfoOr(CampoTypes campoType, bool isMissing, string? message = null)
        {
            // CheckNewItem must run first, so that Single below always finds exactly one entry.
            await CheckNewItem(campoType);
            var info = this.InfoWarningErrorCampi.Single(r => r.CampoType == campoType);
            // The flag is OR-accumulated. Once true, a later false cannot clear it, and nothing in
            // this class resets IsMissing.
            info.IsMissing = info.IsMissing | isMissing;
            // A message is added only when this call's flag is true. Messages are trimmed but
            // never deduplicated, and they are never removed.
            if (isMissing && !string.IsNullOrWhiteSpace(message))
                info.AddMessage(message.Trim());
        }
        /// <summary>
        /// Setta l-informazione sul campo indicato
        /// </summary>
        public async Task SetWarningInfo(CampoTypes campoType, bool isWarning, string? message = null)
        {
            await CheckNewItem(campoType);
            var info = this.InfoWarningErrorCampi.Single(r => r.CampoType == campoType);
            // The flag is overwritten, so passing false clears an earlier warning, but that
            // warning's messages stay in Messages.
            info.IsWarning = isWarning;
            if (isWarning && !string.IsNullOrWhiteSpace(message))
                info.AddMessage(message.Trim());
        }
        /// <summary>
        /// Aggiunge l-informazione al campo indicato
        /// </summary>
        public async Task AddWarningInfoOr(CampoTypes campoType, bool isWarning, string? message = null)
        {
            await CheckNewItem(campoType);
            var info = this.InfoWarningErrorCampi.Single(r => r.CampoType == campoType);
            // The flag is OR-accumulated, so a false here keeps an earlier true.
            info.IsWarning = info.IsWarning | isWarning;
            if (isWarning && !string.IsNullOrWhiteSpace(message))
                info.AddMessage(message.Trim());
        }
        /// <summary>
        /// Setta l-informazione sul campo indicato
        /// </summary>
        public async Task SetErrorInfo(CampoTypes campoType, bool isError, string? message = null)
        {
            await CheckNewItem(campoType);
            var info = this.InfoWarningErrorCampi.Single(r => r.CampoType == campoType);
            // The flag is overwritten, so false clears the error, but earlier messages remain.
            info.IsError = isError;
            if (isError && !string.IsNullOrWhiteSpace(message))
                info.AddMessage(message.Trim());
        }
        /// <summary>
        /// Aggiunge l-informazione al campo indicato
        /// </summary>
        public async Task AddErrorInfoOr(CampoTypes campoType, bool isError, string? message = null)
        {
            await CheckNewItem(campoType);
            var info = this.InfoWarningErrorCampi.Single(r => r.CampoType == campoType);
            info.IsError = info.IsError | isError;
            if (isError && !string.IsNullOrWhiteSpace(message))
                info.AddMessage(message.Trim());
        }

        /// <summary>
        /// Recupera l'elenco degli errori
        /// </summary>
        public WarningErrorDataInfo[] GetErrors()
        {
            return this.InfoWarningErrorCampi.Where(r => r.IsError).ToArray();
        }
        /// <summary>
        /// Recupera l'elenco degli warnings
        /// </summary>
        public WarningErrorDataInfo[] GetWarnings()
        {
            return this.InfoWarningErrorCampi.Where(r => r.IsWarning).ToArray();
        }
        /// <summary>
        /// Recupera l'elenco dei missings
        /// </summary>
        public WarningErrorDataInfo[] GetMissings()
        {
            return this.InfoWarningErrorCampi.Where(r => r.IsMissing).ToArray();
        }
        /// <summary>
        /// Recupera l'elenco degli errori e degli warnings
        /// </summary>
        public WarningErrorDataInfo[] GetErrorsAndWarnings()
        {
            // Union dedupes by CampoType through Equals and GetHashCode, so a field that is both
            // error and warning appears once. Errors come first in the result.
            return this.GetErrors().Union(this.GetWarnings()).ToArray();
        }
         /// <summary>
        /// Recupera l'elenco degli errori, degli warnings e dei missings
        /// </summary>
        public WarningErrorDataInfo[] GetErrorsWarningsMissings()
        {
            return this.GetErrors().Union(this.GetWarnings()).Union(this.GetMissings()).ToArray();
        }

        /// <summary>
        /// Oggetto utilizzato per la gestione dei warning dei campi
        /// </summary>
        public class WarningErrorDataInfo : IEquatable<WarningErrorDataInfo>
        {
            /// <summary>
            /// Inizializza l'oggetto con le informazioni di base dello stato
            /// </summary>
            public WarningErrorDataInfo(CampoTypes campoType, Campo campoInfo, bool isWarning, bool isError, bool isMissing)
            {
                this.CampoType = campoType;
                this.CampoInfo = campoInfo;
                this.IsWarning = isWarning;
                this.IsError = isError;
                this.IsMissing = isMissing;
                this.Messages = new List<string>();
            }

            /// <summary>
            /// Campo di riferimento
            /// </summary>
            public CampoTypes CampoType { get; set; }
            /// <summary>
            /// INformazioni sul camo
            /// </summary>
            public Campo CampoInfo { get; set; }
            /// <summary>
            /// Informazione: è un warning
            /// </summary>
            public bool IsWarning { get; set; }
            /// <summary>
            /// Informazione: è un errore
            /// </summary>
            public bool IsError { get; set; }
            /// <summary>
            /// Informazione: è un campo obbligatorio mancante
            /// </summary>
            public bool IsMissing { get; set; }

            /// <summary>
            /// List of errors messages
            /// </summary>
            public List<string> Messages { get; private set; }
            /// <summary>
            /// Aggiunge un messaggio all'elenco dei warning/errori
            /// </summary>
            public void AddMessage(string message)
            {
                this.Messages.Add(message);
            }

            /// <summary>
            /// Equality uses only CampoType and ignores flags and messages. A null other gives
            /// false, because the lifted comparison with null is false.
            /// </summary>
            public bool Equals(WarningErrorDataInfo? other)
            {
                return this.CampoType == other?.CampoType;
            }

            public override int GetHashCode()
            {
                // The hash is the enum's underlying value, which matches Equals comparing
                // CampoType only.
                return (int)this.CampoType;
            }

            public override bool Equals(object? obj)
            {
                // This rejects null and other types before the cast.
                if (!(obj is WarningErrorDataInfo))
                    return false;
                return this.Equals((WarningErrorDataInfo)obj);
            }
        }
    }
}
