/*
 * Defines an editable CSLA business object for one percentage band: lower and upper limits, a
 * direction of discordance, an AVFInfo, the text FB, and the schema it belongs to through SCHAId.
 * Factories create it through the data portal with a fresh GUID id, then either attach a SCHA or
 * copy fields from a DAL record. Insert, update and delete go through an IDALPA from DALManager,
 * and saves bump ConcurrencyId. Every live instance subscribes to one static weak event, so a save
 * is broadcast and stale copies with the same Id overwrite their fields from the saved object.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using Csla;
using Csla.Data;
using Csla.Core;

namespace BusinessPA.BusObjects
{
    [Serializable]
    public class DISCAVF : BusinessBase<DISCAVF>
    {
        /// <summary>
        /// The constructor is private, so instances come only from the factories and the data
        /// portal. Subscribing here, and again in OnDeserialized, puts every instance on the shared
        /// update broadcast.
        /// </summary>
        private DISCAVF()
        {
            MyInitializeThis();
        }

        #region ObjectUpdated

        /// <summary>
        /// Static, so one list serves every instance. Entries are weak wrappers, so a subscribing
        /// instance can still be garbage collected.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        protected static event EventHandler<EventArgs> ObjectUpdated
        {
            // The callback given to MakeWeak removes the wrapper from the static list. The loop
            // below skips adding a second wrapper when the same method on the same target is
            // already registered.
            add
            {
                // Use MakeWeak to create a delegate that holds a weak 
                // reference to the real event handler.
                EventHandler<EventArgs> wr = (EventHandler<EventArgs>)Csla.Extensions.EventHandlerUtils.MakeWeak(value, (eh) => { ObjectUpdatedHandlers -= eh; });

                // If our handlers list is empty, just add the weak delegate.
                if (ObjectUpdatedHandlers == null)
                {
                    ObjectUpdatedHandlers += wr;
                    return;
                }

                // Loop though the list looking for references to the weak 
                // delegate we've already setup. If a reference is found
                // just exit, as the weak handler has already been added.
                Delegate[] delegateList = ObjectUpdatedHandlers.GetInvocationList();
                for (int i = 0; i < delegateList.Count(); i++)
                {
                    // The cast assumes each list entry is a weak wrapper, which holds for entries
                    // added by this accessor.
                    var handler = (Csla.WeakEvents.IWeakEventHandler<EventArgs>)delegateList.ElementAt(i).Target;
                    if (handler.TargetHandler == value.Method && handler.OriginalTarget == value.Target) return;
                }

                // A reference to the weak delegate was not found, so add it.
                ObjectUpdatedHandlers += wr;
            }
            // Removes only the first wrapper whose method and original target match. A null
            // handler or an empty list does nothing.
            remove { if (ObjectUpdatedHandlers != null) if(value != null) foreach (EventHandler<EventArgs> item in ObjectUpdatedHandlers.GetInvocationList()) { if (((Csla.WeakEvents.IWeakEventHandler<EventArgs>)item.Target).TargetHandler == value.Method & ((Csla.WeakEvents.IWeakEventHandler<EventArgs>)item.Target).OriginalTarget == value.Target) { ObjectUpdatedHandlers -= item; break; } } }
        }

        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            // Runs every registered wrapper synchronously with the given sender. The null check
            // covers the case where nothing has subscribed.
            if (ObjectUpdatedHandlers != null) ObjectUpdatedHandlers(sender, e);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Schema is a plain field, not a registered property, so setting it raises no
        /// PropertyChanged and runs no rules. NotUndoable keeps CancelEdit from rolling it back.
        /// </summary>
        [NotUndoable]
        private SCHA m_Schema;

        public SCHA Schema
        {
            get
            {
                return m_Schema;
            }

            set
            {
                if (m_Schema != value)
                {
                    m_Schema = value;
                }
            }
        }

        /// <summary>
        /// NonSerialized, so a copy produced by deserialization starts unselected.
        /// </summary>
        [NonSerialized]
        private bool m_IsSelected;

        public bool IsSelected
        {
            get { return m_IsSelected; }
            set { if (m_IsSelected != value) { m_IsSelected = value; OnPropertyChanged("IsSelected"); } }
        }

        /// <summary>
        /// The second string argument is the friendly name. CollectionScopeError defaults to an
        /// empty string, so its rule passes until text is assigned.
        /// </summary>
        public static readonly PropertyInfo<String> IdProperty = RegisterProperty<string>(new PropertyInfo<String>("Id", "Id"));
        public static readonly PropertyInfo<String> SCHAIdProperty = RegisterProperty<string>(new PropertyInfo<String>("SCHAId", "Id. Esquema"));
        public static readonly PropertyInfo<AVFInfo> AVFProperty = RegisterProperty<AVFInfo>(new PropertyInfo<AVFInfo>("AVF"));
        public static readonly PropertyInfo<SentidoDeDiscordancia> DiscDirProperty = RegisterProperty<SentidoDeDiscordancia>(new PropertyInfo<SentidoDeDiscordancia>("DiscDir", "", default(SentidoDeDiscordancia)));
        public static readonly PropertyInfo<Single> MinPercProperty = RegisterProperty<Single>(new PropertyInfo<Single>("MinPerc", "Limite inferior", Csla.RelationshipTypes.None));
        public static readonly PropertyInfo<Single> MaxPercProperty = RegisterProperty<Single>(new PropertyInfo<Single>("MaxPerc", "Limite superior", Csla.RelationshipTypes.None));
        public static readonly PropertyInfo<String> FBProperty = RegisterProperty<string>(new PropertyInfo<String>("FB"));        
        public static readonly PropertyInfo<Int32> ConcurrencyIdProperty = RegisterProperty<Int32>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
        public static readonly PropertyInfo<String> CollectionScopeErrorProperty = RegisterProperty<string>(new PropertyInfo<String>("CollectionScopeError", "", String.Empty));

        [System.ComponentModel.DataObjectField(true, true)]
        public String Id
        {
            get { return GetProperty(IdProperty); }
            set { SetProperty(IdProperty, value); }
        }
        public String SCHAId
        {
            get { return GetProperty(SCHAIdProperty); }
            set { SetProperty(SCHAIdProperty, value); }
        }

        public AVFInfo AVF
        {
            get { return GetProperty(AVFProperty); }
            set { SetProperty(AVFProperty, value); }
        }

        public SentidoDeDiscordancia DiscDir
        {
            get { return GetProperty(DiscDirProperty); }
            set { SetProperty(DiscDirProperty, value); }
        }
        public Single MinPerc
        {
            get { return GetProperty(MinPercProperty); }
            set { SetProperty(MinPercProperty, value); }
        }
        public Single MaxPerc
        {
            get { return GetProperty(MaxPercProperty); }
            set { SetProperty(MaxPercProperty, value); }
        }

        public String FB
        {
            get { return GetProperty(FBProperty); }
            set { SetProperty(FBProperty, value); }
        }

        public Int32 ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }

        public String CollectionScopeError
        {
            get { return GetProperty(CollectionScopeErrorProperty); }
            set { SetProperty(CollectionScopeErrorProperty, value); }
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Requires obj.Schema to be non-null and the current identity to be a MyIdentity,
        /// otherwise the casts throw. The schema is replaced by a new SCHA stamped with the edit
        /// time and editor, then the whole object is passed as criteria to DataPortal_Delete.
        /// </summary>
        public static void DeleteDISCAVF(DISCAVF obj)
        {
            obj.Schema = SCHA.NewSCHA(obj.Schema.GetBasicData(), false);

            obj.Schema.LastEditionDate = DateTime.Now;
            obj.Schema.LastEditor = ((MyIdentity)Csla.ApplicationContext.User.Identity).User.Name;
            obj.Schema.LastEditorCode = ((MyIdentity)Csla.ApplicationContext.User.Identity).User.CustomerCode;

            DataPortal.Delete(new SingleCriteria<DISCAVF, DISCAVF>(obj));
        }

        /// <summary>
        /// MarkClean leaves the fresh object new but not dirty, so only real user edits make it
        /// need saving.
        /// </summary>
        public static DISCAVF NewDISCAVF(SCHA sch)
        {
            DISCAVF dc = DISCAVF.NewDISCAVF(sch.Id);
            dc.Schema = sch;
            dc.MarkClean();
            
            return dc;
        }

        /// <summary>
        /// DataPortal.Create runs DataPortal_Create, which stores SchaId and generates the Id.
        /// </summary>
        private static DISCAVF NewDISCAVF(String SchaId)
        {
            return DataPortal.Create<DISCAVF>(new SingleCriteria<DISCAVF, String>(SchaId));
        } 

        /// <summary>
        /// The generated Id is then overwritten by data.Id unless that value is empty; see
        /// InitializeFromData.
        /// </summary>
        public static DISCAVF NewDISCAVF(BusinessPA.DAL.DISCAVFData data)
        {
            var objectSGL = DISCAVF.NewDISCAVF(data.SCHAId);
            objectSGL.InitializeFromData(data);
            return objectSGL;
        }
        
        /// <summary>
        /// BypassPropertyChecks stops SetProperty from running rules for each assignment, so all
        /// rules run once at the end.
        /// </summary>
        public void InitializeFromData(BusinessPA.DAL.DISCAVFData data)
        {
            using (this.BypassPropertyChecks) 
            {
                this.Id = data.Id;                
                this.AVF = AVFInfo.NewAVFInfo(data.AVF);
                this.DiscDir = data.DiscDir;
                this.MinPerc = data.MinPerc;
                this.MaxPerc = data.MaxPerc;
                this.FB = data.FB;                
                this.SCHAId = data.SCHAId;
                
                this.ConcurrencyId = data.ConcurrencyId;
                
                // An empty data.Id means the record was never stored. It gets a new id and stays
                // new, so a save inserts it. Otherwise MarkOld makes a save update it.
                if (String.IsNullOrEmpty(data.Id))
                {                                             
                    // Removing the hyphens from a 36-character GUID string leaves 32 hex
                    // characters.
                    this.Id = Guid.NewGuid().ToString().Replace("-", "");
                    this.MarkNew();
                    this.MarkClean();
                }
                else                
                    this.MarkOld();
            }
            this.ValidationRules.CheckRules();
        }

        /// <summary>
        /// Constructors don't run during deserialization, so the subscriptions are reattached here.
        /// Without this, copies returned by the data portal would miss update broadcasts.
        /// </summary>
        protected override void OnDeserialized(StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
        }

        /// <summary>
        /// Expose the protected CSLA MarkClean and MarkNew to outside callers.
        /// </summary>
        public void MarkMeClean()
        {
            MarkClean();
        }
        public void MarkMeNew()
        {
            MarkNew();
        }

        #endregion

        #region Custom Overrides

        /// <summary>
        /// Called from both the constructor and OnDeserialized.
        /// </summary>
        private void MyInitializeThis()
        {
            DISCAVF.ObjectUpdated += this.ObjectUpdatedHandler;
            this.Saved += new EventHandler<Csla.Core.SavedEventArgs>(DISCAVF_Saved);
        }

        /// <summary>
        /// Refreshes only a different instance with the same Id and a different ConcurrencyId. For
        /// example, if this copy holds 3 and the saved one holds 4, this copy takes the saved
        /// values. If both hold 4, nothing changes.
        /// </summary>
        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                var received = sender as DISCAVF;
                if (sender != this && received.Id == this.Id && received.ConcurrencyId != this.ConcurrencyId)
                {
                    using (this.BypassPropertyChecks)
                    {
                        var obj = (ISupportUndo)this;
                        // Every undo level is cancelled first so pending edits are dropped. The
                        // same number of levels is then reopened over the new values. For example,
                        // at EditLevel 2 there are two CancelEdit calls, the copy, then two
                        // BeginEdit calls.
                        int levels = this.EditLevel;

                        while (this.EditLevel > 0)
                        {
                            obj.CancelEdit();
                        }
                        // AVF is cloned so the two instances don't share one AVFInfo. Schema is
                        // shared by reference.
                        this.AVF = received.AVF.Clone();
                        this.DiscDir = received.DiscDir;
                        this.MinPerc = received.MinPerc;
                        this.MaxPerc = received.MaxPerc;
                        this.Schema = received.Schema;
                        this.SCHAId = received.SCHAId;
                        this.FB = received.FB;    
                        this.ConcurrencyId = received.ConcurrencyId;
                        this.MarkOld();

                        for (int i = 0; i < levels; i++)
                        {
                            obj.BeginEdit();
                        }
                    }
                    // Rules were bypassed during the copy, so they are rechecked here.
                    this.ValidationRules.CheckRules();
                }
            }
                catch(Exception ex)
            {
                // The exception is reported rather than rethrown, so a failure in this subscriber
                // doesn't escape into the code that raised the event.
                MineRex.Util.ShowEventHandlerError(ex);
            }

        }        

        /// <summary>
        /// Returns Id as the identity value CSLA uses for this object.
        /// </summary>
        public override object GetIdValue()
        {
            return this.Id;
        }

        /// <summary>
        /// The saved object gets this instance's Schema reference and is then broadcast. It differs
        /// from this instance and carries a higher ConcurrencyId, so the pre-save instance also
        /// refreshes itself from it.
        /// </summary>
        private void DISCAVF_Saved(object sender, Csla.Core.SavedEventArgs e)
        {
            ((DISCAVF)e.NewObject).Schema = this.Schema;
            DISCAVF.RaiseObjectUpdated(e.NewObject, null);
        }

        protected override void AddBusinessRules()
        {

            // Fails for fractions and for negatives. For example, 7.3 converts to 7, and 7 is not
            // equal to 7.3. For -5 the absolute value is 5, which is not equal to -5.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                var obj = o as DISCAVF;
                if (Convert.ToInt32(Math.Abs(obj.MinPerc)) != obj.MinPerc)
                {
                    r.Description = "Percentual inferior deve ser um valor inteiro.";
                    return false;
                }

                return true;

            }, MinPercProperty);

            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                var obj = o as DISCAVF;
                if (Convert.ToInt32(Math.Abs(obj.MaxPerc)) != obj.MaxPerc)
                {
                    r.Description = "Percentual superior deve ser um valor inteiro.";
                    return false;
                }

                return true;

            }, MaxPercProperty);

            // When MaxPerc changes, MinPerc's rules are rechecked too, so the range rule on
            // MinPerc stays current.
            ValidationRules.AddDependentProperty(MaxPercProperty, MinPercProperty);


            // Any non-blank text in CollectionScopeError breaks this rule and shows this fixed
            // description. The stored text itself is not displayed.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((DISCAVF)o).CollectionScopeError != null && ((DISCAVF)o).CollectionScopeError.Trim().Length > 0)
                {
                        r.Description = "Os limites da faixa estão invadindo os de outra faixa já existente com mesmo tipo de relação entre as notas.";
                        return false;
                }

                return true;
            }
            , CollectionScopeErrorProperty);


            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                // Only these two directions pass, so a value that is neither, such as the default
                // if it differs from both, is reported as missing.
                if (((DISCAVF)o).DiscDir != SentidoDeDiscordancia.EvalGreaterThanAutoeval && ((DISCAVF)o).DiscDir != SentidoDeDiscordancia.AutoevalGreaterThanEval)
                {
                        r.Description = "Faltando informar a relação entre as notas.";
                        return false;
                }

                return true;
            }
            , DiscDirProperty);

            // The range rule is registered on both limits so the error appears on whichever field
            // the user edits. With MinPerc 10 and MaxPerc 10, both fields are broken.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((DISCAVF)o).MinPerc >= ((DISCAVF)o).MaxPerc)
                {
                    r.Description = "Percentual inferior não pode ser maior ou igual a percentual superior.";
                    return false;
                }

                return true;
            }
            , MinPercProperty);

            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((DISCAVF)o).MinPerc >= ((DISCAVF)o).MaxPerc)
                {
                    r.Description = "Percentual inferior não pode ser maior ou igual a percentual superior.";
                    return false;
                }

                return true;
            }
            , MaxPercProperty);
                        
            // MinPerc may be 0 but MaxPerc must be above 0. Together with the range rule, a band
            // of 0 to 10 is valid.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((DISCAVF)o).MinPerc < 0)
                {
                    r.Description = "Percentual inferior não pode ser menor que zero.";
                    return false;
                }

                return true;
            }
            , MinPercProperty);

            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((DISCAVF)o).MaxPerc <= 0)
                {
                    r.Description = "Percentual superior não pode ser menor ou igual a zero.";
                    return false;
                }

                return true;
            }
            , MaxPercProperty);


            // A null AVF is the only failing case. Its content is not checked.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((DISCAVF)o).AVF == null)
                {
                    r.Description = "Faltando informar o fator de avaliação.";
                    return false;
                }

                return true;
            }
            , AVFProperty);

            // FB fails when null or whitespace-only.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((DISCAVF)o).FB == null || ((DISCAVF)o).FB.Trim().Length == 0)
                {
                    r.Description = "Faltando informar a orientação.";
                    return false;
                }

                return true;
            }
            , FBProperty);

            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((DISCAVF)o).Id == null || ((DISCAVF)o).Id.Trim().Length == 0)
                {
                    r.Description = "Faltando identificador do objeto.";
                    return false;
                }

                return true;
            }
            , IdProperty);


            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((DISCAVF)o).SCHAId == null || ((DISCAVF)o).SCHAId.Trim().Length == 0)
                {
                    r.Description = "Faltando identificador do esquema.";
                    return false;
                }

                return true;
            }
            , SCHAIdProperty);

        }

        #endregion

        #region Data Access

        /// <summary>
        /// ConcurrencyId is raised in memory after the DAL insert and before commit. For example, 0
        /// becomes 1. Bypassing property checks keeps that assignment from running rules.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (BusinessPA.DAL.IDALPA dalManager = BusinessPA.DAL.DALManager.GetDAL())
            {
                using (this.BypassPropertyChecks)
                {
                    dalManager.Insert_DISCAVF(this);
                    this.ConcurrencyId += 1;
                    dalManager.CommitTransaction();
                }
            }
        }

        protected override void DataPortal_Update()
        {
            using (BusinessPA.DAL.IDALPA dalManager = BusinessPA.DAL.DALManager.GetDAL())
            {
                using (this.BypassPropertyChecks)
                {
                    // A clean object is not written, but the commit still runs. ConcurrencyId
                    // rises only when a write happens.
                    if (this.IsSelfDirty)
                    {
                        dalManager.Update_DISCAVF(this);
                        this.ConcurrencyId += 1;
                    }
                    dalManager.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// Uses the object itself as criteria, so deletion follows the same path as DeleteDISCAVF.
        /// </summary>
        protected override void DataPortal_DeleteSelf()
        {
            DataPortal_Delete(new SingleCriteria<DISCAVF, DISCAVF>(this));
        }

        protected override void DataPortal_Delete(object criteria)
        {
            using (BusinessPA.DAL.IDALPA dalManager = BusinessPA.DAL.DALManager.GetDAL())
            {
                // Criteria of any other type makes criteriaSGL null, and the next line then
                // throws.
                SingleCriteria<DISCAVF, DISCAVF> criteriaSGL = criteria as SingleCriteria<DISCAVF, DISCAVF>;
                dalManager.Delete_DISCAVF(criteriaSGL.Value);
                dalManager.CommitTransaction();
            }
        }

        /// <summary>
        /// RunLocal keeps creation on the caller's side without a server trip. Running the rules
        /// right away means the new object starts with broken rules, such as the upper limit of 0
        /// and the missing AVF and FB.
        /// </summary>
        [RunLocal]
        protected void DataPortal_Create(object criteria)
        {
            SingleCriteria<DISCAVF, String> criteriaSGL = criteria as SingleCriteria<DISCAVF, String>;
            using (this.BypassPropertyChecks)
            {
                this.SCHAId = criteriaSGL.Value;
                this.Id = Guid.NewGuid().ToString().Replace("-", "");
            }
            this.ValidationRules.CheckRules();
        }

        #endregion
    }
}
