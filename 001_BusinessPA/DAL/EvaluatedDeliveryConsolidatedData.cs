/*
 * Report line for one evaluated person in an evaluation group. It holds up to three factors side
 * by side, each with its own AvgPrinc and AvgAux values, and any slot may stay null.
 */
namespace BusinessPA.DAL
{
    public class EvaluatedAVGLineData
    {
        public EvaluatedAVGLineData() { }

        public string EvalId { get; set; }
        public string EvalGroupId { get; set; }
        public string GroupName { get; set; }
        public string EvaluatedId { get; set; }
        public string EvaluatedCode { get; set; }
        public string EvaluatedName { get; set; }

        public string Factor1 { get; set; }
        public float? AvgPrinc1 { get; set; }
        public float? AvgAux1 { get; set; }

        public string Factor2 { get; set; }
        public float? AvgPrinc2 { get; set; }
        public float? AvgAux2 { get; set; }

        public string Factor3 { get; set; }
        public float? AvgPrinc3 { get; set; }
        public float? AvgAux3 { get; set; }

        /// <summary>
        /// Plain counters set by whatever fills the line; nothing in this class ties them to the
        /// nullable averages above.
        /// </summary>
        public int PrincEvaluatorValuesInThisLine { get; set; }
        public int AuxEvaluatorValuesInThisLine { get; set; }
    }
}
