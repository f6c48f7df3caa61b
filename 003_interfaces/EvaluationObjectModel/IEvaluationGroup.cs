/*
 * Models groups of participants and the scores they give and receive. A group names its evaluation
 * and parent group by id and lists its factors and participations, and each participation lists
 * its scores. An IParticipationScore ties together group, participation, factor, phrase, score
 * option, evaluator and evaluated by id, and also carries their codes and names.
 */
using System;
using System.Collections.ObjectModel;

namespace CLInterfaces.EvaluationObjectModel
{
    public interface IEvaluationGroup
    {
        string Id
        {
            get;
        }
        string EvaluationId
        {
            get;
        }
        /// <summary>
        /// The string id of another group, so groups can be nested.
        /// </summary>
        string ParentGroupId
        {
            get;
        }
        string Title
        {
            get;
        }
        bool AllowAutoeval
        {
            get;
        }
        ReadOnlyCollection<IEvaluationFactor> EvaluationFactors
        {
            get;
        }
        ReadOnlyCollection<IParticipation> Participations
        {
            get;
        }
    }

    public interface IParticipation
    {
        string Id
        {
            get;
        }
        string EvaluationGroupId
        {
            get;
        }
        string NonUserParticipantId
        {
            get;
        }
        string UserParticipantId
        {
            get;
        }
        string CustomerCode
        {
            get;
        }
        string ParticipantName
        {
            get;
        }
        /// <summary>
        /// A flag of the same name also exists on IEvaluationGroup.
        /// </summary>
        bool AllowAutoeval
        {
            get;
        }
        /// <summary>
        /// IsEvaluator, IsEvaluated and IsAuxiliaryEvaluator are independent flags, so one
        /// participation can hold several roles at once.
        /// </summary>
        bool IsEvaluator
        {
            get;
        }
        bool IsEvaluated
        {
            get;
        }
        bool IsAuxiliaryEvaluator
        {
            get;
        }
        ReadOnlyCollection<IParticipationScore> Scores
        {
            get;
        }
    }

    public interface IParticipationScore
    {
        string Id
        {
            get;
        }
        string EvaluationGroupId
        {
            get;
        }
        string ParticipationId
        {
            get;
        }
        string EvaluationFactorId
        {
            get;
        }
        string EvaluationFactorFraseId
        {
            get;
        }
        string FraseScoreOptionId
        {
            get;
        }
        string EvaluatorId
        {
            get;
        }
        string EvaluatorCode
        {
            get;
        }
        string EvaluatorName
        {
            get;
        }
        string EvaluatorComment
        {
            get;
        }
        string EvaluatedId
        {
            get;
        }
        string EvaluatedCode
        {
            get;
        }
        string EvaluatedName
        {
            get;
        }
        DateTime EvaluationDate
        {
            get;
        }
        /// <summary>
        /// Nullable, so a score record can exist without a value, and averages built from these
        /// must handle null.
        /// </summary>
        float? Score
        {
            get;
        }
        int EvaluatorType
        {
            get;
        }
    }
}
