/*
 * Holds one phrase of an evaluation factor with its score options (AVFFRNTS), plus client-side
 * selection and notes. It uses the same pattern as AVFData: a lock object is created by the
 * constructor and after deserialization, and it guards PropertyChanged subscription. ScoreOptions
 * exposes AVFFRNTS read-only under the IEvaluationFactorFrase contract. Copy makes a deep copy of
 * the options and the notes.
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
    public class AVFFRData : INotifyPropertyChanged, IEvaluationFactorFrase
    {
        private object objlock;

        [field: NonSerialized]
        private PropertyChangedEventHandler PropertyChangedHandlers;

        public string AVFId;

        public int Order;
        public int ConcurrencyId;
        public AVFFRNTData[] AVFFRNTS;

        /// <summary>
        /// This field is NonSerialized, so after deserialization it is rebuilt on first read of
        /// ScoreOptions.
        /// </summary>
        [NonSerialized, XmlIgnore]
        private ReadOnlyCollection<IFraseScoreOption> m_ScoreOptions;
        /// <summary>
        /// Unlike AVFData's selection flag, m_IsSelected and m_Notes are not marked NonSerialized,
        /// so they travel with the object.
        /// </summary>
        private bool m_IsSelected;
        private List<BusObjects.AVFFRNTUse> m_Notes;

        /// <summary>
        /// A null AVFFRNTS or Notes stays null in the copy. The copy runs the constructor, so it
        /// gets its own objlock. IsSelected is set before anyone can subscribe, so no event fires.
        /// </summary>
        public AVFFRData Copy()
        {
            return new AVFFRData
            {
                AVFId = AVFId,
                Description = Description,
                HideUniqueNoteValue = HideUniqueNoteValue,
                Id = Id,
                IsSelected = IsSelected,
                AVFFRNTS = AVFFRNTS != null ? AVFFRNTS.Select(o => o.Copy()).ToArray() : null,
                Notes = Notes != null ? Notes.Select(o => o.Clone()).ToList() : null,
                Order = Order
            };
        }
        public AVFFRData()
        {
            MyInitializeThis();
        }

        [OnDeserialized]
        void OnDesserialized(StreamingContext context)
        {
            MyInitializeThis();
        }
        private void MyInitializeThis()
        {
            objlock = new object();
        }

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
            PropertyChangedEventHandler handler = PropertyChangedHandlers;
            if (handler != null) handler(this, new PropertyChangedEventArgs(PropertyName));
        }

        public string Id { get; set; }
        public string EvaluationFactorId
        {
            get { return AVFId; }
        }
        public string Description { get; set; }
        public string Frase {
            get { return Description; }
        }
        public bool HideUniqueNoteValue { get; set; }
        [XmlIgnore]
        public ReadOnlyCollection<IFraseScoreOption> ScoreOptions
        {
            get 
            {
                // A null AVFFRNTS yields an empty list. The result is cached, so a later
                // assignment to AVFFRNTS does not change ScoreOptions.
                if (m_ScoreOptions == null)
                    m_ScoreOptions = Array.AsReadOnly<IFraseScoreOption>(AVFFRNTS ?? new AVFFRNTData[0]);
                return m_ScoreOptions;
            }
        }
        #region Properties do cliente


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
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, including null and the same list.
        /// </summary>
        public List<BusObjects.AVFFRNTUse> Notes
        {
            get
            {
                return m_Notes;
            }
            set
            {
                m_Notes = value;
                OnPropertyChanged("Notes");
            }
        }
        #endregion
    }
}
