/*
 * Chart row for an evaluated person holding one named value per factor within an evaluation group.
 * Value is nullable, so a missing value stays null instead of becoming zero.
 */
namespace BusinessPA.DAL
{
	public class EvaluatedChartAVGValue
	{
		public EvaluatedChartAVGValue() { }

		public string EvalId { get; set; }
		public string EvalGroupId { get; set; }
		public string GroupName { get; set; }
		public string EvaluatedId { get; set; }
		public string EvaluatedCode { get; set; }
		public string EvaluatedName { get; set; }
		public string Factor { get; set; }
		public string ValueName { get; set; }
		public float? Value { get; set; }
		

	}
}
