using DevExpress.Mvvm.Native;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Rocks.BL;
using Rocks.DL;
using Rocks.DL.Entities;
using Rocks.DTS.Models;
using Rocks.Exceptions;
using System.Data.Common;
using System.Windows;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace Rocks.DTS
{
    partial class ExcelExportImport : IExportImport
    {
        private enum DataTypes
        {
            Regione,
            CodiceRegionale,
            Denominazione,
            Bozza,
            Punteggio,
            DataCompilazione,
            Comune,
            CoordinateN,
            coordinateE,
            SistemaRifCoordinate,
            ProprietaSito,
            TipoSoggetto,
            RuoloSoggetto,
            FonteFinanziamento,
            TipologiaAttivitaSemp,
            TipologiaAttivitaComp,
            DataAggiornamentoIdent,
            NoteIdentificativa,
            Mise,
            StatoProcedurale,
            AppartenenzaSIN,
            AppartenenzaSIR,
            SitoOrfano,
            DataAggiornamentoAmmin,
            NoteAmministrativa,
            SuperficieContaminazione,
            EventoInquinante,
            UsoEffettivoSuolo,
            AccessibilitaSito,
            PotenzialeRecuperoSito,
            NoteCaratteristicheSito,
            RilascioInquinanti,
            MatriceContaminante,
            AltraMatrice,
            ComplessitaContaminazione,
            ClassiContaminantiTerreni,
            ContaminantiTerreni,
            ClassiContaminantiAcque,
            ContaminantiAcque,
            NoteCaratteristichePotenziale,
            DataAccertamentoMatriceSuolo,
            DataAccertamentoMatriceAcqua,
            DataAccertamentoMaterialiRiporto,
            SoggiacenzaFalda,
            PresenzaImpermeabili,
            UsoRisorsaIdrica,
            DistanzaPozziSorgenti,
            NoteBersaglioFalda,
            DistanzaMare,
            DistanzaCentroAbitato,
            DistanzaAreeProtette,
            NoteAltriBersagli,
            SitoDissestoIdrogeologico,
            DiffusioneContaminazione,
            CriticitaAggiuntive,
            NoteAltreCriticita,
            NUM_TYPES
        }
    }
}
