/*
 * Holds the application's single registration record, a name and a key byte array, as a CSLA root
 * object that is loaded, inserted, updated and deleted through an IDALPA from DALManager. The
 * record verifies when Type still holds 2 and the key, passed through Util.DesserializeObject2,
 * equals the name. That test drives both RegisteredApp and the validation rule on the key. When an
 * instance is saved, Registration_Saved raises the class-wide ObjectUpdated event and every other
 * live instance copies the saved values, whatever its Id.
 */
using System;
using System.Linq;
using Csla;
using Csla.Extensions;
using MineRex;
using Csla.Validation;
using BusinessPA.DAL;
using System.IO;

namespace BusinessPA.BusObjects
{
    #region Registration

    [Serializable()]
    [NeedsAuthorization("Registrar o sistema", EntityTypes.Transaction)]
    public class Registration : Csla.BusinessBase<Registration>
    {
        #region Event

        /// <summary>
        /// Static, so it is shared by all instances and not serialized; it holds weak wrappers
        /// added once per method and target.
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
        /// Internal, so only code in this assembly can broadcast; Registration_Saved does so after
        /// each save.
        /// </summary>
        internal static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers(sender, e);
        }
        #endregion
        
        #region Business Methods
        internal static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(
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

        internal static readonly PropertyInfo<string> RegistrationNameProperty = RegisterProperty<string>(
            new PropertyInfo<string>("RegistrationName", "Registrado por"));
        /// <summary>
        /// Gets or sets the RegistrationName value
        /// </summary>
        public string RegistrationName
        {
            get { return GetProperty<string>(RegistrationNameProperty); }
            set { SetProperty<string>(RegistrationNameProperty, value); }
        }

        /// <summary>
        /// Raw key bytes, internal so they are not exposed outside the assembly.
        /// </summary>
        internal static readonly PropertyInfo<byte[]> RegistrationKeyProperty = RegisterProperty<byte[]>(
            new PropertyInfo<byte[]>("RegistrationKey", "Chave de registro"));
        /// <summary>
        /// Gets or sets the RegistrationKey value
        /// </summary>
        internal byte[] RegistrationKey
        {
            get { return GetProperty<byte[]>(RegistrationKeyProperty); }
            set { SetProperty<byte[]>(RegistrationKeyProperty, value); }
        }

        /// <summary>
        /// A plain field outside the registered properties, so changing it neither marks the object
        /// dirty nor runs rules. VerifyRegistrationInfo fails for any value other than 2.
        /// </summary>
        private int m_Type = 2;
        private Registration()
        {
            MyInitializeThis();
        }

        internal int Type
        {
            get { return this.m_Type; }
            set { this.m_Type = value; }
        }
        #endregion

        #region Factory Methods
        [Csla.RunLocal()]
        protected override void DataPortal_Create()
        {
            using (BypassPropertyChecks)
            {
                // New records get a GUID Id with dashes removed; RunLocal keeps creation on the
                // client.
                this.Id = Guid.NewGuid().ToString().Replace("-", "");
            }
            ValidationRules.CheckRules();
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            using (IDALPA dal = DALManager.GetDAL())
            {
                // The criteria is ignored and the DAL returns the one stored record. When it
                // returns null the object keeps its defaults, with a null name and key, so
                // verification fails.
                RegistrationData data = dal.Fetch_Registration();
                dal.CommitTransaction();
                if (data != null)
                    this.InitializeFromData(data);
            }
        }

        [NeedsAuthorization("Registrar o sistema", "Registrar o sistema", EntityTypes.Transaction, PermissionTypes.Execute)]
        public bool RegisteredApp
        {
            // Recomputed on every read; nothing is cached.
            get { return this.VerifyRegistrationInfo(); }
        }

        protected override void DataPortal_DeleteSelf()
        {
            // Routes a self-delete through the static delete with null criteria. That reaches
            // DataPortal_Delete, which removes the stored record without any key.
            Csla.DataPortal.Delete<Registration>(null);
        }
        #endregion

        #region Metodos de servidor

        protected override void DataPortal_Delete(object criteria)
        {
            using (IDALPA dal = DALManager.GetDAL())
            {
                // Deletes the stored registration; no Id is passed.
                dal.Delete_Registration();
                dal.CommitTransaction();
            }
        }

        protected override void DataPortal_Insert()
        {
            using (IDALPA dal = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    dal.Insert_Registration(this);
                    dal.CommitTransaction(); 
                }
            }
        }

