/*
 * Business object for a participation in an evaluation group. It holds ids for a non-user
 * participant and a user participant, three role flags, an auto-evaluation flag and a cached
 * picture. It is created and persisted as a CSLA child: NewParticipation goes through
 * DataPortal.CreateChild, and Child_Insert, Child_Update and Child_DeleteSelf each open their own
 * DAL and commit. Each instance joins a class-wide static event held by weak wrappers. Its Saved
 * handler broadcasts the saved object, and other instances with the same Id and a different
 * ConcurrencyId copy the new values. OnPropertyChanged keeps the three role flags mutually
 * exclusive.
 */
using System;
using Csla;
using Csla.Core;
using Csla.Extensions;
using Csla.WeakEvents;
using System.Linq;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class Participation : BusinessBase<Participation>, IEvalGroupMember
    {
        #region ObjectUpdated Events
        /// <summary>
        /// Invocation list shared by every Participation instance, separate from
        /// NonUserParticipant's list. The add accessor stores only weak wrappers in it.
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
                // The wrapper is given this lambda as its way to take itself out of the shared
                // list.
                EventHandler<EventArgs> weakHandler = value.MakeWeak(eh => ObjectUpdatedHandlers -= eh);

                // An empty list needs no duplicate check, so the wrapper is added straight away.
                if (ObjectUpdatedHandlers == null)
                {
                    ObjectUpdatedHandlers += weakHandler;
                    return;
                }

                var handlers = ObjectUpdatedHandlers.GetInvocationList();

                // A subscription whose method and target already appear in the list is ignored, so
                // calling MyInitializeThis again on the same instance does not double its
                // notifications.
                for (int i = 0; i < handlers.Count(); i++)
                {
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
                    // Walks the wrappers to find the one built for value. Plain delegate removal
                    // would not find it, because value itself was never stored in the list.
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
        /// sender is the saved Participation. e is passed through unchanged, and
        /// ObjectUpdatedHandler does not read it.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers.Invoke((object)sender, (EventArgs)e);
        }
        #endregion

        /// <summary>
        /// Subscriptions are made here for instances built by the data portal. Deserialized
        /// instances get the same setup in OnDeserialized.
        /// </summary>
        private Participation()
        {
            // prevent direct creation
            MyInitializeThis();
        }

        private void MyInitializeThis()
        {
            ObjectUpdated += ObjectUpdatedHandler;
            Saved += Participation_Saved;
        }

        /// <summary>
        /// Broadcasts e.NewObject, the object the save produced, to every subscribed Participation
        /// so that stale copies can refresh.
        /// </summary>
        private void Participation_Saved(object sender, SavedEventArgs e)
        {
            Participation.RaiseObjectUpdated((Participation)e.NewObject, null);
        }

        /// <summary>
        /// Keeps IsAuxiliaryEvaluator, IsEvaluated and IsEvaluator mutually exclusive: when one of
        /// them becomes true, the other two are set false. Any nested notification for a cleared
        /// flag carries false, which takes no branch, so it stops there. For example, starting from
        /// the default IsEvaluated = true, setting IsEvaluator to true clears IsEvaluated and
        /// IsAuxiliaryEvaluator.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            try
            {
                switch (propertyName)
                {
                    case "IsAuxiliaryEvaluator":
                        if (IsAuxiliaryEvaluator)
                        {
                            SetProperty(IsEvaluatorProperty, false);
                            SetProperty(IsEvaluatedProperty, false);
                        }
                        break;
                    case "IsEvaluated":
                        if (IsEvaluated)
                        {
                            SetProperty(IsEvaluatorProperty, false);
                            SetProperty(IsAuxiliaryEvaluatorProperty, false);
                        }
                        break;
                    case "IsEvaluator":
                        if (IsEvaluator)
                        {
                            SetProperty(IsEvaluatedProperty, false);
                            SetProperty(IsAuxiliaryEvaluatorProperty, false);
                        }
                        break;
                }
            }
            catch { }
            finally
            {
                // Base notification runs after the flags are adjusted, whether or not the
                // exclusion step threw, so listeners always see the change and read the
                // already-adjusted flags.
                base.OnPropertyChanged(propertyName);
            }
        }




        #region Properties



        #region TreeView
        /// <summary>
        /// Tree-view selection state. It is kept out of serialization and undo, so it neither
        /// crosses the data portal nor rolls back with CancelEdit.
        /// </summary>
        [NonSerialized, NotUndoable]
        private bool m_IsSelected = false;
        #endregion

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

        public string MemberTitle
        {
            get
            {
                return this.Name;
            }
        }


        public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id"));
        [System.ComponentModel.DataObjectField(true, true)]
        public string Id
        {
            get { return GetProperty(IdProperty); }
            set { SetProperty(IdProperty, value); }
        }

        /// <summary>
        /// Defaults to an empty string rather than null until Child_Create or InitializeFromData
        /// fills it.
        /// </summary>
        public static readonly PropertyInfo<string> EvalGroupIdProperty = RegisterProperty<string>(new PropertyInfo<string>("EvalGroupId", "Id. Grupo", string.Empty));
        public string EvalGroupId
        {
            get { return GetProperty(EvalGroupIdProperty); }
            set { SetProperty(EvalGroupIdProperty, value); }
        }

        public static readonly PropertyInfo<string> NonUserParticipantIdProperty = RegisterProperty<string>(new PropertyInfo<string>("NonUserParticipantId", "Id. Participante"));
        public string NonUserParticipantId
        {
            get { return GetProperty(NonUserParticipantIdProperty); }
            set { SetProperty(NonUserParticipantIdProperty, value); }
        }

        public static readonly PropertyInfo<string> UserParticipantIdProperty = RegisterProperty<string>(new PropertyInfo<string>("UserParticipantId", "Id. Participante usuário"));
        public string UserParticipantId
        {
            get { return GetProperty(UserParticipantIdProperty); }
            set { SetProperty(UserParticipantIdProperty, value); }
        }

        public static readonly PropertyInfo<string> CustomerCodeProperty = RegisterProperty<string>(new PropertyInfo<string>("CustomerCode", "Código do participante"));
        public string CustomerCode
        {
            get { return GetProperty(CustomerCodeProperty); }
            set { SetProperty(CustomerCodeProperty, value); }
        }



        public static readonly PropertyInfo<string> NameProperty = RegisterProperty<string>(new PropertyInfo<string>("Name", "Participante"));
        public string Name
        {
            get { return GetProperty(NameProperty); }
            set { SetProperty(NameProperty, value); }
        }

        public static readonly PropertyInfo<string> DescriptionProperty = RegisterProperty<string>(new PropertyInfo<string>("Description", "Descrição"));
        public string Description
        {
            get { return GetProperty(DescriptionProperty); }
            set { SetProperty(DescriptionProperty, value); }
        }

        #region Image
        [NonSerialized, NotUndoable]
        private System.Windows.Media.Imaging.BitmapImage m_Image;
        /// <summary>
        /// Built lazily from ImageBytes on first read and then cached. Because the field is not
        /// serialized, a deserialized copy rebuilds the image on demand.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage Image
        {
            get
            {
                if (m_Image != null) return m_Image;
                m_Image = MineRex.Util.GetBitmapImageFromBytes(this.ImageBytes, 200);
                return m_Image;
            }
            // Private: only ImageBytes and ObjectUpdatedHandler's merge reach it, and both go
            // through ImageBytes to set it to null. That raises a change for Image, so bindings
            // re-read it and trigger a rebuild.
            private set
            {
                if (m_Image != value)
                {
                    m_Image = value;
                    OnPropertyChanged("Image");
                }
            }
        }
        #endregion
        /// <summary>
        /// A plain field, not a registered CSLA property. It is not serialized, not undoable, and
        /// not part of dirty tracking or validation, so changing it alone does not make the object
        /// dirty. After a serialization round trip it is null until set again.
        /// </summary>
        [NonSerialized, NotUndoable]
        private byte[] m_ImageBytes = null;
        public byte[] ImageBytes
        {
            get { return m_ImageBytes; }
            set
            {
                // Reference comparison: a new array with identical contents still counts as a
                // change and clears the cached image.
                if (m_ImageBytes != value)
                {
                    m_ImageBytes = value;
                    Image = null;
                    OnPropertyChanged("ImageBytes");
                }
            }
        }



        public static readonly PropertyInfo<bool> IsAuxiliaryEvaluatorProperty = RegisterProperty<bool>(new PropertyInfo<bool>("IsAuxiliaryEvaluator", "Avaliador auxiliar", false));
        public bool IsAuxiliaryEvaluator
        {
            get { return GetProperty(IsAuxiliaryEvaluatorProperty); }
            set { SetProperty(IsAuxiliaryEvaluatorProperty, value); }
        }

        public static readonly PropertyInfo<bool> IsEvaluatorProperty = RegisterProperty<bool>(new PropertyInfo<bool>("IsEvaluator", "Avaliador", false));
        public bool IsEvaluator
        {
            get { return GetProperty(IsEvaluatorProperty); }
            set { SetProperty(IsEvaluatorProperty, value); }
        }

        /// <summary>
        /// Defaults to true while the other two role flags default to false, so a fresh
        /// participation starts with only the evaluated role.
        /// </summary>
        public static readonly PropertyInfo<bool> IsEvaluatedProperty = RegisterProperty<bool>(new PropertyInfo<bool>("IsEvaluated", "Avaliado", true));
        public bool IsEvaluated
        {
            get { return GetProperty(IsEvaluatedProperty); }
            set { SetProperty(IsEvaluatedProperty, value); }
        }

        public static readonly PropertyInfo<bool> AllowAutoevalProperty = RegisterProperty<bool>(new PropertyInfo<bool>("AllowAutoeval", "Permite autoavaliação", true));
        public bool AllowAutoeval
        {
            get { return GetProperty(AllowAutoevalProperty); }
            set { SetProperty(AllowAutoevalProperty, value); }
        }


        /// <summary>
        /// Version counter. It is incremented after each DAL insert or dirty update, and
        /// ObjectUpdatedHandler compares it to decide whether a broadcast copy is newer.
        /// </summary>
        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId"));
        public int ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Exposes the protected MarkOld, so callers can flag this object as existing and clean.
        /// </summary>
        public void MarkMeOld()
        {
            MarkOld();
        }

        /// <summary>
        /// Creates the object in child mode through the data portal. The single element of the args
        /// array becomes EvalGroupId in Child_Create.
        /// </summary>
        public static Participation NewParticipation(string evalGroupId)
        {
            return DataPortal.CreateChild<Participation>(new object[] { evalGroupId });
        }

        /// <summary>
        /// Child_Create first generates an Id, which InitializeFromData then overwrites with
        /// data.Id.
        /// </summary>
        public static Participation NewParticipation(BusinessPA.DAL.ParticipationData data, bool asNew = false)
        {
            Participation obj = Participation.NewParticipation(data.EvalGroupId);
            obj.InitializeFromData(data, asNew);
            return obj;
        }

        public void InitializeFromData(BusinessPA.DAL.ParticipationData data, bool asNew = false)
        {
            using (BypassPropertyChecks)
            {
                AllowAutoeval = data.AllowAutoeval;
                ConcurrencyId = data.ConcurrencyId;
                Description = data.Description;
                EvalGroupId = data.EvalGroupId;
                Id = data.Id;
                IsAuxiliaryEvaluator = data.IsAuxiliaryEvaluator;
                IsEvaluated = data.IsEvaluated;
                IsEvaluator = data.IsEvaluator;
                CustomerCode = data.CustomerCode;
                NonUserParticipantId = data.NonUserParticipantId;
                UserParticipantId = data.UserParticipantId;
                ImageBytes = data.ImageBytes;
                Name = data.Name;

                // Garante que o objeto inicializado a partir de dados também seja marcado como child
                MarkAsChild();

                // asNew chooses MarkNew, so a parent save calls Child_Insert, or MarkOld, so a
                // dirty object goes through Child_Update.
                if (asNew)
                    MarkNew();
                else
                    MarkOld();
            }
            ValidationRules.CheckRules();
        }

        protected void Child_Create(object[] args)
            {

            using (BypassPropertyChecks)
            {
                this.EvalGroupId = (string)args[0];
                // A GUID with its hyphens removed, which gives a 32-character hex string.
                this.Id = System.Guid.NewGuid().ToString().Replace("-", "");
            }
            // No MarkClean follows, so the child created here stays new and dirty and is inserted
            // when its parent saves.
            ValidationRules.CheckRules();
        }

        private void Child_Update(object[] args)
        {
            using (BusinessPA.DAL.IDALPA dal = BusinessPA.DAL.DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    // Only changes to this object itself are written. A clean child still commits
                    // but keeps its ConcurrencyId, so the version check does not make other copies
                    // refresh.
                    if (this.IsSelfDirty)
                    {
                        dal.Update_Participation(this);
                        this.ConcurrencyId++;
                    }
                    dal.CommitTransaction();
                }
            }
        }

        private void Child_Insert(object[] args)
        {
            using (BusinessPA.DAL.IDALPA dal = BusinessPA.DAL.DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    dal.Insert_Participation(this);
                    // Incremented after the insert, so copies still holding the old ConcurrencyId
                    // differ from the broadcast object and merge it. For example, copies at 0 see
                    // 1 after the first insert.
                    this.ConcurrencyId++;
                    dal.CommitTransaction();
                }
            }
        }

        private void Child_DeleteSelf()
        {
            using (BusinessPA.DAL.IDALPA dal = BusinessPA.DAL.DALManager.GetDAL())
            {
                // Deletes by this object's Id and commits within its own DAL scope.
                dal.Delete_Participation(this.Id);
                dal.CommitTransaction();
            }
        }

        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            // Deserialization skips the constructor, so the event subscriptions are set up here
            // instead.
            base.OnDeserialized(context);
            MyInitializeThis();
        }

        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                Participation obj = sender as Participation;
                // Merges only a different instance with the same Id and a different ConcurrencyId,
                // so the broadcasting object and other participations are left alone.
                if ((obj != this) &&
                    (obj.Id == this.Id) &&
                    (obj.ConcurrencyId != this.ConcurrencyId))
                {
                    using (BypassPropertyChecks)
                    {
                        ISupportUndo isu = this;
                        // Edit levels are unwound before copying, because a later CancelEdit would
                        // restore the old snapshot over the merged values. The same number of
                        // BeginEdit calls afterwards snapshots the merged state at the original
                        // depth.
                        int lvl = ((IUndoableObject)this).EditLevel;
                        while (((IUndoableObject)this).EditLevel > 0)
                            isu.CancelEdit();

                        this.AllowAutoeval = obj.AllowAutoeval;
                        this.ConcurrencyId = obj.ConcurrencyId;
                        this.Description = obj.Description;
                        this.EvalGroupId = obj.EvalGroupId;
                        this.IsAuxiliaryEvaluator = obj.IsAuxiliaryEvaluator;
                        this.IsEvaluated = obj.IsEvaluated;
                        this.IsEvaluator = obj.IsEvaluator;
                        this.NonUserParticipantId = obj.NonUserParticipantId;
                        this.UserParticipantId = obj.UserParticipantId;
                        // Going through ImageBytes also clears the cached Image when the array
                        // reference changes, so no separate reset is needed here.
                        this.ImageBytes = obj.ImageBytes;
                        this.CustomerCode = obj.CustomerCode;
                        this.Name = obj.Name;

                        // The copied values come from a saved object, so this instance is marked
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

    }
}
