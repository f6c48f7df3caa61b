/*
 * Flat report row that pairs an evaluator's note with the evaluated person's note on one AVF
 * within an evaluation group, along with a discrepancy percentage, comment, date and feedback.
 */
using System;

namespace BusinessPA.DAL
{
	public class DiscRPLineData
	{
		public DiscRPLineData() { }

		public string EvalId { get; set; }
		public string GroupId { get; set; }
		public string GroupName { get; set; }
		public string AVFId { get; set; }
		public string AVFDescription { get; set; }
		public float? EvaluatorNT { get; set; }
		/// <summary>
		/// Each float? value has an object-typed companion with a CR suffix; nothing in this class
		/// links the two, so each one is set on its own.
		/// </summary>
		public object EvaluatorNTCR { get; set; }
		public string EvaluatorId { get; set; }
		public string EvaluatorCode { get; set; }
		public string Evaluator { get; set; }
		public float? PercentDisc { get; set; }
		public object PercentDiscCR { get; set; }
		public float? EvaluatedNT { get; set; }
		public object EvaluatedNTCR { get; set; }
		public string EvaluatedId { get; set; }
		public string EvaluatedCode { get; set; }
		public string Evaluated { get; set; }
		public DateTime EvaluationDate { get; set; }
		public string EvaluatorComment { get; set; }
		public int EvaluatorType { get; set; }
		public string Feedback { get; set; }
		public int FeedbackType { get; set; }
	}
}
