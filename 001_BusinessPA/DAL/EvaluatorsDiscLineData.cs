/*
 * Report row for one evaluator's note on an AVF of an evaluated person. It sits next to the
 * PercentDiscPrin and PercentDiscAux percentages and the EvaluatorsAVG and AuxEvaluatorsAVG
 * averages.
 */
namespace BusinessPA.DAL
{
	public class EvaluatorsDiscLineData
	{
		public EvaluatorsDiscLineData() { }

		public string EvalId { get; set; }
		public string GroupId { get; set; }
		public string GroupName { get; set; }
		public string AVFId { get; set; }
		public string AVFDescription { get; set; }
		/// <summary>
		/// Unlike the nullable averages and percentages, this is a plain float, so an unset note
		/// reads as 0.
		/// </summary>
		public float EvaluatorNT { get; set; }
		public string EvaluatorId { get; set; }
		public string EvaluatorCode { get; set; }
		public string Evaluator { get; set; }
		public string EvaluatorComment { get; set; }
		public float? PercentDiscPrin { get; set; }
		public float? PercentDiscAux { get; set; }
		public string EvaluatedId { get; set; }
		public string EvaluatedCode { get; set; }
		public string Evaluated { get; set; }
		public int EvaluatorType { get; set; }
		public float? EvaluatorsAVG { get; set; }
		public float? AuxEvaluatorsAVG { get; set; }
		
	}
}
