/*
 * UserXGroup is a CSLA child object for one user's link to one group, built from UserXGroupData or
 * from a user Id. The Related flag drives saving: a linked item with no Id is inserted, and an
 * item with an Id that is no longer related is deleted and its Id cleared. Each child operation
 * opens its own IDALPA and commits it. A static weak ObjectUpdated event, like the group's,
 * refreshes other live instances with the same Id and GroupId.
 */
using System;
using System.Linq;
using Csla;
using Csla.Validation;
using BusinessPA.DAL;

using MineRex;
namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class UserXGroup : BusinessBase<UserXGroup>,IUGMember
    {
        #region "ObjectUpdate event implementation"
        /// <summary>
        /// Subscriber list shared by all UserXGroup instances. It holds only weak wrappers, so
        /// subscribers can still be collected.
        /// </summary>
        protected static System.EventHandler<System.EventArgs> ObjectUpdatedHandlers;
        protected static event System.EventHandler<System.EventArgs> ObjectUpdated {
            add {
                // The lambda removes a wrapper from the shared list. Later adds of the same method
                // and target return early instead of adding a duplicate.
                System.EventHandler<System.EventArgs> handler = Csla.Extensions.EventHandlerUtils.MakeWeak(value, unregisterAction: (eh) => ObjectUpdatedHandlers -= eh);
                if (ObjectUpdatedHandlers == null)
                    ObjectUpdatedHandlers += handler;
                else {
                    var list = ObjectUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < list.Count(); i++) {
                        var wh = list.ElementAt(i).Target as Csla.WeakEvents.IWeakEventHandler<System.EventArgs>;
                        if (wh.TargetHandler == value.Method && wh.OriginalTarget == value.Target)
                            return;
                    }
                    ObjectUpdatedHandlers += handler;
                }
            }
            // Removes the first wrapper matching the delegate's method and target. A null delegate
            // or an empty list changes nothing.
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
        public static void RaiseObjectUpdated(object sender, System.EventArgs e)
        {
            // Notifies all subscribers synchronously. It does nothing when the list is empty.
            if (ObjectUpdatedHandlers != null) ObjectUpdatedHandlers(sender, e);
        }
        #endregion
         
        #region "Fields"
        /// <summary>
        /// Set to a 32-character Guid string on creation. It is cleared to null when the link is
        /// deleted in Child_Update.
        /// </summary>
        public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id"));
        [System.ComponentModel.DataObjectField(true, true)]
        public string Id
        {
            get { return GetProperty(IdProperty); }
            set
            {
                SetProperty(IdProperty, value);
            }
        }

        public static readonly PropertyInfo<string> UserIdProperty = RegisterProperty<string>(new PropertyInfo<string>("UserId", "UserId"));
        public string UserId
        {
            get { return GetProperty(UserIdProperty); }
            set
            {
                SetProperty(UserIdProperty, value);
            }
        }

        
        public static readonly PropertyInfo<string> UserNameProperty = RegisterProperty<string>(new PropertyInfo<string>("UserName", "Usuário"));
        public string UserName
        {
            get { return GetProperty(UserNameProperty); }
            set { SetProperty(UserNameProperty, value); }
        }

        public static readonly PropertyInfo<string> UserCodeProperty = RegisterProperty<string>(new PropertyInfo<string>("UserCode", "Código do usuário"));
        public string UserCode
        {
            get { return GetProperty(UserCodeProperty); }
            set { SetProperty(UserCodeProperty, value); }
        }

        /// <summary>
        /// Set by the group's AddingNew handler for rows added to a group's collection.
        /// </summary>
        public static readonly PropertyInfo<string> GroupIdProperty = RegisterProperty<string>(new PropertyInfo<string>("GroupId", "Id. Grupo"));
        public string GroupId
        {
            get{ return GetProperty(GroupIdProperty); }
            set
            {
                SetProperty(GroupIdProperty, value);
            }       
        }

        public static readonly PropertyInfo<string> GroupNameProperty = RegisterProperty<string>(new PropertyInfo<string>("GroupName", "Grupo"));
        public string GroupName
        {
            get { return GetProperty(GroupNameProperty); }
            set{ SetProperty(GroupNameProperty, value); }
        }


        /// <summary>
        /// Marks whether the user should belong to the group. Child_Update compares it with whether
        /// an Id exists to decide between insert and delete.
        /// </summary>
        public static readonly PropertyInfo<bool> RelatedProperty = RegisterProperty<bool>(new PropertyInfo<bool>("Related", "Relacionado"));
        public bool Related
        {
            get { return GetProperty(RelatedProperty); }
            set { SetProperty(RelatedProperty, value); }
        }

        /// <summary>
        /// Incremented in memory after each insert of the link row.
        /// </summary>
        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
        public int ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }
        #endregion

        public string MemberTitle
        {
            get
            {
                // Example: UserCode "U01" and UserName "Admin" give "U01 Admin". A null code gives
                // " Admin", since null concatenates as empty.
                return this.UserCode + " " + this.UserName;
            }
        }

        /// <summary>
        /// UI selection state that is not serialized. PropertyChanged fires only on an actual
        /// change.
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

        public void MarkMeOld()
        {
            // Public wrapper around CSLA's protected MarkOld.
            MarkOld();
        }
        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            base.OnDeserialized(context);
            // Deserialization skips the constructor, so the copy subscribes to the shared update
            // event here.
            MyInitializeThis();
        }

        public override object GetIdValue()
        {
            return this.Id;
        }

        protected void ObjectUpdatedHandler(object sender, System.EventArgs e)
        {
            try
            {
                // Only a different instance with the same Id and the same GroupId triggers the
                // refresh. A non-UserXGroup sender throws and is reported below.
                if (sender != this && (sender as UserXGroup).Id == this.Id && (sender as UserXGroup).GroupId == this.GroupId)
                {
                    UserXGroup itemDeReferencia = sender as UserXGroup;
                    using (BypassPropertyChecks)
                    {
                        Csla.Core.ISupportUndo u = this;
                        int n;
                        // Example: at edit level 1, one CancelEdit reaches level 0 before the
                        // copy. One BeginEdit afterwards restores level 1, and pending edits are
                        // lost.
                        n = ((Csla.Core.IUndoableObject)this).EditLevel; //preserva o nível de edição e o acrescenta depois
                        while (((Csla.Core.IUndoableObject)this).EditLevel > 0)
                            u.CancelEdit();
                        this.UserId = itemDeReferencia.UserId;
                        this.UserName = itemDeReferencia.UserName;
                        this.UserCode = itemDeReferencia.UserCode;
                        this.GroupId = itemDeReferencia.GroupId;
                        this.GroupName = itemDeReferencia.GroupName;
                        this.Related = itemDeReferencia.Related;
                        this.ConcurrencyId = itemDeReferencia.ConcurrencyId;
                        // The refreshed values count as persisted, so the copy is neither new nor
                        // dirty.
                        this.MarkOld();
                        while (n > 0)
                        {
                            u.BeginEdit();
                            n--;
                        }
                    }
                    ValidationRules.CheckRules();
                }
            }
            catch (System.Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        #region "Factory Methods"
       
        private UserXGroup()
        {/* force use of factory methods */
            MyInitializeThis(); 
        }
        /// <summary>
        /// Subscribes through the add accessor, which ignores a second subscription of the same
        /// method and target.
        /// </summary>
        private void MyInitializeThis()
        {
            ObjectUpdated += new EventHandler<System.EventArgs>(ObjectUpdatedHandler);
        }
        public static UserXGroup NewUserXGroup(string UserId)
        {
            // CreateChild runs Child_Create with the user Id as args[0].
            return Csla.DataPortal.CreateChild<UserXGroup>(UserId);
        }
        public static UserXGroup NewUserXGroup(UserXGroupData data)
        {
            // The Id generated during creation is overwritten by data.Id. If data.Id is empty,
            // Child_Update treats the item as not yet stored.
            UserXGroup objeto = Csla.DataPortal.CreateChild<UserXGroup>(data.UserId);
            objeto.InitializeFromData(data);
            return objeto;
        }
        public void InitializeFromData(UserXGroupData data)
        {
            using (BypassPropertyChecks)
            {
                this.Id = data.Id;
                this.UserId = data.UserId;
                this.UserName = data.UserName;
                this.UserCode = data.UserCode;
                this.GroupId = data.GroupId;
                this.Related = data.Related;
                this.GroupName = data.GroupName;
                this.ConcurrencyId = data.ConcurrencyId;
                // MarkAsChild and then MarkOld make the item a persisted child, so saving the
                // parent routes it to Child_Update, not Child_Insert.
                MarkAsChild();
                this.MarkOld();
            }
            ValidationRules.CheckRules();
        }
        #endregion



        protected void Child_Create(object[] args)
        {
            using (BypassPropertyChecks)
            {
                // Takes the user Id from the first argument and generates a 32-character Id: a
                // 36-character Guid string minus its 4 hyphens.
                this.UserId = (string)args[0];
                this.Id = System.Guid.NewGuid().ToString().Replace("-", "");
            }

            ValidationRules.CheckRules();
        }

        private void  Child_Insert(object[] args)
        {
           using (IDALPA dataMapper = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {

                    // Generates Uid if it's empty
                    if (string.IsNullOrEmpty(this.Id))
                        this.Id = System.Guid.NewGuid().ToString().Replace("-", "");

                    dataMapper.Insert_UserXGroup(this);
                    this.ConcurrencyId += 1;
                    dataMapper.CommitTransaction();
                }
          }
        }
        /// <summary>
        /// Only two of the four cases write anything. No Id with Related set gives a new Id, an
        /// insert and ConcurrencyId+1. An Id with Related cleared gives a delete and a null Id. An
        /// Id with Related still set, or no Id with Related cleared, only commits.
        /// </summary>
        private void Child_Update(object[] args)
        {
            using (IDALPA dataMapper = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    if (string.IsNullOrEmpty(this.Id))
                    {
                        if (this.Related)
                        {
                            this.Id = System.Guid.NewGuid().ToString().Replace("-", "");
                            dataMapper.Insert_UserXGroup(this);
                            this.ConcurrencyId += 1;
                        }
                    }
                    else
                        if (!this.Related)
                        {
                            dataMapper.Delete_UserXGroup(this.Id);
                            this.Id = null;
                        }
                    dataMapper.CommitTransaction();
                }
            }
        }

        private void  Child_DeleteSelf()
        {
           using (IDALPA dataMapper = DALManager.GetDAL())
            {
                // Deletes the link row by the current Id and commits on its own DAL instance.
                dataMapper.Delete_UserXGroup(this.Id);
                dataMapper.CommitTransaction();
            }
        }
    }
}
