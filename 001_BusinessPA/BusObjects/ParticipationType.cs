namespace BusinessPA.BusObjects
{
    /// <summary>
    /// Papel de quem dá uma nota ou tem uma tarefa de avaliação, com os valores de AVFFRNTUseData.EvaluatorType:
    /// avaliador principal, avaliador auxiliar, autoavaliação.
    /// </summary>
    public static class ParticipationType
    {
        /// <summary>
        /// These numbers must stay equal to the matching EvaluatorType values, so change both
        /// together.
        /// </summary>
        public const int Responsavel = 0;
        public const int Auxiliar = 1;
        public const int Normal = 2;
    }
}
