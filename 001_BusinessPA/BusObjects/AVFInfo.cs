/*
 * Holds one evaluation factor as a CSLA business object and keeps all loaded copies with the same
 * Id in step. Every instance subscribes to one static, weakly referenced ObjectUpdated event when
 * it is constructed, and again after deserialization. GetAVFInfo loads a record through the data
 * portal into DataPortal_Fetch, then raises the event with the new object as sender. Each other
 * copy whose Id matches but whose ConcurrencyId differs then copies its fields. InitializeFromData
 * loads from a record already in hand and raises nothing.
 */
using System;
using System.ComponentModel;
using Csla;
using Csla.Core;
using Csla.Data;
using Csla.Security;
using Csla.Serialization;
using System.Runtime.Serialization;
using System.Linq;
using Csla.Extensions;
using Csla.WeakEvents;
using System.Data.Common;
using BusinessPA.DAL;
using MineRex;
using System.Windows.Media.Animation;


namespace BusinessPA.BusObjects
{
    /// <summary>
    /// Fatores de avaliação
    /// </summary>
    [Serializable]
    public class AVFInfo : BusinessBase<AVFInfo>
    {
        /// <summary>
        /// Invocation list shared by all instances; the add accessor stores only weak wrappers
        /// here, so subscribing does not keep an instance alive.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;
        protected static event EventHandler<EventArgs> ObjectUpdated
        {
            add
            {
                // The callback given to MakeWeak removes the wrapper from this shared list.
                EventHandler<EventArgs> weakHandler = value.MakeWeak(new UnregisterCallback<EventArgs>(eh => { ObjectUpdatedHandlers -= eh; }));
                if (ObjectUpdatedHandlers == null)
                {
                    ObjectUpdatedHandlers += weakHandler;
                    return;
                }
                // A subscriber already counts as present when a wrapper holds the same method on
                // the same target, so repeated subscription adds nothing; the casts rely on every
                // entry being such a wrapper.
                Delegate[] handlers = ObjectUpdatedHandlers.GetInvocationList();
                for (int i = 0; i < handlers.Count(); i++)
                {
                    IWeakEventHandler<EventArgs> existing = (IWeakEventHandler<EventArgs>)((EventHandler<EventArgs>)handlers.ElementAt(i)).Target;
                    if ((object)existing.TargetHandler == (object)value.Method && existing.OriginalTarget == value.Target)
                        return;
                }
                ObjectUpdatedHandlers += weakHandler;
            }
            remove
            {
                if (ObjectUpdatedHandlers == null)
                    return;
                // The caller passes the raw delegate, not the stored wrapper, so the wrapper is
                // found by method and target; only the first match is removed.
                if (value != null)
                {
                    Delegate[] handlers = ObjectUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < handlers.Count(); i++)
                    {
                        EventHandler<EventArgs> handler = (EventHandler<EventArgs>)handlers.ElementAt(i);
                        IWeakEventHandler<EventArgs> existing = (IWeakEventHandler<EventArgs>)handler.Target;
                        if ((object)existing.TargetHandler == (object)value.Method && existing.OriginalTarget == value.Target)
                        {
                            ObjectUpdatedHandlers -= handler;
                            return;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Handlers compare themselves with the sender, so pass the freshly loaded AVFInfo; does
        /// nothing when no instance has subscribed.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers(sender, e);
        }
        /// <summary>
        /// UI selection flag kept outside CSLA's managed properties and not serialized, so a
        /// serialized copy starts unselected.
        /// </summary>
        [NonSerialized]
        private bool m_IsSelected = false;
        public bool IsSelected
        {
            get
            {
                return m_IsSelected;
            }
            set
            {
                if (m_IsSelected!=value) {m_IsSelected = value; this.OnPropertyChanged("IsSelected");}
            }
        }
            
        #region Business Properties

        /// <summary>
        /// Id, Description, Meaning and ConcurrencyId are set through LoadProperty, so assigning
        /// them skips authorization and rules and does not mark the object dirty.
        /// </summary>
        public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id","Id",""));
        [System.ComponentModel.DataObjectField(true, true)]
        public string Id
        {
            get { return GetProperty<string>(IdProperty);}
            set
            {
                LoadProperty<string>(IdProperty, value);
            }
        }
        public static readonly PropertyInfo<string> DescriptionProperty = RegisterProperty<string>(new PropertyInfo<string>("Description","Descrição",""));
        public string Description
        {
            get { return GetProperty<string>(DescriptionProperty);}
            set
            {
                LoadProperty<string>(DescriptionProperty, value);
            }
        }
        public static readonly PropertyInfo<string> MeaningProperty = RegisterProperty<string>(new PropertyInfo<string>("Meaning","Significado",""));
        public string Meaning
        {
            get { return GetProperty<string>(MeaningProperty);}
            set
            {
                LoadProperty<string>(MeaningProperty, value);
            }
        }
        /// <summary>
        /// Defaults to true. Its setter uses SetProperty, which runs rules and can mark the object
        /// dirty; DataPortal_Fetch loads it with LoadProperty instead.
        /// </summary>
        public static readonly PropertyInfo<bool?> ActiveProperty = RegisterProperty<bool?>(new PropertyInfo<bool?>("Active","Ativo",true));
        public bool? Active
        {
            get { return GetProperty<bool?>(ActiveProperty);}
            set
            {
                SetProperty<bool?>(ActiveProperty, value);
            }
        }
        /// <summary>
        /// Row version from the data layer, 0 until loaded; ObjectUpdatedHandler treats a different
        /// value as a reason to resync.
        /// </summary>
        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId","ConcurrencyId"));
        public int ConcurrencyId
        {
            get { return GetProperty<int>(ConcurrencyIdProperty);}
            set
            {
                LoadProperty<int>(ConcurrencyIdProperty, value);
            }
        }
        #endregion

        #region Constructor

        private AVFInfo()
        {
            MyInitializeThis();
        }
        #endregion
        #region 'Event Handlers

        /// <summary>
        /// Resyncs from another copy, skipping its own raise, other Ids and copies with an equal
        /// ConcurrencyId.
        /// </summary>
        protected void ObjectUpdatedHandler(object sender, EventArgs e)
            {
                try
                {
                    //Check that the event was not raised by this object and if the Ids and Type are correct
                    AVFInfo updObj = sender as AVFInfo;
                    if (updObj != this && updObj.Id == this.Id && updObj.ConcurrencyId != this.ConcurrencyId)
                    {
                        //Store current edit level
                        ISupportUndo tmpobj = this;
                        // All undo levels are cancelled first, discarding pending edits, so a
                        // later CancelEdit cannot restore the stale values; e.g. at EditLevel 2,
                        // two CancelEdit calls reach 0, the fields are copied and marked old, then
                        // two BeginEdit calls snapshot the new values and return to level 2.
                        int editlevel = this.EditLevel;
                        while (this.EditLevel > 0)
                            tmpobj.CancelEdit();
                        //Squash all fields
                        this.Description = updObj.Description;
this.Meaning = updObj.Meaning;
this.Active = updObj.Active;

                        //Update ConcurrenyId
                        this.ConcurrencyId = updObj.ConcurrencyId;

                this.MarkOld();

                        //Reestablish edit status
                        while (editlevel > 0)
                        {
                            tmpobj.BeginEdit();
                            editlevel--;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are reported instead of thrown, so one failing subscriber does not
                    // stop the event reaching the others.
                    Util.ShowEventHandlerError(ex);
                }
            }
        #endregion
        #region Factory Methods

        public static AVFInfo NewAVFInfo()
        {
            return new AVFInfo();
        }
        public static AVFInfo NewAVFInfo(AVFInfoData data)
        {
            AVFInfo obj = new AVFInfo();
            obj.InitializeFromData(data);
            return obj;
        }
        /// <summary>
        /// Property checks are bypassed while copying, and MarkOld afterwards makes the object
        /// count as an existing, unchanged record.
        /// </summary>
        public void InitializeFromData(AVFInfoData data)
        {
            using (BypassPropertyChecks)
            {
                    this.Id=data.Id;
    this.Description=data.Description;
    this.Meaning=data.Meaning;
    this.Active=data.Active;
    this.ConcurrencyId=data.ConcurrencyId;

            }
            this.MarkOld();
        }
        /// <summary>
        /// Raises ObjectUpdated after the fetch so other loaded copies with this Id refresh; throws
        /// when no record matches.
        /// </summary>
        public static AVFInfo GetAVFInfo(string AVFInfoID)
        {
            AVFInfo obj = DataPortal.Fetch<AVFInfo>(new SingleCriteria<AVFInfo, string>(AVFInfoID));
RaiseObjectUpdated(obj, null);
            return obj;
        }

        #endregion
        #region Data Access

        /// <summary>
        /// Criteria must be the SingleCriteria built by GetAVFInfo. A null or empty Id in the
        /// returned record means no match and throws before the commit.
        /// </summary>
        protected override void DataPortal_Fetch(object criteria)
        {
            SingleCriteria<AVFInfo, string> crit = criteria as SingleCriteria<AVFInfo, string>;
            using (var dalManager = DALManager.GetDAL())
            {
                AVFInfoData data = dalManager.Fetch_AVFInfo(crit.Value);
                //check if any records selected, else throw an exception
                if (String.IsNullOrEmpty(data.Id))
                    throw new Exception(String.Format("Não foi encontrado o fator de avaliação com identificação {0}",crit.Value));

                this.Id = data.Id;
                this.Description = data.Description;
                this.Meaning = data.Meaning;
                LoadProperty<bool?>(ActiveProperty, data.Active);
                this.ConcurrencyId = data.ConcurrencyId;

                dalManager.CommitTransaction();
            }
        }

        #endregion
        #region Business Rules
        protected static void AddObjectAuthorizationRules()
        {
        }
        #endregion
        public override object GetIdValue()
        {
            return this.Id;
        }

        #region Serialization Events
            /// <summary>
            /// Deserialization does not run the constructor, so the instance subscribes again here;
            /// otherwise copies returned through the data portal would never be refreshed.
            /// </summary>
            protected override void OnDeserialized(StreamingContext context)
            {
                base.OnDeserialized(context);
                MyInitializeThis();
            
            }
            private void MyInitializeThis()
            {
                ObjectUpdated += new EventHandler<EventArgs>(ObjectUpdatedHandler);
            }

        #endregion
    }
}
