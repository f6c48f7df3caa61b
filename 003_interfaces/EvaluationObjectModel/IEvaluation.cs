/*
 * Defines a read-only object model for an evaluation: a context bundles the evaluation with its
 * groups, factors and participation scores, and an evaluation points to its schema. Factors hold
 * phrases and phrases hold score options, and each child repeats its parent's id
 * (EvaluationFactorId, EvaluationFactorFraseId), so items from a flat list can be joined back to
 * their parent. Every member is a getter, so consumers read through these interfaces and cannot
 * write.
 */
using System;
using System.Collections.ObjectModel;

namespace CLInterfaces.EvaluationObjectModel
{
    public interface IEvaluationContext
    {
        IEvaluation Evaluation
        {
            get;
        }
        ReadOnlyCollection<IEvaluationGroup> EvaluationGroups
        {
            get;
        }
        ReadOnlyCollection<IEvaluationFactor> EvaluationFactors
        {
            get;
        }
        /// <summary>
        /// Scores for the whole context, in contrast to IParticipation.Scores, which belong to one
        /// participation.
        /// </summary>
        ReadOnlyCollection<IParticipationScore> ParticipationScores
        {
            get;
        }
    }

    public interface IEvaluation
    {
        ISchemaData Schema
        {
            get;
        }
        bool AllowSelfEvaluation
        {
            get;
        }
        string Description
        {
            get;
        }
        /// <summary>
        /// Each of the four dates is nullable, so callers check HasValue before comparing them.
        /// </summary>
        DateTime? EndDate
        {
            get;
        }
        DateTime? RefEndDate
        {
            get;
        }
        string Id
        {
            get;
        }
        DateTime? StartDate
        {
            get;
        }
        DateTime? RefStartDate
        {
            get;
        }
        bool EvaluatorReports
        {
            get;
        }
        bool Suspended
        {
            get;
        }
        DateTime? CreationDate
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
        string Title
        {
            get;
        }
    }

    public interface IEvaluationFactor
    {
        string Id
        {
            get;
        }
        string SchemaDataId
        {
            get;
        }
        string Name
        {
            get;
        }
        ReadOnlyCollection<IEvaluationFactorFrase> Frases
        {
            get;
        }
    }

    public interface IEvaluationFactorFrase
    {
        string Id
        {
            get;
        }
        string EvaluationFactorId
        {
            get;
        }
        string Frase
        {
            get;
        }
        bool HideUniqueNoteValue
        {
            get;
        }
        ReadOnlyCollection<IFraseScoreOption> ScoreOptions
        {
            get;
        }
    }

    public interface IFraseScoreOption
    {
        string Id
        {
            get;
        }
        string EvaluationFactorFraseId
        {
            get;
        }
        /// <summary>
        /// A plain float, unlike the nullable IParticipationScore.Score; a participation score
        /// refers to one of these by FraseScoreOptionId.
        /// </summary>
        float Score
        {
            get;
        }
    }
}
