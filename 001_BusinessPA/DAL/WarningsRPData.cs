/*
 * Carries the data for the pending-tasks report. That means the company, the evaluation and its
 * groups, the given notes, the denied and allowed factors, the id, code and name of one user, and
 * the warning lines.
 */
using System;
using System.Collections.Generic;

namespace BusinessPA.DAL
{
    /// <summary>
    /// Dados do relatório de tarefas pendentes.
    /// </summary>
    public class WarningsRPData
    {
        public bool HasWarnings { get; set; }
        public CompanyInfoData CompanyInfo { get; set; }
        public EVALData Eval { get; set; }
        public EvalGroupData[] EvalgroupsData;
        /// <summary>
        /// The public field and the Notas property read and write the same array.
        /// </summary>
        public AVFFRNTUseData[] m_Notas;
        public AVFFRNTUseData[] Notas { get { return m_Notas; } set { m_Notas = value; } }
        public DeniedAVFData[] DeniedAvfs;
        public AVFData[] AllowedAVFs { get; set; }

        public string UserId { get; set; }
        public string UserCode { get; set; }
        public string UserName { get; set; }

        /// <summary>
        /// Lines starts as an empty list, so lines can be added at once; the setter may replace it.
        /// </summary>
        private List<WarningLineData> m_Lines = new List<WarningLineData>();
        public List<WarningLineData> Lines
        {
            get { return m_Lines; }
            set { m_Lines = value; }
        }
    }
}
