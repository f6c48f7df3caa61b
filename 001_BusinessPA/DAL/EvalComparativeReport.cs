/*
 * Data for a chart that compares one user's AVF notes across several evaluations. The user,
 * company, AVF, evaluation id and denied AVF members are serialized, while the Values and
 * AllowedAVFs lists are marked NonSerialized. Each EvalComparisonValue is one point: an NT note
 * and an AVGPrincNT value for one AVF in one evaluation.
 */
using System;
using System.Collections.Generic;

namespace BusinessPA.DAL
{
    [Serializable]
    public class EvalComparisonChartData
    {
        public string UserCode { get; set; }
        public string UserName { get; set; }
        public string UserId { get; set; }
        public CompanyInfoData CompanyInfo { get; set; }
        public List<AVFData> AVFs { get; set; }
        public List<string> EvalIds { get; set; }
        public List<DeniedAVFData> DeniedAvfs { get; set; }
        /// <summary>
        /// After deserialization, this field and AllowedAVFs are null rather than empty lists,
        /// because formatter-created objects skip field initializers.
        /// </summary>
        [NonSerialized]
        public List<EvalComparisonValue> Values = new List<EvalComparisonValue>();
        [NonSerialized]
        public List<AVFData> AllowedAVFs = new List<AVFData>();
    }

	[Serializable]
	public class EvalComparisonValue
	{
		public string EvalTitle { get; set; }
		public string EvalId { get; set; }
		public DateTime EvalRefStartDate { get; set; }
		public string EvaluatedId { get; set; }
		public string EvaluatedCode { get; set; }
		public string EvaluatedName { get; set; }
		public string AVFId { get; set; }
		public string AVFDescription { get; set; }
		public float? NT { get; set; }
		public float? AVGPrincNT { get; set; }
	}
}
