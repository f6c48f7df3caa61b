/*
 * Flat report row with one get/set property per column and no logic of its own. Each score is held
 * twice, in object and double form, and each feedback text has a separate count.
 */
using System;
using System.Windows;

namespace RepLib
{
    public class DiscRPLineDataCR
    {
        public string EvalId { get; set; }
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public string AVFId { get; set; }
        public string AVFDescription { get; set; }
        /// <summary>
        /// The object-typed CR property can hold a value that is not a number, such as null, while
        /// the double Num property defaults to 0; nothing here keeps the two in step.
        /// </summary>
        public object EvaluatorNTCR { get; set; }
        public double EvaluatorNTNum { get; set; }
        public string EvaluatorId { get; set; }
        public string EvaluatorCode { get; set; }
        public string Evaluator { get; set; }
        public object PercentDiscCR { get; set; }
        public double PercentDiscNum { get; set; }
        public object EvaluatedNTCR { get; set; }
        public double EvaluatedNTNum { get; set; }
        public string EvaluatedId { get; set; }
        public string EvaluatedCode { get; set; }
        public string Evaluated { get; set; }
        /// <summary>
        /// An unset EvaluationDate is DateTime.MinValue, not null.
        /// </summary>
        public DateTime EvaluationDate { get; set; }
        public string EvaluatorComment { get; set; }
        public int EvaluatorType { get; set; }
        /// <summary>
        /// Counts are plain properties, not derived from the strings, so they are set separately.
        /// </summary>
        public string Feedbacks { get; set; }
        public int FeedbacksCount { get; set; }
        public string FeedbacksGP { get; set; }
        public int FeedbacksGPCount { get; set; }
        public string FeedbacksOrg { get; set; }
        public int FeedbacksOrgCount { get; set; }
        public string DiscFeedbacks { get; set; }
        public int DiscFeedbacksCount { get; set; }
    }
}