        protected override void DataPortal_Update()
        {
            using (IDALPA dal = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    dal.Update_Registration(this);
                    dal.CommitTransaction();
                }
            }
        }

        #endregion
        /// <summary>
        /// Goes through DataPortal_Create, so the result has a generated Id and has had its rules
        /// checked.
        /// </summary>
        internal static Registration NewRegistration()
        {
            return Csla.DataPortal.Create<Registration>();
        }

        internal static Registration NewRegistration(RegistrationData data)
        {
            // The generated Id is replaced by the stored one and the object is marked old, so a
            // later save updates rather than inserts.
            Registration obj = Registration.NewRegistration();
            obj.InitializeFromData(data);
            return obj;
        }

        /// <summary>
        /// Runs on the saved instance and broadcasts the copy returned by the save.
        /// </summary>
        private void Registration_Saved(object sender, Csla.Core.SavedEventArgs e)
        {
            Registration.RaiseObjectUpdated((Registration)e.NewObject, null);
        }

        #region Metodos chamados pelo cliente

        /// <summary>
        /// Exposes CSLA's protected MarkOld to code in the assembly.
        /// </summary>
        internal void MarkMeOld()
        {
            this.MarkOld();
        }
        #endregion

        #region CSLA knickknacks

        private void MyInitializeThis()
        {
            // Called from the constructor and from OnDeserialized; the add accessor's duplicate
            // check keeps ObjectUpdated to one subscription per instance.
            ObjectUpdated += ObjectUpdatedHandler;
            Saved += Registration_Saved;
        }

        internal void InitializeFromData(RegistrationData data)
        {
            using (BypassPropertyChecks)
            {
                this.Id = data.Id;
                this.RegistrationName = data.RegistrationName;
                this.RegistrationKey = data.RegistrationKey;
                this.MarkOld();
            }
            ValidationRules.CheckRules();
        }

        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
            // Reruns the key rule against the name and key that arrived with the deserialized
            // copy.
            ValidationRules.CheckRules();
        }
        
        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                // No Id is compared, so any other Registration instance adopts the sender's Id,
                // name and key.
                if (sender != (object)this)
                {
                    Registration obj = (sender as Registration);
                    using (BypassPropertyChecks)
                    {
                        Csla.Core.ISupportUndo f = (this);
                        // Unwinds all undo levels before copying and reopens the same number
                        // afterwards; with EditLevel 1 that is one CancelEdit and one BeginEdit.
                        var i = EditLevel;
                        while (EditLevel > 0)
                            f.CancelEdit();

                        this.Id = obj.Id;
                        this.RegistrationName = obj.RegistrationName;
                        this.RegistrationKey = obj.RegistrationKey;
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
        
        public static Registration GetRegistration()
        {
            // DataPortal_Fetch does not read the criteria value; the criteria object only selects
            // the fetch overload.
            return Csla.DataPortal.Fetch<Registration>(new Csla.SingleCriteria<Registration, string>(""));
        }
        #endregion

        public bool VerifyRegistrationInfo()
        {
            // Any single failure returns false: a Type other than 2, a null key, a null, empty or
            // whitespace-only name, or a key that does not match the name. The null checks
            // short-circuit first, so CheckRegistrationInfo never sees a null key or name.
            if (this.Type != 2 || this.RegistrationKey == null || this.RegistrationName == null || this.RegistrationName.Trim().Length == 0 || !CheckRegistrationInfo())
                return false;
            return true;
        }

        private bool CheckRegistrationInfo()
        {
            // True only when the key bytes, run through Util.DesserializeObject2, come out equal
            // to RegistrationName.
            if (Util.DesserializeObject2(this.RegistrationKey) == this.RegistrationName)
                return true;
            return false;
        }

        public override object GetIdValue()
        {
            // The identity value given to CSLA is the name, not Id.
            return this.RegistrationName;
        }

        #region Validation methods

        internal static bool RegraKeyProperty(object target, RuleArgs e)
        {
            // Fails with a description when the registration does not verify. Because the rule is
            // attached to RegistrationKeyProperty, the broken rule is reported against the key.
            bool retorno = (target as Registration).VerifyRegistrationInfo();
            if (!retorno)
            {
                e.Description = "Informação de registro inválida";
                return false;
            }
            return true;
        }

        protected override void AddBusinessRules()
        {
            base.AddBusinessRules();

            // Attaches the verification rule to the key property with priority 1.
            ValidationRules.AddRule(new RuleHandler(RegraKeyProperty), new RuleArgs(RegistrationKeyProperty), 1);
        }

        #endregion
        /// <summary>
        /// Overwrites key and name with fixed placeholder values, marks the object dirty without
        /// raising a change event, and saves it. The copy that Save returns is not kept here.
        /// Registration_Saved broadcasts that copy, and ObjectUpdatedHandler copies its values back
        /// into this instance.
        /// </summary>
        internal void Unregister()
        {
            using (BypassPropertyChecks)
            {
                this.RegistrationKey = Util.StringToByteArray2("Desregistrado");
                this.RegistrationName = "Sem registro";
            }
            MarkDirty(true);
            this.Save(false);
        }
    }
    #endregion
}
