/*
 * Holds one registration record for a schema, identified by SCHAId, with a registrant name, a
 * version, a subversion and a key, and checks whether the key matches those fields. The factories
 * create it as a root or as a child through the CSLA data portal. The DataPortal_ and Child_
 * methods hand each operation to a DAL context from DALManager.GetDAL and commit it. Instances
 * share a static weak event: after any instance is saved, every other live instance with the same
 * Id copies the saved values. The key check is also a validation rule on RegistrationKey, so an
 * object with a missing or mismatched key stays invalid.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Csla;
using Csla.Serialization;
using Csla.Data;
using BusinessPA.DAL;
using MineRex;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class SCHARegistration : BusinessBase<SCHARegistration>
    {
        #region Object Updated Event

        /// <summary>
        /// Static invocation list shared by all instances. It only ever receives the weak wrappers
        /// built in the add accessor, and the casts in both accessors rely on that.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        /// <summary>
        /// The custom accessors store subscribers weakly, so the static list does not keep every
        /// instance alive. The unregister callback removes a wrapper once its target is gone.
        /// </summary>
        protected static event EventHandler<EventArgs> ObjectUpdated
        {
            add
            {
                EventHandler<EventArgs> weakHandler = Csla.Extensions.EventHandlerUtils.MakeWeak<EventArgs>(value,
                    new Csla.WeakEvents.UnregisterCallback<EventArgs>(eh => { ObjectUpdatedHandlers -= eh; }));
                // The first subscriber is added directly, with no duplicate scan.
                if (ObjectUpdatedHandlers == null)
                {
                    ObjectUpdatedHandlers += weakHandler;
                    return;
                }
                // Returns without adding when an existing wrapper already holds the same method on
                // the same target, so a repeated subscription adds no second call.
                Delegate[] handlers = ObjectUpdatedHandlers.GetInvocationList();
                for (int i = 0; i < handlers.Length; i++)
                {
                    Csla.WeakEvents.IWeakEventHandler<EventArgs> weak = (Csla.WeakEvents.IWeakEventHandler<EventArgs>)handlers[i].Target;
                    if ((object)weak.TargetHandler == (object)value.Method && weak.OriginalTarget == value.Target)
                        return;
                }
                ObjectUpdatedHandlers += weakHandler;
            }
            // Removes only the first wrapper whose method and target match the given delegate. A
            // null delegate or an empty list does nothing.
            remove
            {
                if (ObjectUpdatedHandlers == null)
                    return;
                if (value != null)
                {
                    Delegate[] handlers = ObjectUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < handlers.Length; i++)
                    {
                        EventHandler<EventArgs> handler = (EventHandler<EventArgs>)handlers[i];
                        Csla.WeakEvents.IWeakEventHandler<EventArgs> weak = (Csla.WeakEvents.IWeakEventHandler<EventArgs>)handler.Target;
                        if ((object)weak.TargetHandler == (object)value.Method && weak.OriginalTarget == value.Target)
                        {
                            ObjectUpdatedHandlers -= handler;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls every registered wrapper synchronously. The Saved handler passes the newly saved
        /// object as sender and null as the arguments.
        /// </summary>
        internal static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers.Invoke(sender, e);
        }

        #endregion

        /// <summary>
        /// Private, so instances come only from the data portal or the factories below. This path
        /// and OnDeserialized both wire up the Saved and ObjectUpdated subscriptions.
        /// </summary>
        private SCHARegistration()
        {
            MyInitializeThis();
        }

        #region Business Methods

        #region Properties and Methods

        /// <summary>
        /// Filled in by DataPortal_Create or Child_Create as a GUID string with the hyphens
        /// removed, which is 32 hex digits.
        /// </summary>
        internal static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id"));
        [System.ComponentModel.DataObjectField(true, true)]
        internal string Id
        {
            get { return GetProperty(IdProperty); }
            set { SetProperty(IdProperty, value); }
        }

        /// <summary>
        /// GetRegistration fetches by this value, and it is part of the string that the key must
        /// match.
        /// </summary>
        internal static readonly PropertyInfo<string> SCHAIdProperty = RegisterProperty<string>(new PropertyInfo<string>("SCHAId", "SCHAId"));
        internal string SCHAId
        {
            get { return GetProperty(SCHAIdProperty); }
            set { SetProperty(SCHAIdProperty, value); }
        }

        internal static readonly PropertyInfo<string> RegistrationNameProperty = RegisterProperty<string>(new PropertyInfo<string>("RegistrationName", "Registrado por"));
        internal string RegistrationName
        {
            get { return GetProperty(RegistrationNameProperty); }
            set { SetProperty(RegistrationNameProperty, value); }
        }

        /// <summary>
        /// Defaults to 1. VerifyRegistrationInfo and GenerateRegistrationKey both reject values
        /// below 1.
        /// </summary>
        internal static readonly PropertyInfo<int> VersionProperty = RegisterProperty<int>(new PropertyInfo<int>("Version", "Versão", 1));
        internal int Version
        {
            get { return GetProperty(VersionProperty); }
            set { SetProperty(VersionProperty, value); }
        }

        /// <summary>
        /// Defaults to 0 and has no range check of its own.
        /// </summary>
        internal static readonly PropertyInfo<int> SubversionProperty = RegisterProperty<int>(new PropertyInfo<int>("Subversion", "Subversão", 0));
        internal int Subversion
        {
            get { return GetProperty(SubversionProperty); }
            set { SetProperty(SubversionProperty, value); }
        }

        internal static readonly PropertyInfo<byte[]> RegistrationKeyProperty = RegisterProperty<byte[]>(new PropertyInfo<byte[]>("RegistrationKey", "Chave de registro"));
        internal byte[] RegistrationKey
        {
            get { return GetProperty(RegistrationKeyProperty); }
            set { SetProperty(RegistrationKeyProperty, value); }
        }

        /// <summary>
        /// Recomputed on every read rather than stored, so it reflects the current name, schema,
        /// versions and key.
        /// </summary>
        internal bool RegisteredSchema
        {
           get { return VerifyRegistrationInfo(); }
        }

        #endregion

        #region Data Access

        /// <summary>
        /// RunLocal makes the data portal run creation on the client. No database call is made;
        /// only a fresh Id is set.
        /// </summary>
        [RunLocal]
        protected override void DataPortal_Create()
        {
            using (BypassPropertyChecks)
            {
                this.Id = Guid.NewGuid().ToString().Replace("-", "");
            }

            // With no key or name yet, this leaves the key rule broken, so a new object is invalid
            // until valid registration data is set.
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Sends the Id as single-value criteria back through the data portal, which ends in
        /// DataPortal_Delete below.
        /// </summary>
        protected override void DataPortal_DeleteSelf()
        {
            DataPortal.Delete(new SingleCriteria<SCHARegistration, string>(this.Id));
        }

        /// <summary>
        /// Delete an existing item in Database
        /// </summary>
        /// <param name="criteria">Filter criteria</param>
        protected override void DataPortal_Delete(object criteria)
        {
            using (var ctx = DALManager.GetDAL())
            {
                // Expects the SingleCriteria built by DataPortal_DeleteSelf; its Value is the
                // record Id.
                SingleCriteria<SCHARegistration, string> crit = criteria as SingleCriteria<SCHARegistration, string>;
                ctx.Delete_SCHARegistration(crit.Value);
                ctx.CommitTransaction();
            }
        }

        /// <summary>
        /// Insert new Items into the Database
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (var ctx = DALManager.GetDAL())
            {
                ctx.Insert_SCHARegistration(this);
                ctx.CommitTransaction();
            }
        }

        /// <summary>
        /// Update Existing object in Database
        /// </summary>
        protected override void DataPortal_Update()
        {
            using (var ctx = DALManager.GetDAL())
            {
                // Writes only when the object's own fields changed, but the transaction is
                // committed either way.
                if (this.IsSelfDirty)
                {
                    ctx.Update_SCHARegistration(this);
                }
                ctx.CommitTransaction();
            }
        }

        /// <summary>
        /// Fetch data from Database
        /// </summary>
        /// <param name="criteria">Filter Criteras</param>
        protected override void DataPortal_Fetch(object criteria)
        {
            using (var ctx = DALManager.GetDAL())
            {
                // GetRegistration passes the schema Id as criteria, so the lookup is by SCHAId,
                // not by the record Id.
                SCHARegistrationData args = ctx.Fetch_SCHARegistration(criteria as string);
                ctx.CommitTransaction();
                // When no record exists, the object keeps its defaults (Version 1, Subversion 0,
                // no Id).
                if (args == null) return;

                InitializeFromData(args);
            }
        }
        #endregion
        #endregion

        #region Child Data Access

        /// <summary>
        /// Reads only args[0], the schema Id. The version and subversion passed by
        /// NewChildSCHARegistration are not applied here.
        /// </summary>
        protected void Child_Create(object[] args)
        {
            using (BypassPropertyChecks)
            {
                SCHAId = (string)args[0];
                this.Id = Guid.NewGuid().ToString().Replace("-", "");
            }

            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Update Existing object in Database
        /// </summary>
        private void Child_Update()
        {
            // Unlike DataPortal_Update, this writes without checking IsSelfDirty.
            using (var ctx = DALManager.GetDAL())
            {
                ctx.Update_SCHARegistration(this);
                ctx.CommitTransaction();
            }
        }

        /// <summary>
        /// args[0] is the owning SCHA. Its Id is copied into SCHAId with property checks bypassed.
        /// </summary>
        private void Child_Insert(object[] args)
        {
            using (var ctx = DALManager.GetDAL())
            {
                ctx.Insert_SCHARegistration(this);

using (this.BypassPropertyChecks)
{
    this.SCHAId = ((SCHA)args[0]).Id;
}
                ctx.CommitTransaction();
            }
        }

        #endregion
        /// <summary>
        /// Exposes the protected MarkOld so outside code can make the next save an update instead
        /// of an insert.
        /// </summary>
        public void MarkMeOld()
        {
            this.MarkOld();
        }
        /// <summary>
        /// Runs DataPortal_Create, then assigns the three fields through the normal setters.
        /// </summary>
        internal static SCHARegistration NewSCHARegistration(string schaId, int version, int subversion)
        {
            SCHARegistration reg = DataPortal.Create<SCHARegistration>();
            reg.SCHAId = schaId;
            reg.Version = version;
            reg.Subversion = subversion;
            return reg;
        }
        /// <summary>
        /// InitializeFromData then overwrites every field, including the generated Id, and marks
        /// the object old, so a save updates the existing row.
        /// </summary>
        internal static SCHARegistration NewSCHARegistration(SCHARegistrationData data)
        {
            SCHARegistration reg = NewSCHARegistration(data.SCHAId, data.Version, data.Subversion);
            reg.InitializeFromData(data);
            return reg;
        }

        internal static SCHARegistration NewChildSCHARegistration(string schaId, int version, int subversion)
        {
            return DataPortal.CreateChild<SCHARegistration>(new object[] { schaId, version, subversion });
        }

        /// <summary>
        /// As with the root overload, the generated Id is replaced by the data's values and the
        /// object is marked old.
        /// </summary>
        internal static SCHARegistration NewChildSCHARegistration(SCHARegistrationData data)
        {
            SCHARegistration reg = NewChildSCHARegistration(data.SCHAId, data.Version, data.Subversion);
            reg.InitializeFromData(data);
            return reg;
        }

        private void MyInitializeThis()
        {
            // Saved fires on the object that was saved. Forwarding it to the static event lets
            // every other live copy pick up the result.
            this.Saved += new EventHandler<Csla.Core.SavedEventArgs>(SCHARegistration_Saved);
            ObjectUpdated += new EventHandler<EventArgs>(ObjectUpdatedHandler);
        }


        void SCHARegistration_Saved(object sender, Csla.Core.SavedEventArgs e)
        {
            RaiseObjectUpdated(e.NewObject, null);
        }

        internal void InitializeFromData(SCHARegistrationData data)
        {
            using (BypassPropertyChecks)
            {
                Id = data.Id;
                SCHAId = data.SCHAId;
                RegistrationName = data.RegistrationName;
                Version = data.Version;
                Subversion = data.Subversion;
                RegistrationKey = data.RegistrationKey;
                // Marking old here makes a later save call Update rather than Insert. Rules then
                // run once on the full set of loaded values.
                this.MarkOld();
            }
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// The constructor does not run on deserialization, so the subscriptions are re-created
        /// here and the rules are checked again.
        /// </summary>
        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Receives every saved SCHARegistration, but acts only when the sender is a different
        /// instance with the same Id.
        /// </summary>
        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                SCHARegistration registration = sender as SCHARegistration;
                if ((sender != this) && (registration.Id == this.Id))
                {
                    using (BypassPropertyChecks)
                    {
                        // Edit levels are unwound first so the copied values become the base
                        // state, which a later cancel will not discard. The same number of
                        // BeginEdit calls then restores the stack. For example, an object two
                        // levels deep gets two CancelEdit calls, the copy, and then two BeginEdit
                        // calls.
                        Csla.Core.ISupportUndo backup = this;
                        int editLevel = ((Csla.Core.IUndoableObject)this).EditLevel;
                        while (((Csla.Core.IUndoableObject)this).EditLevel > 0)
                            backup.CancelEdit();
                        SCHAId = registration.SCHAId;
                        Version = registration.Version;
                        Subversion = registration.Subversion;
                        RegistrationName = registration.RegistrationName;
                        RegistrationKey = registration.RegistrationKey;
                        MarkOld();
                        for (; editLevel > 0; editLevel--)
                        {
                            backup.BeginEdit();
                        }
                    }
                    ValidationRules.CheckRules();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported rather than rethrown, so one failing copy does not stop
                // the invocation list from reaching the remaining handlers.
                MineRex.Util.ShowEventHandlerError(ex);
            }
        }


        internal static SCHARegistration GetRegistration(string SCHAId)
        {
            return DataPortal.Fetch<SCHARegistration>(SCHAId);
        }

        /// <summary>
        /// A null key, a blank or whitespace name, or a version below 1 fails at once, before the
        /// key is decoded.
        /// </summary>
        internal bool VerifyRegistrationInfo()
        {
            if (RegistrationKey == null || RegistrationName == null || RegistrationName.Trim().Length == 0 || Version < 1)
                return false;
            return CheckRegistrationInfo();
        }

        private bool CheckRegistrationInfo()
        {
            // The key is valid when Util.DesserializeObject2 of its bytes equals name + SCHAId +
            // Version + "-" + Subversion. For name "R", SCHAId "a1", Version 2 and Subversion 0,
            // the expected string is "Ra12-0".
            return Util.DesserializeObject2(this.RegistrationKey) == RegistrationName + SCHAId + Version.ToString()+"-"+Subversion.ToString();
        }

        internal byte[] GenerateRegistrationKey()
        {
            // Uses the same concatenation that CheckRegistrationInfo compares against. A
            // whitespace-only name passes this check but fails the trimmed-name test in
            // VerifyRegistrationInfo.
            if(String.IsNullOrEmpty(RegistrationName) || String.IsNullOrEmpty(SCHAId) || Version  < 1)
                throw new InfoException("Não há informações suficientes para geração da chave de registro.");

            return Util.StringToByteArray2(RegistrationName + SCHAId + Version.ToString() + "-" + Subversion.ToString());
        }

        public override object GetIdValue()
        {
            return Id;
        }

        #region Business Rules
        protected override void AddBusinessRules()
        {
            // Attaches the key check to RegistrationKey with priority 1, so that property carries
            // the broken-rule message.
            ValidationRules.AddRule(RegraKeyProperty, new Csla.Validation.RuleArgs(RegistrationKeyProperty), 1);
        }

        /// <summary>
        /// Returns VerifyRegistrationInfo for the target and sets the broken-rule description when
        /// it fails.
        /// </summary>
        internal static bool RegraKeyProperty(object target, Csla.Validation.RuleArgs e)
        {
            bool g = (target as SCHARegistration).VerifyRegistrationInfo();
            if (!g)
                e.Description = "Informação de registro inválida";
            return g;
        }
        #endregion
    }

}
