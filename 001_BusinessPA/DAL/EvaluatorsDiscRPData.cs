/*
 * Carries the data for the evaluator-discrepancy report. That means the company, the evaluation
 * and its groups, the given notes, the denied and allowed factors, and the discrepancy lines; it
 * holds no single-user fields.
 */
using System;
using System.Collections.Generic;

namespace BusinessPA.DAL
{
    /// <summary>
    /// Dados do relatório de discrepâncias entre avaliadores.
    /// </summary>
    public class EvaluatorsDiscRPData
    {
        public bool HasWarnings { get; set; }
        public CompanyInfoData CompanyInfo { get; set; }
        public EVALData Eval { get; set; }
        public EvalGroupData[] EvalgroupsData;
        public AVFFRNTUseData[] Notas;
        public DeniedAVFData[] DeniedAvfs;
        public AVFData[] AllowedAVFs { get; set; }

        /// <summary>
        /// Lines starts empty, so lines can be added at once; the setter may replace it.
        /// </summary>
        private List<EvaluatorsDiscLineData> m_Lines = new List<EvaluatorsDiscLineData>();
        public List<EvaluatorsDiscLineData> Lines
        {
            get { return m_Lines; }
            set { m_Lines = value; }
        }
    }
}
