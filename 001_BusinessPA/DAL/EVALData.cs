/*
 * Serializable evaluation record exposed through IEvaluation. It holds identity and title,
 * evaluation and reference period dates, creation and last-edit fields, flags, the attached schema
 * and the denied AVFs. After deserialization, the OnDeserialized hook converts each date that has
 * a value to local time, and null dates stay null. Selection state is not serialized.
 */
using System;
using CLInterfaces.EvaluationObjectModel;
using System.Runtime.Serialization;

namespace BusinessPA.DAL
{
    [Serializable]
    public class EVALData :IEvaluation
    {
        public int ConcurrencyId;
        public string SCHAId;
        /// <summary>
        /// Excluded from serialization. A deserialized instance reads false here because
        /// formatter-created objects skip field initializers.
        /// </summary>
        [NonSerialized]
		private bool m_IsSelected = false;

		/// <summary>
		/// Defaults to true on newly constructed instances.
		/// </summary>
		public bool AllowSelfEvaluation { get { return m_AllowSelfEvaluation; } set { m_AllowSelfEvaluation = value; } } bool m_AllowSelfEvaluation = true;
        public string Description { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? RefEndDate { get; set; }
        public string Id { get; set; }

		/// <summary>
		/// Explicit interface member that returns the public SchemaData field as ISchemaData,
		/// including a null field as is.
		/// </summary>
		ISchemaData IEvaluation.Schema
		{
			get { return SchemaData; }
		}

        public DateTime? StartDate { get; set; }
        public DateTime? RefStartDate { get; set; }
        public bool AutomaticUpdateSCHAData { get; set; }
        public SCHAData SchemaData;
        public bool LiberateEvaluatorReports { get; set; }
		/// <summary>
		/// Read-only alias of LiberateEvaluatorReports.
		/// </summary>
		public bool EvaluatorReports { get { return LiberateEvaluatorReports; } }
        public bool Suspended { get; set; }


		/// <summary>
		/// Starts as an empty array rather than null, so it can be enumerated before anything is
		/// assigned.
		/// </summary>
		public DeniedAVFData[] DeniedAVFs = new DeniedAVFData[0];

		public DateTime? CreationDate { get; set; }
		public string CreatorId { get; set; }
	    public string Creator { get; set; }
		public string CreatorCode { get; set; }
        public DateTime? LastEditionDate { get; set; }
        public string LastEditor { get; set; }
		public string LastEditorCode { get; set; }

		public string Title { get; set; }

        public bool IsSelected { get { return m_IsSelected; } set { m_IsSelected = value; } }

        /// <summary>
        /// Runs after the formatter has restored all fields. ToLocalTime leaves a value whose Kind
        /// is Local unchanged and shifts Utc or Unspecified values by the local offset. For
        /// example, 12:00 Unspecified in a UTC+2 zone becomes 14:00.
        /// </summary>
        [OnDeserialized]
        private void OnDesserialized(StreamingContext context)
        {
            if (this.CreationDate.HasValue)
            {
                this.CreationDate = this.CreationDate.Value.ToLocalTime();
            }

            if (this.LastEditionDate.HasValue)
            {
                this.LastEditionDate = this.LastEditionDate.Value.ToLocalTime();
            }

            if (this.StartDate.HasValue)
            {
                this.StartDate = this.StartDate.Value.ToLocalTime();
            }

            if (this.RefStartDate.HasValue)
            {
                this.RefStartDate = this.RefStartDate.Value.ToLocalTime();
            }

            if (this.EndDate.HasValue)
            {
                this.EndDate = this.EndDate.Value.ToLocalTime();
            }

            if (this.RefEndDate.HasValue)
            {
                this.RefEndDate = this.RefEndDate.Value.ToLocalTime();
            }
        }
	}
}
