/*
 * Flat row of warning details: the evaluation group, evaluator and evaluated person, each by Id
 * and name and the people also by code, plus a factor, a task text and an integer evaluator type.
 */
namespace BusinessPA.DAL
{
  public class WarningLineData
  {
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
    public string Task { get; set; }
    public int EvaluatorType { get; set; }
  }
}
