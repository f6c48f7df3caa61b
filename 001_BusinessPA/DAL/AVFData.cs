/*
 * Holds one evaluation factor and its phrases (AVFFRS) and exposes them through the
 * IEvaluationFactor aliases SchemaDataId, Name and Frases. Copy builds a new factor whose phrase
 * array is filled with AVFFRData.Copy results. The constructor and the OnDeserialized hook both
 * call MyInitializeThis, so objlock is set whether the object is built or binary-deserialized,
 * because that deserializer skips constructors. The lock guards subscribing and unsubscribing to
 * PropertyChanged, which EvaluatorComment and IsSelected raise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using CLInterfaces.EvaluationObjectModel;

namespace BusinessPA.DAL
{
    [Serializable]
    public class AVFData : INotifyPropertyChanged, IEvaluationFactor
    {
        public AVFData()
        {
            MyInitializeThis();
        }

        /// <summary>
        /// Phrases are copied one by one, so editing the copy's phrases leaves the original
        /// untouched. objlock is shared, so both objects lock the same monitor. Subscribers,
        /// Feedbacks, the NT statistics and IsSelected are not carried over, and the copy builds
        /// its own Frases on first read.
        /// </summary>
        public AVFData Copy()
        {
            return new AVFData
            {
                Id = Id,
                SCHAId = SCHAId,
                Description = Description,
                Meaning = Meaning,
                EvaluatorComment = EvaluatorComment,
                Active = Active,
                ConcurrencyId = ConcurrencyId,
                AVFFRS = AVFFRS.Select(o => o.Copy()).ToArray(),
                objlock = objlock
               
            };
        }

        public string Id { get; set; }
        public string SCHAId { get; set; }
        public string SchemaDataId
        {
            get { return SCHAId; }
        }
        public string Description { get; set; }
        public string Name
        {
            get { return Description; }
        }
        public string Meaning { get; set; }
        public bool? Active { get; set; }
        public int ConcurrencyId { get; set; }
        private AVFFRData[] m_AVFFRS { get; set; }
        /// <summary>
        /// A null backing array is replaced by a stored empty array, so callers and Copy's Select
        /// never see null.
        /// </summary>
        public AVFFRData[] AVFFRS
        {
            get
            {
                if (m_AVFFRS == null)
                {
                    m_AVFFRS = new AVFFRData[0];
                }
                return m_AVFFRS;
            }
            set { m_AVFFRS = value; }

        }

        [NonSerialized, XmlIgnore]
        private ReadOnlyCollection<IEvaluationFactorFrase> m_Frases;

        /// <summary>
        /// The wrapper is built from the array present at first read and then cached, so a later
        /// assignment to AVFFRS does not reach Frases. AsReadOnly wraps rather than copies, so the
        /// phrases inside that array stay shared with AVFFRS.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyCollection<IEvaluationFactorFrase> Frases
        {
            get
            {
                if (m_Frases == null)
                    m_Frases = Array.AsReadOnly<IEvaluationFactorFrase>(AVFFRS);
                return m_Frases;
            }
        }
        private string m_EvaluatorComment;
        #region Properties que não pertencem a Banco de Dados

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged, unlike
        /// IsSelected.
        /// </summary>
        public string EvaluatorComment
        {
            get { return m_EvaluatorComment; }
            set
            {
                m_EvaluatorComment = value;
                OnPropertyChanged("EvaluatorComment");
                
            }
        }
        /// <summary>
        /// These public fields are marked NonSerialized, so they come back null after binary
        /// deserialization.
        /// </summary>
        [NonSerialized]
        public DiscRPFBLine[] Feedbacks;
        [NonSerialized]
        public float? AverageNT;
        [NonSerialized]
        public float? MaxNT;
        [NonSerialized]
        public float? MinNT;

        [NonSerialized]
        private bool m_IsSelected;
        /// <summary>
        /// Raises PropertyChanged only when the value actually flips.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return m_IsSelected;
            }
            set
            {
                if (m_IsSelected != value)
                {
                    m_IsSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }
        #endregion

        [OnDeserialized]
        void OnDesserialized(StreamingContext context)
        {
            MyInitializeThis();
        }

        private void MyInitializeThis()
        {
            objlock = new object();    
        }

        private object objlock;

        [field: NonSerialized]
        private PropertyChangedEventHandler PropertyChangedHandlers;

        /// <summary>
        /// Custom accessors serialize add and remove under objlock. The handler field is
        /// NonSerialized, so subscribers are dropped when the object is serialized.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                lock (objlock)
                {
                    PropertyChangedHandlers += value;
                }
            }
            remove
            {
                lock (objlock)
                {
                    PropertyChangedHandlers -= value;
                }
            }
        }

        private void OnPropertyChanged(string PropertyName)
        {
            // The delegate is read into a local first, so a remove between the null check and the
            // call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChangedHandlers;
            if (handler != null) handler(this, new PropertyChangedEventArgs(PropertyName));
        }
    }
}
