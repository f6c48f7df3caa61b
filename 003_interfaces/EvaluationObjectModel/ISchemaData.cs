/*
 * Declares the read-only schema an evaluation is built on: its identity, version, authorship,
 * limits and factor list.
 */
using System;
using System.Collections.ObjectModel;

namespace CLInterfaces.EvaluationObjectModel
{
    /// <summary>
    /// Propriedades de um Schema de uma avaliação, incluindo os fatores de avaliação<br />
    /// (somente para leitura; não há métodos para escrita)
    /// </summary>
    public interface ISchemaData
    {
        string Id
        {
            get;
        }
        string Name
        {
            get;
        }
        int Version
        {
            get;
        }
        int Subversion
        {
            get;
        }
        int SchemaType
        {
            get;
        }
        string Creator
        {
            get;
        }
        string CreatorCode
        {
            get;
        }
        string CreatorEntityName
        {
            get;
        }
        DateTime? CreationDate
        {
            get;
        }
        DateTime? LastEditionDate
        {
            get;
        }
        string LastEditor
        {
            get;
        }
        string LastEditorCode
        {
            get;
        }
        bool RegistrationRequired
        {
            get;
        }
        /// <summary>
        /// EvaluationsLimit, ParticipationsPerEvaluation and MainEvaluatorsLimit are plain ints
        /// that the interface only reports and cannot enforce.
        /// </summary>
        int EvaluationsLimit
        {
            get;
        }
        int ParticipationsPerEvaluation
        {
            get;
        }
        int MainEvaluatorsLimit
        {
            get;
        }
        /// <summary>
        /// Each IEvaluationFactor carries a SchemaDataId, which links a factor in this list back to
        /// its schema.
        /// </summary>
        ReadOnlyCollection<IEvaluationFactor> EvaluationFactors
        {
            get;
        }
    }
}
