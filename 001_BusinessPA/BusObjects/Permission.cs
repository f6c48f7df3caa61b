/*
 * Represents one permission row of a group as a CSLA child business object. The row holds an
 * entity type and name, an optional member, an optional instance id and a flag set of permission
 * types, and is keyed by a generated Id and owned by the group GI. Instances come from the
 * NewPermission factories through the child data portal, optionally filled from a PermissionData
 * record. They are written back by Child_Insert, Child_Update and Child_DeleteSelf through an
 * IDALPA obtained from DALManager. Every live instance subscribes to a class-wide weak event; when
 * one instance is saved, Permission_Saved raises it, and each other instance with the same Id
 * copies the saved values into itself.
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
    /// Permission object.
    /// </summary>
    /// <remarks>
    /// Generated based on the CodeSmith CSLA NG Business Objects Template.
    /// </remarks>
    [Serializable()]
    public class Permission : Csla.BusinessBase<Permission>
    {
        /// <summary>
        /// Shared invocation list of weak wrappers for every subscribed instance in the process.
        /// Because it is static it is never serialized, so each deserialized copy has to subscribe
        /// again (see OnDeserialized).
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        /// <summary>
        /// The custom accessors store weak wrappers instead of the handlers themselves, so a
        /// subscription does not keep an instance alive. They also refuse a second subscription of
        /// the same method on the same target.
        /// </summary>
        protected static event EventHandler<EventArgs> ObjectUpdated
        {
            add
            {
                // MakeWeak wraps the handler; the lambda is the callback the wrapper uses to
                // remove itself from the static list.
                EventHandler<EventArgs> handler = value.MakeWeak(eh => { ObjectUpdatedHandlers -= eh; });

                if (ObjectUpdatedHandlers == null)
                    ObjectUpdatedHandlers += handler;
                else
                {
                    // Scans the existing wrappers and returns without adding when one already
                    // points at the same method and target. Calling MyInitializeThis twice on one
                    // instance therefore still leaves a single subscription.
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
                // Matching is by wrapped method and original target, because the list holds
                // wrappers and never the delegate being removed; only the first match is removed.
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
        /// Invokes every wrapper in turn; nothing happens when no instance has subscribed.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers(sender, e);
        }

        /// <summary>
        /// Private, so instances come only from the data portal or from deserialization; both paths
        /// call MyInitializeThis.
        /// </summary>
        private Permission()
        {
            MyInitializeThis();
        }

        public static Permission NewPermission(string GroupId)
        {
            // The group id reaches Child_Create as args[0].
            return Csla.DataPortal.CreateChild<Permission>(GroupId);
        }

        public static Permission NewPermission(PermissionData data)
        {
            // Child_Create first assigns GI and a fresh Id. InitializeFromData then overwrites
            // them with the stored values and marks the object as an existing child.
            Permission obj = Csla.DataPortal.CreateChild<Permission>(data.GI);
            obj.InitializeFromData(data);
            return obj;
        }

        /// <summary>
        /// Gets or sets selected object state
        /// </summary>
        [NonSerialized]
          private Boolean m_IsSelected;
        /// <summary>
        /// Selection state lives in a plain non-serialized field outside the registered properties.
        /// Setting it raises PropertyChanged only on a real change and never marks the object
        /// dirty. It comes back as false in a deserialized copy.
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

        #region Business Methods
        /// <summary>
        /// Id is the key: Child_Create generates it, Child_DeleteSelf deletes by it, GetIdValue
        /// returns it and ObjectUpdatedHandler matches other instances on it.
        /// </summary>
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

        public static readonly PropertyInfo<string> GIProperty = RegisterProperty<string>(
            new PropertyInfo<string>("GI", "GI"));
        /// <summary>
        /// Gets or sets the GI value
        /// </summary>
        public string GI
        {
            get { return GetProperty<string>(GIProperty); }
            set { SetProperty<string>(GIProperty, value); }
        }

        public static readonly PropertyInfo<string> GroupNameProperty = RegisterProperty<string>(
            new PropertyInfo<string>("GroupName", "Grupo"));
        /// <summary>
        /// Gets or sets the GroupName value
        /// </summary>
        public string GroupName
        {
            get { return GetProperty<string>(GroupNameProperty); }
            set { SetProperty<string>(GroupNameProperty, value); }
        }

        public static readonly PropertyInfo<EntityTypes> EntityTypeProperty = RegisterProperty<EntityTypes>(
            new PropertyInfo<EntityTypes>("EntityType", "Tipo entidade", EntityTypes.None));
        public EntityTypes EntityType
        {
            get { return GetProperty<EntityTypes>(EntityTypeProperty); }
            set { SetProperty<EntityTypes>(EntityTypeProperty, value); }
        }

        public static readonly PropertyInfo<string> EntityNameProperty = RegisterProperty<string>(
            new PropertyInfo<string>("EntityName", "Entidade", string.Empty));
        public string EntityName
        {
            get { return GetProperty<string>(EntityNameProperty); }
            set { SetProperty<string>(EntityNameProperty, value); }
        }

        public string DisplayName
        {
            // Appends the member after a dot only when one is set. For example, EntityName
            // Customer with MemberName Name gives Customer.Name, and with an empty MemberName
            // gives Customer.
            get { return this.EntityName + (this.MemberName.Length > 0 ? "." + this.MemberName : string.Empty); }
        }

        public static readonly PropertyInfo<string> MemberNameProperty = RegisterProperty<string>(
            new PropertyInfo<string>("MemberName", "", string.Empty));
        /// <summary>
        /// Gets or sets the MemberName value
        /// </summary>
        public string MemberName
        {
            get { return GetProperty<string>(MemberNameProperty); }
            set { SetProperty<string>(MemberNameProperty, value); }
        }

        public static readonly PropertyInfo<string> InstanceIdProperty = RegisterProperty<string>(
            new PropertyInfo<string>("InstanceId", "Id. Objeto", string.Empty));
        /// <summary>
        /// Gets or sets the InstanceId value
        /// </summary>
        public string InstanceId
        {
            get { return GetProperty<string>(InstanceIdProperty); }
            set { SetProperty<string>(InstanceIdProperty, value); }
        }

        public static readonly PropertyInfo<PermissionTypes> PermissionTypesProperty = RegisterProperty<PermissionTypes>(
            new PropertyInfo<PermissionTypes>("PermissionTypes", "Permissões", BusObjects.PermissionTypes.None));
        /// <summary>
        /// Gets or sets the PermissionTypes value
        /// </summary>
        public PermissionTypes PermissionTypes
        {
            get { return GetProperty<PermissionTypes>(PermissionTypesProperty); }
            set
            {
                // The setter merges rather than replaces. A positive value is ORed into the
                // current flags, so setting Execute keeps the flags already held. A zero value
                // ANDs everything to zero and clears all flags. A negative value, such as the
                // bitwise complement of a flag, ANDs away only that flag.
                if (value > 0)
                    SetProperty<PermissionTypes>(PermissionTypesProperty, GetProperty<PermissionTypes>(PermissionTypesProperty) | value);
                else
                    SetProperty<PermissionTypes>(PermissionTypesProperty, GetProperty<PermissionTypes>(PermissionTypesProperty) & value);
            }
        }

        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(
            new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
        /// <summary>
        /// Gets or sets the ConcurrencyId value
        /// </summary>
        public int ConcurrencyId
        {
            get { return GetProperty<int>(ConcurrencyIdProperty); }
            set { SetProperty<int>(ConcurrencyIdProperty, value); }
        }

        /// <summary>
        /// Identity value reported to CSLA for this object.
        /// </summary>
        public override object GetIdValue()
        {
            return this.Id;
        }
        #endregion

        #region Factory Methods
        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            base.OnDeserialized(context);
            // Re-subscribes the deserialized copy to ObjectUpdated, whose handlers are held only
            // in the static list. The duplicate check in the add accessor keeps this to one
            // subscription.
            MyInitializeThis();
        }

        public void InitializeFromData(PermissionData data)
        {
            // Property checks are bypassed so the stored values load without per-property checks;
            // the rules run once afterwards.
            using (BypassPropertyChecks)
            {
                this.Id = data.Id;
                this.GI = data.GI;
                this.EntityType = data.EntityType;
                this.EntityName = data.EntityName;
                this.MemberName = data.MemberName;
                // Goes through the merging PermissionTypes setter rather than replacing the flags
                // directly.
                this.PermissionTypes = data.PermissionTypes;
                this.GroupName = data.GroupName;
                this.InstanceId = data.InstanceId;
                this.ConcurrencyId = data.ConcurrencyId;
                // tag object as old
                this.MarkOld();
                // make sure this object is marked as a child
                this.MarkAsChild();
            }
            // check all object rules and property rules
            ValidationRules.CheckRules();
        }
        #endregion

        #region Data Access
        private void MyInitializeThis()
        {
            // Both subscriptions are made here because this runs from the constructor and again
            // from OnDeserialized.
            ObjectUpdated += ObjectUpdatedHandler;
            Saved += Permission_Saved;
        }

        /// <summary>
        /// Runs on the instance that was saved; e.NewObject is the copy returned by the save. That
        /// copy gets a ConcurrencyId one above this instance's value, loaded without marking it
        /// dirty, so 4 becomes 5.
        /// </summary>
        private void Permission_Saved(object sender, Csla.Core.SavedEventArgs e)
        {
            ((Permission)e.NewObject).LoadProperty(ConcurrencyIdProperty, this.ConcurrencyId + 1);
            // Broadcasts the saved copy as the sender, with null EventArgs, so other instances
            // with the same Id pick up its values.
            RaiseObjectUpdated((Permission)e.NewObject, null);
        }

        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                // Reacts only to another instance with the same Id. A sender that is not a
                // Permission becomes null here, and the resulting exception goes to the catch
                // below.
                if (sender != this && (sender as Permission).Id == this.Id)
                {
                    Permission obj = (sender as Permission);
                    using (BypassPropertyChecks)
                    {
                        Csla.Core.ISupportUndo f = (this);
                        // Records the undo depth and unwinds every level so that undo snapshots
                        // cannot restore the old values over the copied ones. It then reopens the
                        // same number of levels, so with EditLevel 2 there are two CancelEdit
                        // calls and two BeginEdit calls.
                        var i = EditLevel;
                        while (EditLevel > 0)
                            f.CancelEdit();

                        this.GI = obj.GI;
                        this.EntityType = obj.EntityType;
                        this.EntityName = obj.EntityName;
                        this.MemberName = obj.MemberName;
                        this.GroupName = obj.GroupName;
                        this.InstanceId = obj.InstanceId;
                        // SetProperty replaces the flags outright, avoiding the merge the
                        // PermissionTypes setter would perform.
                        SetProperty<PermissionTypes>(PermissionTypesProperty, obj.PermissionTypes);
                        this.MarkOld();

                        for (; i > 0; i--)
                            f.BeginEdit();
                    }
                    ValidationRules.CheckRules();
                }
            }
            catch (Exception ex)
            {
                // Errors are shown here instead of propagating to the raiser and to the
                // subscribers still waiting to be called.
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Initializes a new child object.
        /// </summary>
        [Csla.RunLocalAttribute()]
        protected void Child_Create(object[] args)
        {
            using (BypassPropertyChecks)
            {
                // args[0] is the group id passed to CreateChild.
                this.GI = (string)args[0];
                // The new Id is a GUID with its dashes removed, 32 hexadecimal characters.
                this.Id = Guid.NewGuid().ToString().Replace("-", "");
            }
            ValidationRules.CheckRules();
        }

        private void Child_Update()
        {
            using (IDALPA dal = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    // The DAL update runs only when this object's own fields changed, but the
                    // commit runs either way. After an update the in-memory ConcurrencyId rises by
                    // one.
                    if (this.IsSelfDirty)
                    {
                        dal.Update_Permission(this);
                        this.ConcurrencyId += 1;
                    }
                    dal.CommitTransaction();
                }
            }
        }

        private void Child_Insert()
        {
            // A permission with no flags is not written to the database at all.
            if (this.PermissionTypes == BusObjects.PermissionTypes.None)
                return;

            using (IDALPA dal = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    dal.Insert_Permission(this);
                    this.ConcurrencyId += 1;
                    dal.CommitTransaction();
                }
            }
        }

        private void Child_DeleteSelf()
        {
            using (IDALPA dal = DALManager.GetDAL())
            {
                // Deletes by Id and commits inside its own DAL scope.
                dal.Delete_Permission(this.Id);
                dal.CommitTransaction();
            }
        }
        #endregion
    }
}
