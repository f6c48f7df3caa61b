/*
 * Chart row for one evaluated person and factor within an evaluation group, with the Autoeval,
 * AvgPrinc and AvgAux values side by side. Each value is nullable, so an absent one stays distinct
 * from zero.
 */
namespace BusinessPA.DAL
{
	public class EvaluatedChartAvgsGroup
	{
		public EvaluatedChartAvgsGroup() { }

		public string EvalId { get; set; }
		public string EvalGroupId { get; set; }
		public string GroupName { get; set; }
		public string EvaluatedId { get; set; }
		public string EvaluatedCode { get; set; }
		public string EvaluatedName { get; set; }
		public string Factor { get; set; }
		public float? Autoeval { get; set; }
		public float? AvgPrinc { get; set; }
		public float? AvgAux { get; set; }

	}
}
