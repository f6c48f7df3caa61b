/*
 * Holds one score option of a phrase: NT is the score and AVFFRID links it to its phrase.
 * IFraseScoreOption reads both through the aliases Score and EvaluationFactorFraseId. Copy
 * duplicates all five members as a flat value copy.
 */
using System;
using CLInterfaces.EvaluationObjectModel;

namespace BusinessPA.DAL
{
    [Serializable]
    public class AVFFRNTData : IFraseScoreOption
    {
        public AVFFRNTData Copy()
        {
            return new AVFFRNTData
            {
                Id = Id,
                AVFFRID = AVFFRID,
                NT = NT,
                Order = Order,
                ConcurrencyId = ConcurrencyId
            };
        }

        public string Id { get; set; }
        public string AVFFRID;
        public float NT;
        public short Order;

        public int ConcurrencyId;
        #region IFraseScoreOption Members
        public string EvaluationFactorFraseId
        {
            get { return AVFFRID; }
        }
        /// <summary>
        /// Returns NT unchanged, for example 7.5f gives 7.5f.
        /// </summary>
        public float Score
        {
            get { return NT; }
        }
        #endregion
    }
}
