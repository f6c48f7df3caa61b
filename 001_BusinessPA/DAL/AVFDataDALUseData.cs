/*
 * Holds one evaluator's chosen score option for a phrase of an evaluation factor, together with
 * evaluator and evaluated details, and exposes it through IParticipationScore with read-only
 * properties that return stored fields unchanged. A second plain class carries a per-factor
 * average and nullable min and max flags.
 */
using System;
using CLInterfaces.EvaluationObjectModel;

namespace BusinessPA.DAL
{
    #region AVFFRNTUseData

    [Serializable]
    public class AVFFRNTUseData : IParticipationScore
    {
        /// <summary>
        /// Explicit values keep each member's number fixed even if members are reordered.
        /// </summary>
        public enum EvaluatorTypes { CommitedEvaluator = 0, ThirdPartyEvaluator = 1, OwnerEvaluated = 2 }

        public int ConcurrencyId;

        public string Id { get; set; }
        public string EvalGroupId { get; set; }
        /// <summary>
        /// The interface-facing properties, including Score, have no setter; assign the backing
        /// property (EvalGroupId, AVFId, AVFFRId, AVFFRNTId, NT) and the alias follows.
        /// </summary>
        public string EvaluationGroupId { get { return EvalGroupId; } }
        public string ParticipationId { get; set; }
        public string AVFId { get; set; }
        public string EvaluationFactorId { get { return AVFId; } }
        public string AVFFRId { get; set; }
        public string EvaluationFactorFraseId { get { return AVFFRId; } }
        public string AVFFRNTId { get; set; }
        public string FraseScoreOptionId { get { return AVFFRNTId; } }
        public string EvaluatorId { get; set; }
        public string EvaluatorCode { get; set; }
        public string EvaluatorName { get; set; }
        public string EvaluatorComment { get; set; }
        public string EvaluatedId { get; set; }
        public string EvaluatedCode { get; set; }
        public string EvaluatedName { get; set; }
        public DateTime EvaluationDate { get; set; }
        /// <summary>
        /// A null NT comes through Score as null, so a missing score stays distinct from 0.
        /// </summary>
        public Nullable<float> NT { get; set; }
        public Nullable<float> Score { get { return NT; } }
        public short Order { get; set; }
        public int EvaluatorType { get; set; }
        /// <summary>
        /// Binary serialization skips this field, so a deserialized copy has IsSelected false.
        /// </summary>
        [NonSerialized]
        public bool IsSelected;
    }

    #endregion AVFFRNTUseData

    #region AVFMediaData

    public class AVFMediaData
    {
        public string AVFId;
        public string AVFName;
        /// <summary>
        /// Media is null when no average is set; the flags can also be null, meaning unset rather
        /// than false.
        /// </summary>
        public Nullable<float> Media;
        public Nullable<bool> IsMinMedia;
        public Nullable<bool> IsMaxMedia;
    }

    #endregion AVFMediaData
}
