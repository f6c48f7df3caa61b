/*
 * Defines a CSLA child business object for a single note: a float value NT, an Int16 order and the
 * parent phrase Id in AVFFRID. It is created through DataPortal.CreateChild or filled from an
 * AVFFRNTData record. Saving runs Child_Insert, Child_Update or Child_DeleteSelf, each opening its
 * own DAL manager and committing, with ConcurrencyId raised by one after an insert or an update of
 * changed fields. Each instance subscribes to a static weakly held ObjectUpdated event; when an
 * instance with the same Id but a different ConcurrencyId is broadcast, it copies that instance's
 * values while keeping its own edit level.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Csla;
using Csla.Extensions;
using BusinessPA.DAL;
using MineRex;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class AVFFRNT : BusinessBase<AVFFRNT>
    {
        /// <summary>
        /// Selection flag excluded from serialization and undo, so it resets to false on a
        /// deserialized copy.
        /// </summary>
        [NonSerialized][NotUndoable] private	bool	m_IsSelected;

        #region Propriedades

        /// <summary>
        /// Primary key, generated by Child_Create as a 32-character string or loaded from the
        /// stored record.
        /// </summary>
        public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id"));
        [DataObjectField(true, true)]
        public string Id
        {
            get { return GetProperty(IdProperty); }
            set { SetProperty(IdProperty, value); }
        }

        /// <summary>
        /// Parent phrase Id, set from the CreateChild argument or by the parent list's AddingNew
        /// handler.
        /// </summary>
        public static readonly PropertyInfo<string> AVFFRIDProperty = RegisterProperty<string>(new PropertyInfo<string>("AVFFRID", "AVFFRID"));
        public string AVFFRID
        {
            get { return GetProperty(AVFFRIDProperty); }
            set { SetProperty(AVFFRIDProperty, value); }
        }

        /// <summary>
        /// The note value; the parent's uniqueness rule compares notes by this value.
        /// </summary>
        public static readonly PropertyInfo<float> NTProperty = RegisterProperty<float>(new PropertyInfo<float>("NT", "Nota"));
        public float NT
        {
            get { return GetProperty(NTProperty); }
            set { SetProperty(NTProperty, value); }
        }

        public static readonly PropertyInfo<Int16> OrderProperty = RegisterProperty<Int16>(new PropertyInfo<Int16>("Order", "Ordem"));
        public Int16 Order
        {
            get { return GetProperty(OrderProperty); }
            set { SetProperty(OrderProperty, value); }
        }

        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
        public int ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }

        #endregion

        #region Deserialização
        /// <summary>
        /// Deserialization skips the constructor, so the ObjectUpdated subscription is made again
        /// here.
        /// </summary>
        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
        }

        #endregion

        #region Eventos de Objetos

        /// <summary>
        /// Static event shared by all AVFFRNT instances; handlers are stored as MakeWeak wrappers,
        /// and a handler with the same method and target as an existing wrapper is not added a
        /// second time.
        /// </summary>
        protected static event EventHandler<EventArgs> ObjectUpdated
        {
            add
            {
                EventHandler<EventArgs> h = value.MakeWeak(eh => ObjectUpdatedHandlers -= eh);
                if (ObjectUpdatedHandlers == null)
                {
                    ObjectUpdatedHandlers += h;
                }
                else
                {
                    Delegate[] deleg = ObjectUpdatedHandlers.GetInvocationList();
                    for (int x = 0; x < deleg.Count(); x++)
                    {
                        var weh = ((EventHandler<EventArgs>)(deleg.ElementAt(x))).Target as Csla.WeakEvents.IWeakEventHandler<EventArgs>;
                        if ((weh.TargetHandler == value.Method) && (weh.OriginalTarget == value.Target))
                        {
                            return;
                        }
                    }
                    ObjectUpdatedHandlers += h;
                }
            }
            // The delegate passed in is not the stored wrapper, so the wrapper is found by its
            // method and original target and then removed.
            remove
            {
                if (ObjectUpdatedHandlers != null)
                {
                    if (value != null)
                    {
                        var tgt = value.Target;
                        Delegate[] deleg = ObjectUpdatedHandlers.GetInvocationList();
                        for (int x = 0; x < deleg.Count(); x++)
                        {
                            var eh = ((EventHandler<EventArgs>)(deleg.ElementAt(x)));
                            var weh = eh.Target as Csla.WeakEvents.IWeakEventHandler<EventArgs>;
                            if ((weh.TargetHandler == value.Method) && (weh.OriginalTarget == value.Target))
                            {
                                ObjectUpdatedHandlers -= eh;
                                return;
                            }
                        }
                    }
                }
            }
        }

        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        /// <summary>
        /// Sends an object to every subscribed note; each handler decides by Id and ConcurrencyId
        /// whether to copy it.
        /// </summary>
        public static void RaiseObjectUpdated(Object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
            {
                ObjectUpdatedHandlers(sender, e);
            }
        }

        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                AVFFRNT obj = sender as AVFFRNT;
                // Copies only from another instance with the same Id and a different
                // ConcurrencyId.
                if ((obj != this) && (obj.Id == this.Id) && (obj.ConcurrencyId != this.ConcurrencyId))
                {
                    using (BypassPropertyChecks)
                    {
                        Csla.Core.ISupportUndo me = this;
                        // Edit levels are cancelled before the copy and reopened after it, so the
                        // copied values become the undo baseline; at level 1 that means one
                        // CancelEdit, then the copy, then one BeginEdit.
                        var currEditLevel = ((Csla.Core.IUndoableObject)this).EditLevel;
                        while (((Csla.Core.IUndoableObject)this).EditLevel > 0)
                        {
                            me.CancelEdit();
                        }
                        this.AVFFRID = (string)obj.AVFFRID;
                        this.NT = (float)obj.NT;
                        this.Order = (Int16)obj.Order;
                        this.ConcurrencyId = (int)obj.ConcurrencyId;
                        // MarkOld treats the copied state as stored, so the next save updates the
                        // row instead of inserting it.
                        this.MarkOld();
                        while (currEditLevel > 0)
                        {
                            me.BeginEdit();
                            currEditLevel--;
                        }
                    }
                    ValidationRules.CheckRules();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        #endregion

        #region Métodos

        public override object GetIdValue()
        {
            return Id;
        }

        /// <summary>
        /// Private so instances come from NewAVFFRNT or the data portal; the ObjectUpdated hook is
        /// wired here.
        /// </summary>
        private AVFFRNT()
        { /* require use of factory methods */
            MyInitializeThis();
        }

        private void MyInitializeThis()
        {
            AVFFRNT.ObjectUpdated += new EventHandler<EventArgs>(ObjectUpdatedHandler);
        }

        /// <summary>
        /// The argument reaches Child_Create as args[0] and becomes AVFFRID.
        /// </summary>
        public static AVFFRNT NewAVFFRNT(string AVFFRId)
        {
            return DataPortal.CreateChild<AVFFRNT>(AVFFRId);
        }

        public static AVFFRNT NewAVFFRNT(AVFFRNTData data)
        {
            // The Id generated in Child_Create is replaced by the stored one in
            // InitializeFromData.
            AVFFRNT obj = DataPortal.CreateChild<AVFFRNT>(data.AVFFRID);
            obj.InitializeFromData(data);
            return obj;
        }

        public void InitializeFromData(AVFFRNTData data)
        {
            using (BypassPropertyChecks)
            {
                this.Id = data.Id;
                this.AVFFRID = data.AVFFRID;
                this.NT = data.NT;
                this.Order = data.Order;
                this.ConcurrencyId = data.ConcurrencyId;
                // Marked as child and old, so the note saves through its parent and a later save
                // updates rather than inserts.
                MarkAsChild();
                this.MarkOld();
            }
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Exposes MarkNew, so the next save inserts this note.
        /// </summary>
        public void MarkMeNew()
        {
            base.MarkNew();
        }

        /// <summary>
        /// Exposes MarkClean, which clears the dirty state without saving anything.
        /// </summary>
        public void MarkMeClean()
        {
            base.MarkClean();
        }

        protected void Child_Create(object[] args)
        {
            using (BypassPropertyChecks)
            {
                AVFFRID = (string)args[0];
                // Removing the 4 dashes from a 36-character GUID string leaves a 32-character Id.
                this.Id = System.Guid.NewGuid().ToString().Replace("-", "");
            }
            ValidationRules.CheckRules();
        }

        private void Child_Update(object[] args)
        {
            using (var dalManager = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    // The row is written and ConcurrencyId raised only when this note's own fields
                    // changed; the commit runs either way.
                    if (this.IsSelfDirty)
                    {
                        dalManager.Update_AVFFRNT(this);
                        this.ConcurrencyId += 1;
                    }
                    dalManager.CommitTransaction();
                }
            }
        }

        private void Child_Insert(object[] args)
        {
            using (var dalManager = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    dalManager.Insert_AVFFRNT(this);
                    // ConcurrencyId rises after the insert, so a saved instance differs from
                    // copies that were not saved.
                    this.ConcurrencyId += 1;
                    dalManager.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// Deletes this note's row by Id and commits.
        /// </summary>
        private void Child_DeleteSelf()
        {
            using (var dalManager = DALManager.GetDAL())
            {
                dalManager.Delete_AVFFRNT(Id);
                dalManager.CommitTransaction();
            }
        }

        #endregion

        #region IsSelected

        public bool IsSelected
        {
            get
            {
                return m_IsSelected;
            }

            set
            {
                // PropertyChanged fires only on an actual change.
                if (m_IsSelected != value)
                {
                    m_IsSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        #endregion

    }
}
