/*
 * Two flat row shapes for a single note an evaluator gave an evaluated person. NoteLineData and
 * NoteLineDataExp hold the same kinds of data under different property names, such as EvalGroup
 * and GroupName, AVFName and EVFDescription, Note and NT, Comment and EvaluatorComment, and Date
 * and EvaluationDate. Both pair each feedback text (general, GP, Org, Disc) with an int count, and
 * nothing here keeps a text and its count in step.
 */
using System;

namespace BusinessPA.DAL
{
	public class NoteLineData
	{
		public string EvalId { get; set; }
		public string EvalGroupId { get; set; }
		public string EvalGroup { get; set; }
		public string EvaluatorCode { get; set; }
		public string EvaluatorId { get; set; }
		public string Evaluator { get; set; }
		public string EvaluatedId { get; set; }
		public string Evaluated { get; set; }
		public string EvaluatedCode { get; set; }
		public string AVFId { get; set; }
		public string AVFName { get; set; }
		/// <summary>
		/// Non-nullable, so an unset note reads as 0 and cannot be told apart from a real zero.
		/// </summary>
		public float Note { get; set; }
		public string Comment { get; set; }
		public DateTime Date { get; set; }
		public int EvaluatorType { get; set; }
		public string Feedbacks { get; set; }
		public int FeedbacksCount { get; set; }

		public string FeedbacksGP { get; set; }
		public int FeedbacksGPCount { get; set; }

		public string FeedbacksOrg { get; set; }
		public int FeedbacksOrgCount { get; set; }

		public string DiscFeedbacks { get; set; }

        public int DiscFeedbacksCount { get; set; }
        /// <summary>
        /// Only NoteLineData carries an icon byte array; NoteLineDataExp has no matching member.
        /// </summary>
        public byte[] EvaluatorIcon { get; set; }
	}


	/// <summary>
	/// Same data as NoteLineData under renamed properties, without EvaluatorIcon.
	/// </summary>
	public class NoteLineDataExp
	{
		public string EvalId { get; set; }
		public string GroupId { get; set; }
		public string GroupName { get; set; }
		public string EvaluatorCode { get; set; }
		public string EvaluatorId { get; set; }
		public string Evaluator { get; set; }
		public string EvaluatedId { get; set; }
		public string Evaluated { get; set; }
		public string EvaluatedCode { get; set; }
		public string EVFId { get; set; }
		public string EVFDescription { get; set; }
		/// <summary>
		/// Like Note above, this defaults to 0 when it is not set.
		/// </summary>
		public float NT { get; set; }
		public string EvaluatorComment { get; set; }
		public DateTime EvaluationDate { get; set; }
		public int EvaluatorType { get; set; }
		public string Feedbacks { get; set; }
		public int FeedbacksCount { get; set; }

		public string FeedbacksGP { get; set; }
		public int FeedbacksGPCount { get; set; }

		public string FeedbacksOrg { get; set; }
		public int FeedbacksOrgCount { get; set; }

		public string DiscFeedbacks { get; set; }

		/// <summary>
		/// Each count here is independent of its text, so a null or empty feedback string can sit
		/// beside a non-zero count.
		/// </summary>
		public int DiscFeedbacksCount { get; set; }
	}
}
