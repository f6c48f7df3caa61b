/*
 * USERGROUP is a CSLA editable business object for a named user group. It lazily loads two child
 * collections: user memberships and permissions. Factory methods go through the DataPortal. Create
 * makes a 32-character Id, Fetch reads the row by Id through IDALPA, and Insert/Update write the
 * row, bump ConcurrencyId and save loaded children before one commit. A static weak ObjectUpdated
 * event, shared by every instance, is raised after each fetch and save. Any other live instance
 * with the same Id then copies the sender's values, which keeps in-memory copies of one group in
 * step.
 */
using System;
using System.Linq;
using Csla;
using Csla.Validation;
using BusinessPA.DAL;
using System.IO;
using MineRex;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class USERGROUP : BusinessBase<USERGROUP>,IUGMember
    {

           
    #region "ObjectUpdate event implementation"
        /// <summary>
        /// Holds the subscriber list shared by all USERGROUP instances. Each entry is a weak
        /// wrapper from MakeWeak, so this static reference does not keep a subscribing instance
        /// alive.
        /// </summary>
        protected static System.EventHandler<System.EventArgs> ObjectUpdatedHandlers;
        protected static event System.EventHandler<System.EventArgs> ObjectUpdated {
            add {
                // The unregisterAction lambda removes a given wrapper from the static list. That
                // lets a wrapper drop out without the original delegate being passed to remove.
                System.EventHandler<System.EventArgs> handler = Csla.Extensions.EventHandlerUtils.MakeWeak(value, unregisterAction: (eh) => ObjectUpdatedHandlers -= eh);
                if (ObjectUpdatedHandlers == null)
                    ObjectUpdatedHandlers += handler;
                else {
                    // Skips the add when a wrapper for the same method and target already exists,
                    // so one instance is never notified twice. This relies on every entry being a
                    // wrapper stored by this accessor.
                    var list = ObjectUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < list.Count(); i++) {
                        var wh = list.ElementAt(i).Target as Csla.WeakEvents.IWeakEventHandler<System.EventArgs>;
                        if (wh.TargetHandler == value.Method && wh.OriginalTarget == value.Target)
                            return;
                    }
                    ObjectUpdatedHandlers += handler;
                }
            }
            // Looks for the wrapper whose method and original target match the given delegate and
            // removes only the first match. A null delegate or an empty list changes nothing.
            remove {
                if (ObjectUpdatedHandlers == null) return;
                if (value != null)
                {
                    var temp = value.Target;
                    var list = ObjectUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < list.Count(); i++)
                    {
                        var handler = list.ElementAt(i) as System.EventHandler<System.EventArgs>;
                        var wh = handler.Target as Csla.WeakEvents.IWeakEventHandler<System.EventArgs>;
                        if (wh.TargetHandler == value.Method && wh.OriginalTarget == value.Target)
                        {
                            ObjectUpdatedHandlers -= handler;
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Calls every current subscriber synchronously with the given sender. It does nothing when
        /// no instance is subscribed.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, System.EventArgs e)
        {
            if (ObjectUpdatedHandlers != null) ObjectUpdatedHandlers(sender, e);
        }
        #endregion

        /// <summary>
        /// Satisfies IUGMember by showing the group under its Name.
        /// </summary>
        public string MemberTitle
        {
            get
            {
                return this.Name;
            }
        }

        /// <summary>
        /// Selection is UI-only state: it is not serialized and reads as false after a data portal
        /// round trip. PropertyChanged fires only on an actual change.
        /// </summary>
        [NonSerialized]
        private bool m_IsSelected;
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

        #region"Campos"
        
        /// <summary>
        /// Defaults to an empty string. The business rules require a non-empty value of at most 32
        /// characters, which matches the Guid-based Id made in DataPortal_Create.
        /// </summary>
        public static readonly Csla.PropertyInfo<string> IdProperty = RegisterProperty<string>(new Csla.PropertyInfo<string>("Id", "Id", ""));
        /// <summary>
        /// Gets or sets valor
        /// </summary>
        [System.ComponentModel.DataObjectField(true, true)]
        public string Id
        {
            get { return GetProperty(IdProperty); }
            set { SetProperty(IdProperty, value); }
        }

        public static readonly PropertyInfo<string> NameProperty = RegisterProperty<string>(new PropertyInfo<string>("Name", "Grupo"));
        /// <summary>
        /// Gets or sets Name
        /// </summary>
        public string Name
        {
            get { return GetProperty(NameProperty); }
            set { SetProperty(NameProperty, value); }
        }

        /// <summary>
        /// A group that has never been loaded starts as active.
        /// </summary>
        public static readonly PropertyInfo<bool> ActiveProperty = RegisterProperty<bool>(new PropertyInfo<bool>("Active", "Ativo", true));
        /// <summary>
        /// Gets or sets Ativo
        /// </summary>
        public bool Active
        {
            get { return GetProperty(ActiveProperty); }
            set { SetProperty(ActiveProperty, value); }
        }

        /// <summary>
        /// Registered as a lazily loaded child, so it is absent until the getter first runs.
        /// </summary>
        public static readonly PropertyInfo<colUserXGroup> UsersXGroupProperty = RegisterProperty<colUserXGroup>(new PropertyInfo<colUserXGroup>("UsersXGroup", "Usuários", null, RelationshipTypes.Child | RelationshipTypes.LazyLoad));
        /// <summary>
        /// Gets or sets UserXGroup
        /// </summary>
        public colUserXGroup UsersXGroup
        {
            get
            {
                // On first read, or when the field holds null, a new group gets an empty
                // collection and a persisted group fetches its memberships by Id. LoadProperty
                // stores the collection without marking the group dirty.
                if (!FieldManager.FieldExists(UsersXGroupProperty) || ReadProperty(UsersXGroupProperty) == null)
                {
                    colUserXGroup o;
                    if (this.IsNew)
                    {
                        o = colUserXGroup.NewcolUserXGroup();
                        // Hooks AddingNew so rows added to the collection are stamped with this
                        // group's Id.
                        o.AddingNew += new System.ComponentModel.AddingNewEventHandler(OnUserXGroupAddingNew);
                        LoadProperty(UsersXGroupProperty, o);
                    }
                    else
                    {
                        o = colUserXGroup.GetcolUserXGroup(this.Id);
                        o.AddingNew += new System.ComponentModel.AddingNewEventHandler(OnUserXGroupAddingNew);
                        LoadProperty(UsersXGroupProperty, o);
                    }
                    
                }

                return GetProperty(UsersXGroupProperty);
            }
            set { SetProperty(UsersXGroupProperty, value); }
        }

        
        /// <summary>
        /// Copied from the database on fetch. It is incremented in memory after every insert, and
        /// after every update that writes the group row.
        /// </summary>
        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
        /// <summary>
        /// Gets or sets valor
        /// </summary>
        public int ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }


        /// <summary>
        /// Public wrappers around CSLA's protected MarkClean and MarkDirty.
        /// </summary>
        public void MarkMeClean()
        {
            base.MarkClean();
        }
        public void MarkMeDirty()
        {
            base.MarkDirty();
        }
        /// <summary>
        /// Stamps each new membership with this group's Id. Any exception, such as the new object
        /// not being a UserXGroup, goes to Util.ShowEventHandlerError instead of escaping the
        /// event.
        /// </summary>
        public void OnUserXGroupAddingNew(object sender, System.ComponentModel.AddingNewEventArgs e)
        {
            try
            {
                
                (e.NewObject as UserXGroup).GroupId = this.Id;
            }
            catch (System.Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        public static readonly Csla.PropertyInfo<colPermission> PermissionsProperty = RegisterProperty<colPermission>(new Csla.PropertyInfo<colPermission>("Permissions", "Permissões", null, RelationshipTypes.Child | RelationshipTypes.LazyLoad));
        public colPermission Permissions
        {
            get
            {
                // Fetches permissions by Id with the flag true on first read, even for a new
                // group. LoadProperty keeps the fetch from dirtying the group.
                if(!FieldManager.FieldExists(PermissionsProperty) || ReadProperty(PermissionsProperty) == null)
                {
                    
                    colPermission o= colPermission.GetcolPermission(this.Id, true);
                        LoadProperty(PermissionsProperty, o);
                    
                }
                return GetProperty(PermissionsProperty);
            }
            // Protected so that only the class itself, for example ObjectUpdatedHandler, can swap
            // in a whole collection.
            protected set { SetProperty(PermissionsProperty, value); }
        }
        #endregion

        #region "Override Methods"
        
        /// <summary>
        /// Subscribes to the shared update event and to this object's own events. Deserialized
        /// copies skip this constructor and subscribe in OnDeserialized.
        /// </summary>
        private USERGROUP()
        {
            /* force use of factory methods */
            MyInitializeThis();

        }

        protected void ObjectUpdatedHandler(object sender, System.EventArgs e)
        {
            try
            {
                // Reacts only to a different USERGROUP reference with the same Id. A null or
                // non-USERGROUP sender throws and is reported by the catch below.
                if (sender != this && (sender as USERGROUP).Id == this.Id)
                {
                    USERGROUP itemDeReferencia = sender as USERGROUP;
                    using (BypassPropertyChecks)
                    {
                        Csla.Core.ISupportUndo u = this;
                        int n;
                        // Example: at edit level 2, two CancelEdit calls bring the level to 0, so
                        // the copied values become the base state. Two BeginEdit calls then
                        // restore level 2, so the caller's later ApplyEdit/CancelEdit calls still
                        // balance. Pending edits are discarded.
                        n = ((Csla.Core.IUndoableObject)this).EditLevel; //preserva o nível de edição e o acrescenta depois
                        while (((Csla.Core.IUndoableObject)this).EditLevel > 0)
                            u.CancelEdit();
                        this.Name = itemDeReferencia.Name;
                        this.ConcurrencyId = itemDeReferencia.ConcurrencyId;
                        this.Active = itemDeReferencia.Active;
                        // Clones the sender's permissions so the two instances never share one
                        // collection. Reading itemDeReferencia.Permissions can trigger its lazy
                        // fetch.
                        colPermission m =itemDeReferencia.Permissions.Clone();
                        // CSLA does not allow CancelEdit on a child list. The clone is therefore
                        // unmarked as a child, unwound to edit level 0, then marked as a child
                        // again before it is assigned.
                        m.UnmarkAsChild();
                        while(((Csla.Core.IUndoableObject)m).EditLevel>0)
                            m.CancelEdit();
                        m.MarkMeAsChild();
                        this.Permissions = m;
                        this.Permissions.AddingNew += new System.ComponentModel.AddingNewEventHandler(OnPermissionsAddingNew);


                        // Marks the refreshed copy as persisted and not dirty, matching the saved
                        // or fetched sender.
                        this.MarkOld();
                        while (n > 0)
                        {
                            u.BeginEdit();
                            n--;
                        }
                    }
                    // Runs outside BypassPropertyChecks so every rule is re-evaluated against the
                    // copied values.
                    ValidationRules.CheckRules();
                }
            }
            catch (System.Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        public static USERGROUP NewUSERGROUP()
        {
            // Create runs DataPortal_Create locally and yields a new Id. MarkClean leaves the
            // object new but not dirty until a property is edited.
            USERGROUP obj = Csla.DataPortal.Create<USERGROUP>();
            obj.MarkClean();
            return obj;
        }

        public static USERGROUP NewUSERGROUP(USERGROUPData data)
        {
            // Starts from a new object, then overwrites its Id and values from data.
            // InitializeFromData marks it old, so a later Save updates instead of inserting.
            USERGROUP obj = NewUSERGROUP();
            obj.InitializeFromData(data);
            return obj;
        }
        public void InitializeFromData(USERGROUPData data)
        {

            // Copies only the group row's fields. The child collections still load lazily from the
            // database by the copied Id.
            using (BypassPropertyChecks)
            { 
                this.Id = data.Id;
                this.Name = data.Name;
                this.Active = data.Active;
                this.ConcurrencyId = data.ConcurrencyId;

                this.MarkOld();
            }

            ValidationRules.CheckRules();
        }
        public static USERGROUP GetUSERGROUP(String GroupId)
        {
            // Raising the event right after the fetch makes every other live instance with this Id
            // take on the freshly read values.
            USERGROUP obj = DataPortal.Fetch<USERGROUP>(new SingleCriteria<USERGROUP, String>(GroupId));   
            RaiseObjectUpdated(obj, null);
            return obj;
        }
        public static void DeleteUSERGROUP(String GroupId)
        {
            // Deletes straight from the database by Id through DataPortal_Delete, without loading
            // the object.
            DataPortal.Delete(new SingleCriteria<USERGROUP, String>(GroupId));
        }
        public void OnPermissionsAddingNew(object sender, System.ComponentModel.AddingNewEventArgs e)
        {
            {
                try
                {
                    (e.NewObject as Permission).GI = this.Id; ;
                }
                catch (System.Exception ex)
                {
                    Util.ShowEventHandlerError(ex);
                }
            }
        }



        /// <summary>
        /// RunLocal keeps creation on the client with no DAL call. A Guid string is 36 characters;
        /// removing its 4 hyphens leaves exactly 32 hexadecimal characters, the rule's maximum.
        /// </summary>
        [Csla.RunLocal]
        protected override void DataPortal_Create()
        {
            using (BypassPropertyChecks)
            {
                this.Id = System.Guid.NewGuid().ToString().Replace("-", "");
            }
            ValidationRules.CheckRules();
        }

        protected override void DataPortal_DeleteSelf()
        {
            // Runs when a deleted object is saved, reusing the criteria-based delete with this
            // object's own Id.
            this.DataPortal_Delete(new SingleCriteria<USERGROUP, String>(this.Id));
        }

        protected override void DataPortal_Delete(object criteria)
        {

            using (IDALPA dataMapper = DALManager.GetDAL())
            {
                // The criteria must be a SingleCriteria<USERGROUP, String>. Any other type makes
                // crit null and the next line throws.
                SingleCriteria<USERGROUP, String> crit = criteria as SingleCriteria<USERGROUP, String>;
                dataMapper.Delete_USERGROUP(crit.Value);
                dataMapper.CommitTransaction();
            }

        }

        protected override void DataPortal_Fetch(object criteria)
        {
            SingleCriteria<USERGROUP, String> crit = criteria as SingleCriteria<USERGROUP, String>;
            using (IDALPA dataMapper = DALManager.GetDAL())
            {
                USERGROUPData data = dataMapper.Fetch_USERGROUP(crit.Value);
                // The transaction is committed before the null check. A missing group then
                // surfaces as an exception naming the requested Id.
                dataMapper.CommitTransaction();
                if (data == null)
                {
                    throw new System.Exception("Não foi encontrado o grupo de usuários com identificação " + crit.Value);
                }
                using (BypassPropertyChecks)
                {
                    this.Id = data.Id;
                    this.Name = data.Name;
                    this.Active = data.Active;
                    this.ConcurrencyId = data.ConcurrencyId;
                }
            }
            // MarkOld makes the fetched object count as persisted and clean.
            MarkOld();
        }
        protected override void DataPortal_Insert()
        {
            using (IDALPA dataMapper = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    // The row is written before ConcurrencyId is incremented. UpdateChildren then
                    // saves only the child collections that were lazily loaded, and all of it
                    // happens before the single commit below.
                    dataMapper.Insert_USERGROUP(this);
                    this.ConcurrencyId += 1;
                    FieldManager.UpdateChildren(this);
                    dataMapper.CommitTransaction();
                }
            }
            
        }
        protected override void DataPortal_Update()
        {
            using (IDALPA dataMapper = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    // The group row and its ConcurrencyId are touched only when the group's own
                    // fields changed. Changes confined to members or permissions go only through
                    // UpdateChildren.
                    if (this.IsSelfDirty)
                    {

                        dataMapper.Update_USERGROUP(this);
                        this.ConcurrencyId += 1;
                    }
                    FieldManager.UpdateChildren(this);
                    dataMapper.CommitTransaction();
                }
            }
        }
        protected override void AddAuthorizationRules()
        {
        }

        protected static void AddObjectAuthorizationRules()
        {
        }
        protected override void AddBusinessRules()
        {
                base.AddBusinessRules();
            // The length rule has priority 1, so with CSLA's default processing it is skipped once
            // the priority-0 required rule has already failed.
            ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(IdProperty));
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(IdProperty, 32), 1);
            RuleHandler nameIsNotNullOrWithOnlyWhiteSpace = (o, r) =>
            {
                var group = (USERGROUP)o;
                // Fails for null, empty or whitespace-only names. For example, "   " trims to
                // length 0.
                if (group.Name == null || group.Name.Trim().Length == 0)
                {
                    r.Description = "Nome não pode ser nulo.";
                    return false;
                }
                return true;
            };
            ValidationRules.AddRule(nameIsNotNullOrWithOnlyWhiteSpace, new RuleArgs(NameProperty));

            RuleHandler nameCantBeSysAdmin = (o, r) =>
            {
                var group = (USERGROUP)o;
                // The comparison is made after trimming and is case-sensitive. " SysAdmin " is
                // rejected, while "sysadmin" passes.
                if (group.Name != null && group.Name.Trim() == "SysAdmin")
                {
                    r.Description = "'SysAdmin' é um nome reservado e não pode ser usado como nome de grupo.";
                    return false;
                }
                return true;
            };
            ValidationRules.AddRule(nameCantBeSysAdmin, new RuleArgs(NameProperty));
        }


        public override object GetIdValue()
        {
            // CSLA uses this value for identity, so two instances with the same Id count as the
            // same object.
            return this.Id;
        }
       protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
           base.OnDeserialized(context);
            // Event subscriptions are not restored by deserialization. Re-subscribing puts the
            // copy returned by the data portal back into the shared update event.
            MyInitializeThis();
            
        }
    #endregion
       public void MarkMeOld()
        {
            MarkOld();
        }

        private void MyInitializeThis()
        {
            ObjectUpdated += new EventHandler<System.EventArgs>(ObjectUpdatedHandler);
            ChildChanged += new System.EventHandler<Csla.Core.ChildChangedEventArgs>(OnChildChanged);
            Saved += new EventHandler<Csla.Core.SavedEventArgs>(USERGROUP_Saved);
            
        }
        /// <summary>
        /// Re-checks the rules attached to "Permissions" when the change comes from a group whose
        /// Permissions is this group's collection. Reading Permissions here can trigger the lazy
        /// fetch.
        /// </summary>
        void OnChildChanged(Object sender, Csla.Core.ChildChangedEventArgs e)
        {
            try
            {
                USERGROUP sen = sender as USERGROUP;
                if (sen != null && sen.Permissions==Permissions)
                {
                    ValidationRules.CheckRules("Permissions");
                }
            }
            catch (System.Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        
        void USERGROUP_Saved(object sender, Csla.Core.SavedEventArgs e)
        {
            // Save returns a new object, which is raised as the sender. Other instances with the
            // same Id, including the pre-save object, then take on its values such as the
            // incremented ConcurrencyId.
            USERGROUP.RaiseObjectUpdated(e.NewObject as USERGROUP, null);
        }
 
    }
}
