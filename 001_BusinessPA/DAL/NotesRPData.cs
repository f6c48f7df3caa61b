/*
 * Carries the data for the notes report. That means the company, the evaluation and its groups,
 * the given notes, the denied and allowed factors, the id, code and name of one user, and the note
 * lines. It also holds RepLib detail lines and feedback lines for the report.
 */
using System;
using System.Collections.Generic;

namespace BusinessPA.DAL
{
    /// <summary>
    /// Dados do relatório de notas de uma avaliação, de todos os avaliadores ou de um só.
    /// </summary>
    public class NotesRPData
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

        public RepLib.DiscRPLineDataCR[] DetailLines;
        public DiscRPFBLine[] Feedbacks { get; set; }

        /// <summary>
        /// Lines starts as an empty list, so rows can be added straight away; the setter may
        /// replace it.
        /// </summary>
        private List<NoteLineData> m_Lines = new List<NoteLineData>();
        public List<NoteLineData> Lines
        {
            get { return m_Lines; }
            set { m_Lines = value; }
        }
    }
}
