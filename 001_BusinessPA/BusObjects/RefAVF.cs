/*
 * Links one evaluation factor, AVFId, to a DiscAVFEX record as a CSLA child object with a
 * generated Id. Instances come from the NewRefAVF factories through the child data portal,
 * optionally filled from a RefAVFData record. They are inserted or deleted through an IDALPA
 * obtained from DALManager. Each instance subscribes weakly to a class-wide ObjectUpdated event
 * and copies values from another instance with the same Id when RaiseObjectUpdated is called.
 */
using System;
using System.Linq;
using Csla;
using Csla.Extensions;
using MineRex;
using System.Reflection;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// RefAVF object.
    /// </summary>
    /// <remarks>
    /// Generated based on the CodeSmith CSLA NG Business Objects Template.
    /// </remarks>
    [Serializable()]
    public class RefAVF : Csla.BusinessBase<RefAVF>
    {
        #region Event
        /// <summary>
        /// Static list of weak wrappers shared by all instances and never serialized. The accessors
        /// below add each method and target pair once and remove by matching the wrapped method and
        /// target.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        protected static event EventHandler<EventArgs> ObjectUpdated
        {
            add
            {
                EventHandler<EventArgs> handler = value.MakeWeak(eh => { ObjectUpdatedHandlers -= eh; });

                if (ObjectUpdatedHandlers == null)
                    ObjectUpdatedHandlers += handler;
                else
                {
                    var handlerArray = ObjectUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < handlerArray.Count(); i++)
                    {
                        var weh = (Csla.WeakEvents.IWeakEventHandler<EventArgs>)
                            ((EventHandler<EventArgs>) handlerArray.ElementAt(i)).Target;
                        if (weh.TargetHandler == value.Method && weh.OriginalTarget == value.Target)
                            return;
                    }
                    ObjectUpdatedHandlers += handler;
                }
            }
            remove
            {
                if (ObjectUpdatedHandlers == null) return;

                if (value != null)
                {
                    var target = value.Target;
                    var handlerArray = ObjectUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < handlerArray.Count(); i++)
                    {
                        var handler = (EventHandler<EventArgs>) handlerArray.ElementAt(i);
                        var weh = (Csla.WeakEvents.IWeakEventHandler<EventArgs>) handler.Target;
                        if (weh.TargetHandler == value.Method && weh.OriginalTarget == value.Target)
                        {
                            ObjectUpdatedHandlers -= handler;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Nothing in this class calls this; a broadcast happens only when a caller elsewhere
        /// invokes it.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers(sender, e);
        }
        #endregion
    
        #region Business Methods
        public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(
            new PropertyInfo<string>("Id", "Id"));
        /// <summary>
        /// Gets or sets the Id value
        /// </summary>
        [System.ComponentModel.DataObjectField(true, true)]
        public string Id
        {
            get { return GetProperty<string>(IdProperty); }
            set { SetProperty<string>(IdProperty, value); }
        }

        /// <summary>
        /// The evaluation factor this link belongs to; Child_Create sets it from the factory
        /// argument.
        /// </summary>
        public static readonly PropertyInfo<string> AVFIdProperty = RegisterProperty<string>(
            new PropertyInfo<string>("AVFId", "Id. fator de avaliação"));
        /// <summary>
        /// Gets or sets the AVFId value
        /// </summary>
        public string AVFId
        {
            get { return GetProperty<string>(AVFIdProperty); }
            set
            {
                SetProperty<string>(AVFIdProperty, value);
            }
        }

        /// <summary>
        /// Filled from the DISCAVFEX passed to Child_Insert just before the row is written.
        /// </summary>
        public static readonly PropertyInfo<string> DiscAVFEXIdProperty = RegisterProperty<string>(
            new PropertyInfo<string>("DiscAVFEXId", "DiscAVFEXId"));
        /// <summary>
        /// Gets or sets the DiscAVFEXId value
        /// </summary>
        public string DiscAVFEXId
        {
          get { return GetProperty<string>(DiscAVFEXIdProperty); }
            set
            {
                SetProperty<string>(DiscAVFEXIdProperty, value);
            }
        }
        
        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            base.OnDeserialized(context);
            // Re-subscribes the deserialized copy, because the static handler list is not part of
            // the serialized state.
            MyInitializeThis();
        }

        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                // The cast happens first and the comparison is by reference. A sender that is not
                // a RefAVF leaves obj null, and the exception on obj.Id is reported by the catch.
                RefAVF obj = (sender as RefAVF);
                if ((object)obj != (object)this && obj.Id == this.Id)
                {
                    using (BypassPropertyChecks)
                    {
                        Csla.Core.ISupportUndo f = (this);
                        // Unwinds every undo level before copying so snapshots cannot restore
                        // stale values, then reopens as many levels as were open.
                        var i = EditLevel;
                        while (EditLevel > 0)
                            f.CancelEdit();

                        this.DiscAVFEXId = obj.DiscAVFEXId;
                        this.AVFId = obj.AVFId;
                        this.MarkOld();

                        for (; i > 0; i--)
                            f.BeginEdit();
                    }
                    ValidationRules.CheckRules();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        
        public override object GetIdValue()
        {
            return this.Id;
        }
        #endregion

        #region Factory Methods
        /// <summary>
        /// Private, so instances come only from the data portal or from deserialization, and both
        /// paths subscribe through MyInitializeThis.
        /// </summary>
        private RefAVF()
        {
            MyInitializeThis();
        }

        private void MyInitializeThis()
        {
            ObjectUpdated += ObjectUpdatedHandler;
        }

        public static RefAVF NewRefAVF(string AVFId)
        {
            return Csla.DataPortal.CreateChild<RefAVF>(AVFId);
        }

        public static RefAVF NewRefAVF(RefAVFData data)
        {
            // The child portal assigns data.AVFId and a fresh Id. InitializeFromData then replaces
            // them with the stored values and marks the object old.
            RefAVF obj = Csla.DataPortal.CreateChild<RefAVF>(data.AVFId);
            obj.InitializeFromData(data);
            return obj;
        }

        public void InitializeFromData(RefAVFData data)
        {
            using (BypassPropertyChecks)
            {
                this.Id = data.Id;
                this.DiscAVFEXId = data.DiscAVFEXId;
                this.AVFId = data.AVFId;
                // make sure this object is marked as a child
                this.MarkAsChild();
                // tag object as old
                this.MarkOld();
            }
            // check all object rules and property rules
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Public wrapper over CSLA's protected MarkNew, which makes the next save treat this child
        /// as an insert.
        /// </summary>
        public void MarkMeNew()
        {
            this.MarkNew();
        }

        /// <summary>
        /// Public wrapper over CSLA's protected MarkClean, clearing the dirty state without saving.
        /// </summary>
        public void MarkMeClean()
        {
            this.MarkClean();
        }
        #endregion

        #region Data Access
        /// <summary>
        /// Initializes a new child object.
        /// </summary>
        protected void Child_Create(object[] args)
        {
            using (BypassPropertyChecks)
            {
                this.AVFId = (string)args[0];
                // The new Id is a GUID with its dashes removed.
                this.Id = Guid.NewGuid().ToString().Replace("-", "");
            }
            ValidationRules.CheckRules();
        }
        
        private void Child_Insert(object[] args)
        {
            using (IDALPA dal = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    // The caller must pass the DISCAVFEX as the first insert argument; its Id is
                    // copied here so the inserted row refers to it.
                    this.DiscAVFEXId = ((DISCAVFEX)args[0]).Id;
                    dal.Insert_RefAVF(this);
                    dal.CommitTransaction();
                }
            }
        }

        private void Child_DeleteSelf()
        {
            using (IDALPA dal = DALManager.GetDAL())
            {
                // Deletes by Id and commits inside its own DAL scope.
                dal.Delete_RefAVF(this.Id);
                dal.CommitTransaction();
            }
        }
        #endregion
    }
}
