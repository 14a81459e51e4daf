using Rocks.BL;

namespace Rocks.Report
{
    /// <summary>
    /// Sezioni di colonne della griglia dei siti da riportare nel report, con il tipo di classifica
    /// </summary>
    internal class ColumnsVisibility
    {
        public ColumnsVisibility(RankingTypes rankingType)
        {
            RankingType = rankingType;
        }

        #region Proprietà

        public RankingTypes RankingType { get; }

        public bool SezioneBase { get; set; }
        public bool Sezione1 { get; set; }
        public bool Sezione2 { get; set; }
        public bool Sezione3 { get; set; }
        public bool Sezione4 { get; set; }
        public bool Sezione5 { get; set; }
        public bool Sezione6 { get; set; }
        public bool Sezione7 { get; set; }
        public bool FontiDato { get; set; }

        #endregion
    }
}
