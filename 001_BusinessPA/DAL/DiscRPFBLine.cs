/*
 * Flat row that carries one feedback text (FB) for an evaluated person, keyed by evaluation,
 * evaluation group, participation and AVF name.
 */
namespace BusinessPA.DAL
{
    public class DiscRPFBLine
    {
        public DiscRPFBLine() { }

        public string EvalId { get; set; }
        public string EvalGroupId { get; set; }
        public string EvalGroupName { get; set; }
        public string ParticipationId { get; set; }
        public string EvaluatedId { get; set; }
        public string EvaluatedCode { get; set; }
        public string EvaluatedName { get; set; }
        public string AVFName { get; set; }
        public string FB { get; set; }
    }
}
