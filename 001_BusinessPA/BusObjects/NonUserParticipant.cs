/*
 * Business object for a participant who is not a system user, tied to an evaluation through
 * EvalId, with CSLA validation, undo and data-portal persistence through the DAL. The data portal
 * creates new instances with a generated Id, and callers can then fill them from a DAL data
 * record. Every instance subscribes to a class-wide static event that holds weak wrappers. When
 * any instance is saved, its Saved handler raises that event with the saved object, and each other
 * live instance with the same Id but a different ConcurrencyId copies the saved values into
 * itself. Insert and dirty update increment ConcurrencyId, which is what makes the other copies
 * refresh.
 */
using System;
using Csla;
using Csla.Core;
using Csla.Extensions;
using Csla.Validation;
using Csla.WeakEvents;
using System.Linq;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class NonUserParticipant : BusinessBase<NonUserParticipant>, IEvalGroupMember, IUAMember
    {
        #region ObjectUpdated Events
        /// <summary>
        /// Invocation list shared by every NonUserParticipant instance. The add accessor puts only
        /// weak wrappers into it, and each wrapper's Target is an IWeakEventHandler that records
        /// the original method and target.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        /// <summary>
        /// An object has been updated somewhere.
        /// This is a static method allowing it to be called from any instance of this object.
        /// </summary>
        protected static event EventHandler<EventArgs> ObjectUpdated
        {
            add
            {
                // The lambda is handed to the wrapper as its way to take itself out of the shared
                // list.
                EventHandler<EventArgs> weakHandler = value.MakeWeak(eh => ObjectUpdatedHandlers -= eh);

                if (ObjectUpdatedHandlers == null)
                {
                    ObjectUpdatedHandlers += weakHandler;
                    return;
                }

                // If an existing wrapper already wraps the same method on the same target, the new
                // subscription is dropped, so one instance's handler is not added twice.
                var handlers = ObjectUpdatedHandlers.GetInvocationList();

                for (int i = 0; i < handlers.Count(); i++)
                {
                    // Entries are added here as weak wrappers, so each delegate's Target is cast
                    // to IWeakEventHandler to reach the original method and target for comparison.
                    IWeakEventHandler<EventArgs> eventhandler = (IWeakEventHandler<EventArgs>)((EventHandler<EventArgs>)(handlers.ElementAt(i))).Target;

                    if ((eventhandler.TargetHandler == value.Method) &
                        (eventhandler.OriginalTarget == value.Target))
                    {
                        return;
                    }
                }

                ObjectUpdatedHandlers += weakHandler;
            }
            remove
            {
                if (ObjectUpdatedHandlers == null)
                    return;

                if (value != null)
                {
                    // The match uses the original method and target rather than delegate equality,
                    // because the list holds wrappers, not the delegate passed in. Only the first
                    // match is removed.
                    var handlers = ObjectUpdatedHandlers.GetInvocationList();

                    for (int i = 0; i < handlers.Count(); i++)
                    {
                        var temp = (EventHandler<EventArgs>)(handlers.ElementAt(i));

                        IWeakEventHandler<EventArgs> eventhandler = (IWeakEventHandler<EventArgs>)temp.Target;

                        if ((eventhandler.TargetHandler == value.Method) &
                            (eventhandler.OriginalTarget == value.Target))
                        {
                            ObjectUpdatedHandlers -= temp;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Invokes every handler still in the shared list. The instance handler treats sender as
        /// the updated object and never reads e.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers.Invoke((object)sender, (EventArgs)e);
        }
        #endregion         

        /// <summary>
        /// The constructor and deserialization both go through MyInitializeThis, so every instance
        /// listens for updates from others and reports its own saves.
        /// </summary>
        private NonUserParticipant()
        {
            // prevent direct creation
            MyInitializeThis();
        }

        private void MyInitializeThis()
        {
            ObjectUpdated += ObjectUpdatedHandler;
            Saved += Participant_Saved;
        }


        #region Properties
        #region TreeView
        /// <summary>
        /// Tree-view selection state. It is excluded from serialization and undo, so it does not
        /// travel through the data portal and CancelEdit does not roll it back.
        /// </summary>
        [NonSerialized, NotUndoable]
        private bool m_IsSelected = false;
        #endregion

        public string MemberTitle
        {
            get
            {
                return this.Name;
            }
        }

        public bool IsSelected
        {
            get { return m_IsSelected; }
            set
            {
                if (m_IsSelected != value)
                {
                    m_IsSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        #region Image
        [NonSerialized, NotUndoable]
        private System.Windows.Media.Imaging.BitmapImage m_Image;
        /// <summary>
        /// Built lazily from ImageBytes on first read and then cached. Setting ImageBytes or
        /// merging another copy's save clears the cache, so the next read rebuilds the image.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage Image
        {
            get
            {
                if (m_Image != null) return m_Image;
                m_Image = MineRex.Util.GetBitmapImageFromBytes(this.ImageBytes, 200);
                return m_Image;
            }
            set
            {
                if (m_Image != value)
                {
                    m_Image = value;
                    OnPropertyChanged("Image");
                }
            }
        }
        #endregion
        #endregion

        #region Attributes

        public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id"));
        [System.ComponentModel.DataObjectField(true, true)]
        public string Id
        {
            get { return this.GetProperty(IdProperty); }
            set { SetProperty(IdProperty, value); }
        }


        public static readonly PropertyInfo<string> EvalIdProperty = RegisterProperty<string>(new PropertyInfo<string>("EvalId", "Id. Avaliação"));
        public string EvalId
        {
            get { return GetProperty(EvalIdProperty); }
            set { SetProperty(EvalIdProperty, value); }
        }


        public static readonly PropertyInfo<string> NameProperty = RegisterProperty<string>(new PropertyInfo<string>("Name", "Participante"));
        public string Name
        {
            get { return this.GetProperty(NameProperty); }
            set { SetProperty(NameProperty, value); }
        }


        public static readonly PropertyInfo<string> DescriptionProperty = RegisterProperty<string>(new PropertyInfo<string>("Description", "Descrição"));
        public string Description
        {
            get { return this.GetProperty(DescriptionProperty); }
            set { SetProperty(DescriptionProperty, value); }
        }


        public static readonly PropertyInfo<string> CustomerCodeProperty = RegisterProperty<string>(new PropertyInfo<string>("CustomerCode", "Código do participante"));
        public string CustomerCode
        {
            get { return this.GetProperty(CustomerCodeProperty); }
            set { SetProperty(CustomerCodeProperty, value); }
        }

        public static readonly PropertyInfo<byte[]> ImageBytesProperty = RegisterProperty<byte[]>(new PropertyInfo<byte[]>("ImageBytes", "Bytes da imagem"));
        public byte[] ImageBytes
        {
            get { return GetProperty(ImageBytesProperty); }
            // Setting the bytes drops the cached bitmap and raises a change for Image, so bound
            // views re-read it and get a picture built from the new bytes.
            set
            {
                SetProperty(ImageBytesProperty, value);
                m_Image = null;
                OnPropertyChanged("Image");
            }
        }

        /// <summary>
        /// Version counter. It is incremented after each DAL insert or dirty update, and
        /// ObjectUpdatedHandler compares it to decide whether another copy has been saved since
        /// this one was loaded.
        /// </summary>
        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId"));
        public int ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }
        #endregion


        #region Methods
        public void MarkMeClean()
        {
            MarkClean();
        }

        /// <summary>
        /// Runs DataPortal_Create locally with evalId as the criteria, yielding a clean object with
        /// a fresh Id.
        /// </summary>
        public static NonUserParticipant NewNonUserParticipant(string evalId)
        {
            return DataPortal.Create<NonUserParticipant>(new SingleCriteria<NonUserParticipant, string>(evalId));
        }

        /// <summary>
        /// The data portal first generates an Id, which InitializeFromData then overwrites with
        /// data.Id. asNew decides whether a later save inserts (MarkNew) or updates (MarkOld).
        /// </summary>
        public static NonUserParticipant NewNonUserParticipant(BusinessPA.DAL.NonUserParticipantData data, bool asNew = false)
        {
            NonUserParticipant obj = NonUserParticipant.NewNonUserParticipant(data.EvalId);
            obj.InitializeFromData(data, asNew);
            return obj;
        }

        public void InitializeFromData(BusinessPA.DAL.NonUserParticipantData data, bool asNew = false)
        {
            using (BypassPropertyChecks)
            {
                ConcurrencyId = data.ConcurrencyId;
                EvalId = data.EvalId;
                Id = data.Id;
                ImageBytes = data.ImageBytes;
                CustomerCode = data.CustomerCode;
                Name = data.Name;
                Description = data.Description;

                if (asNew)
                    MarkNew();
                else
                    MarkOld();
            }
            // Rules run after the bypass block, so the broken-rule state reflects the loaded
            // values.
            ValidationRules.CheckRules();
        }


        [RunLocal()]
        void DataPortal_Create(object criteria)
        {
            using (BypassPropertyChecks)
            {
                this.EvalId = ((SingleCriteria<NonUserParticipant, string>)criteria).Value;
                // A GUID with its hyphens removed, which gives a 32-character hex string.
                this.Id = System.Guid.NewGuid().ToString().Replace("-", "");
            }
            // The dirty flag is cleared before rules run. Because Name and CustomerCode are still
            // empty, the StringRequired rules fail, so a fresh object is not dirty yet reports
            // invalid until those fields are filled.
            MarkMeClean();
            ValidationRules.CheckRules();
        }

        protected override void DataPortal_Insert()
        {
            using (BusinessPA.DAL.IDALPA dal = BusinessPA.DAL.DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    dal.Insert_NonUserParticipant(this);
                    // Incremented after the DAL call, so the saved object differs from copies
                    // still holding the old value. For example, two copies are loaded at 3 and one
                    // saves, reaching 4; the other sees 4 ≠ 3 and copies the new values.
                    this.ConcurrencyId++;
                    dal.CommitTransaction();
                }
            }
        }

        protected override void DataPortal_Update()
        {
            using (BusinessPA.DAL.IDALPA dal = BusinessPA.DAL.DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    // Only changes to this object itself are written. A clean object still commits
                    // but keeps its ConcurrencyId, so the version check does not make other copies
                    // refresh.
                    if (this.IsSelfDirty)
                    {
                        dal.Update_NonUserParticipant(this);
                        this.ConcurrencyId++;
                    }
                    dal.CommitTransaction();
                }
            }
        }

        protected override void DataPortal_DeleteSelf()
        {
            // Deletes by this object's Id through the same criteria path the static
            // DeleteParticipant uses.
            DataPortal_Delete(new SingleCriteria<NonUserParticipant, string>(this.Id));
        }

        protected override void DataPortal_Delete(object criteria)
        {
            using (BusinessPA.DAL.IDALPA dal = BusinessPA.DAL.DALManager.GetDAL())
            {
                string id = ((SingleCriteria<NonUserParticipant, string>)criteria).Value;
                dal.Delete_NonUserParticipant(id);
                dal.CommitTransaction();
            }
        }

        /// <summary>
        /// Deletes a record by Id through the data portal without loading the object first.
        /// </summary>
        public static void DeleteParticipant(string objId)
        {
            DataPortal.Delete(new SingleCriteria<NonUserParticipant, string>(objId));
        }

        /// <summary>
        /// Broadcasts e.NewObject, the object the save produced, to every subscribed instance.
        /// </summary>
        private void Participant_Saved(object sender, SavedEventArgs e)
        {
            NonUserParticipant.RaiseObjectUpdated((NonUserParticipant)e.NewObject, null);
        }

        /// <summary>
        /// Deserialization does not run the constructor, so the subscriptions the constructor would
        /// make are set up here instead.
        /// </summary>
        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
        }

        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                NonUserParticipant obj = sender as NonUserParticipant;
                // Merges only a different instance with the same Id whose ConcurrencyId differs,
                // so the broadcasting object itself and unrelated records are skipped.
                if ((obj != this) &&
                    (obj.Id == this.Id) &&
                    (obj.ConcurrencyId != this.ConcurrencyId))
                {
                    using (BypassPropertyChecks)
                    {
                        ISupportUndo isu = this;
                        // Pending edit levels are cancelled first, because a later CancelEdit
                        // would otherwise restore the old snapshot over the merged values. The
                        // same number of levels is reopened afterwards. For example, with lvl = 2
                        // the code calls CancelEdit twice, copies the values, then calls BeginEdit
                        // twice to snapshot the merged state.
                        int lvl = ((IUndoableObject)this).EditLevel;
                        while (((IUndoableObject)this).EditLevel > 0)
                            isu.CancelEdit();

                        this.ConcurrencyId = obj.ConcurrencyId;
                        this.EvalId = obj.EvalId;
                        this.ImageBytes = obj.ImageBytes;
                        // Clears the cached bitmap so the next read rebuilds it from the new
                        // bytes.
                        this.Image = null;
                        this.CustomerCode = obj.CustomerCode;
                        this.Name = obj.Name;
                        this.Description = obj.Description;

                        // The merged values come from a saved object, so this instance is marked
                        // as existing and not dirty.
                        MarkOld();

                        while (lvl-- > 0) isu.BeginEdit();
                    }
                    ValidationRules.CheckRules();
                }
            }
            catch (Exception ex)
            {
                // A failure during the merge is reported through the utility instead of
                // propagating into the save that raised the event.
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Id serves as the identity value CSLA requests from the object.
        /// </summary>
        public override object GetIdValue()
        {
            return this.Id;
        }
        #endregion


        #region Validation Rules

        /// <summary>
        /// Id, Name, CustomerCode and EvalId must be non-empty. CustomerCode is limited to 30
        /// characters, Name to 100 and Description to 255.
        /// </summary>
        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule(
                Csla.Validation.CommonRules.StringRequired,
                    new RuleArgs(IdProperty));
            ValidationRules.AddRule(
                Csla.Validation.CommonRules.StringRequired,
                    new RuleArgs(NameProperty));
            ValidationRules.AddRule(
                Csla.Validation.CommonRules.StringRequired,
                    new RuleArgs(CustomerCodeProperty));
            ValidationRules.AddRule(
                Csla.Validation.CommonRules.StringMaxLength,
                    new Csla.Validation.CommonRules.MaxLengthRuleArgs(CustomerCodeProperty, 30));
            ValidationRules.AddRule(
                Csla.Validation.CommonRules.StringMaxLength,
                    new Csla.Validation.CommonRules.MaxLengthRuleArgs(NameProperty, 100));
            ValidationRules.AddRule(
                Csla.Validation.CommonRules.StringMaxLength,
                    new Csla.Validation.CommonRules.MaxLengthRuleArgs(DescriptionProperty, 255));
            ValidationRules.AddRule(
                Csla.Validation.CommonRules.StringRequired,
                    new RuleArgs(EvalIdProperty));
        }
        #endregion

    }
}
