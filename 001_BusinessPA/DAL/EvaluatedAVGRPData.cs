/*
 * Carries everything the evaluated-averages report needs. That means the company, the evaluation
 * and its groups, the given notes, the denied and allowed factors, the id, code and name of one
 * evaluated user, and the report lines.
 */
using System;
using System.Collections.Generic;

namespace BusinessPA.DAL
{
    /// <summary>
    /// Dados do relatório de médias dos avaliados.
    /// </summary>
    public class EvaluatedAVGRPData
    {
        public bool HasWarnings { get; set; }
        public CompanyInfoData CompanyInfo { get; set; }
        public EVALData Eval { get; set; }
        public EvalGroupData[] EvalgroupsData;
        public AVFFRNTUseData[] Notas;
        public DeniedAVFData[] DeniedAvfs;
        public AVFData[] AllowedAVFs { get; set; }

        public string UserId { get; set; }
        public string UserCode { get; set; }
        public string UserName { get; set; }

        /// <summary>
        /// Lines starts as an empty list, so rows can be added without creating it; the setter may
        /// replace it.
        /// </summary>
        private List<EvaluatedAVGLineData> m_Lines = new List<EvaluatedAVGLineData>();
        public List<EvaluatedAVGLineData> Lines
        {
            get { return m_Lines; }
            set { m_Lines = value; }
        }
    }
}
