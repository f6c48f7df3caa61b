/*
 * Implements an editable CSLA business object for an evaluation process: title, description,
 * scheduling and reference-period dates, creator and editor stamps, a schema link and a lazily
 * loaded child list of DeniedAVF entries. Data comes in through DataPortal_Fetch or the
 * NewEVAL(data) factory, both ending in InitializeFromData, and goes out through GetBasicData or
 * the DAL calls in the insert, update and delete portal methods. Each instance subscribes, in its
 * constructor and again after deserialization, to a static weak ObjectUpdated event. When any
 * instance is saved, the saved copy is broadcast, and other live instances with the same Id but a
 * different ConcurrencyId overwrite their values with it.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Csla;
using Csla.Core;
using Csla.Extensions;
using Csla.WeakEvents;
using System.Data.SqlClient;
using MineRex;

using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// The attribute's entity name is read back by AddAuthorizationRules to find which permission
    /// groups may execute "Desativar", so renaming it changes which permissions match.
    /// </summary>
    [Serializable, NeedsAuthorization("Processo de avaliação", EntityTypes.Sheet, PermissionTypes.Fetch | PermissionTypes.Create | PermissionTypes.Update | PermissionTypes.Delete)]
    public class EVAL : BusinessBase<EVAL>
    {
        #region Business Methods

        /// <summary>
        /// DataObjectField(true, true) on Id marks it as the key for data-binding tools. Creation
        /// sets it to a dashless GUID, and the value is used as the criteria for fetch and delete.
        /// </summary>
        public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id"));
        /// <summary>
        /// Recupera ou define o campo Id que é a chave-primária da tabela.
        /// </summary>
        [DataObjectField(true, true)]
        public string Id
        {
            get { return GetProperty(IdProperty); }
            set { SetProperty(IdProperty, value); }
        }

        public static readonly PropertyInfo<string> CreatorIdProperty = RegisterProperty<string>(new PropertyInfo<string>("CreatorId", "Id. Criador"));
        /// <summary>
        /// Recupera ou define o campo CreatorId
        /// </summary>
        public string CreatorId
        {
            get { return GetProperty(CreatorIdProperty); }
            set { SetProperty(CreatorIdProperty, value); }
        }

        /// <summary>
        /// Recupera ou define os dados do esquema
        /// </summary>
        public DAL.SCHAData SchemaData
        {
            get { return m_SchemaData; }
            set
            {
                // Only a real change assigns the field and re-runs the rules attached to
                // SchemaProperty. Those include both the Schema-not-null and SchemaData-not-null
                // checks, because both are registered against SchemaProperty.
                if (m_SchemaData != value)
                {
                    m_SchemaData = value;
                    ValidationRules.CheckRules(SchemaProperty); // the schema data rule is checked with the schema
                }
            }
        }
        /// <summary>
        /// Plain field, not a CSLA managed property, so changing it does not by itself mark the
        /// object dirty or take part in undo.
        /// </summary>
        private DAL.SCHAData m_SchemaData;

        public static readonly PropertyInfo<string> SCHAIdProperty = RegisterProperty<string>(new PropertyInfo<string>("SCHAId", "Id. Esquema"));
        /// <summary>
        /// Recupera ou define o campo SCHAId
        /// </summary>
        public string SCHAId
        {
            get { return GetProperty(SCHAIdProperty); }
            set { SetProperty(SCHAIdProperty, value); }
        }

        public static readonly PropertyInfo<string> TitleProperty = RegisterProperty<string>(new PropertyInfo<string>("Title", "Título"));
        /// <summary>
        /// Recupera ou define o campo Title
        /// </summary>
        public string Title
        {
            get { return GetProperty(TitleProperty); }
            set { SetProperty(TitleProperty, value); }
        }

        public static readonly PropertyInfo<string> DescriptionProperty = RegisterProperty<string>(new PropertyInfo<string>("Description", "Descrição"));
        /// <summary>
        /// Recupera ou define o campo Description
        /// </summary>
        public string Description
        {
            get { return GetProperty(DescriptionProperty); }
            set { SetProperty(DescriptionProperty, value); }
        }

        public static readonly PropertyInfo<Nullable<DateTime>> StartDateProperty = RegisterProperty<Nullable<DateTime>>(new PropertyInfo<Nullable<DateTime>>("StartDate", "Data para início", null));
        /// <summary>
        /// Recupera ou define o campo StartDate
        /// </summary>
        public Nullable<DateTime> StartDate
        {
            get { return GetProperty(StartDateProperty); }
            set { SetProperty(StartDateProperty, value); }
        }

        public static readonly PropertyInfo<Nullable<DateTime>> EndDateProperty = RegisterProperty<Nullable<DateTime>>(new PropertyInfo<Nullable<DateTime>>("EndDate", "Data para finalização", null));
        /// <summary>
        /// Recupera ou define o campo EndDate
        /// </summary>
        public Nullable<DateTime> EndDate
        {
            get { return GetProperty(EndDateProperty); }
            set { SetProperty(EndDateProperty, value); }
        }

        public static readonly PropertyInfo<Nullable<DateTime>> RefStartDateProperty = RegisterProperty<Nullable<DateTime>>(new PropertyInfo<Nullable<DateTime>>("RefStartDate", "Início do período de referência", null));
        /// <summary>
        /// Recupera ou define o campo RefStartDate
        /// </summary>
        public Nullable<DateTime> RefStartDate
        {
            get { return GetProperty(RefStartDateProperty); }
            set { SetProperty(RefStartDateProperty, value); }
        }

        public static readonly PropertyInfo<Nullable<DateTime>> RefEndDateProperty = RegisterProperty<Nullable<DateTime>>(new PropertyInfo<Nullable<DateTime>>("RefEndDate", "Fim do período de referência", null));
        /// <summary>
        /// Recupera ou define o campo RefEndDate
        /// </summary>
        public Nullable<DateTime> RefEndDate
        {
            get { return GetProperty(RefEndDateProperty); }
            set { SetProperty(RefEndDateProperty, value); }
        }

        public static readonly PropertyInfo<bool> AllowSelfEvaluationProperty = RegisterProperty<bool>(new PropertyInfo<bool>("AllowSelfEvaluation", "Permite autoavaliação", true));
        /// <summary>
        /// Recupera ou define o campo AllowSelfEvaluation
        /// </summary>
        public bool AllowSelfEvaluation
        {
            get { return GetProperty(AllowSelfEvaluationProperty); }
            set { SetProperty(AllowSelfEvaluationProperty, value); }
        }

        /// <summary>
        /// Registered with an empty friendly name, unlike most properties here; the same holds for
        /// AutomaticUpdateSCHAData and DeniedAVFs.
        /// </summary>
        public static readonly PropertyInfo<bool> LiberateEvaluatorReportsProperty = RegisterProperty<bool>(new PropertyInfo<bool>("LiberateEvaluatorReports", string.Empty, false));
        /// <summary>
        /// Recupera ou define o campo LiberateEvaluatorReports
        /// </summary>
        public bool LiberateEvaluatorReports
        {
            get { return GetProperty(LiberateEvaluatorReportsProperty); }
            set { SetProperty(LiberateEvaluatorReportsProperty, value); }
        }

        public static readonly PropertyInfo<bool> AutomaticUpdateSCHADataProperty = RegisterProperty<bool>(new PropertyInfo<bool>("AutomaticUpdateSCHAData", string.Empty, false));
        /// <summary>
        /// Recupera ou define o campo AutomaticUpdateSCHAData
        /// </summary>
        public bool AutomaticUpdateSCHAData
        {
            get { return GetProperty(AutomaticUpdateSCHADataProperty); }
            set { SetProperty(AutomaticUpdateSCHADataProperty, value); }
        }

        public static readonly PropertyInfo<bool> SuspendedProperty = RegisterProperty<bool>(new PropertyInfo<bool>("Suspended", "Suspensa", false));
        /// <summary>
        /// Recupera ou define o campo Suspended
        /// </summary>
        public bool Suspended
        {
            get { return GetProperty(SuspendedProperty); }
            set { SetProperty(SuspendedProperty, value); }
        }

        /// <summary>
        /// NotUndoable keeps Schema out of CSLA undo snapshots, so CancelEdit does not restore it.
        /// LazyLoad lets the getter build it on first access.
        /// </summary>
        public static readonly PropertyInfo<ISchema> SchemaProperty = RegisterProperty<ISchema>(new PropertyInfo<ISchema>("Schema", "Esquema", null, RelationshipTypes.LazyLoad | RelationshipTypes.NotUndoable));
        public ISchema Schema
        {
            get
            {
                // FieldExists is checked first, so a never-loaded field is treated the same as a
                // null one. In either case the schema is rebuilt from SchemaData when that is
                // present.
                if (!FieldManager.FieldExists(SchemaProperty) || ReadProperty(SchemaProperty) == null)
                {
                    if (SchemaData != null)
                    {
                        // LoadProperty stores the built schema without raising change notification
                        // or marking the object dirty, so merely reading Schema never makes the
                        // object look edited.
                        var schema = SCHA.NewSCHA(SchemaData, false);
                        LoadProperty(SchemaProperty, schema);
                        return schema;
                    }
                    return null;
                }
                return GetProperty(SchemaProperty);
            }
            set { SetProperty(SchemaProperty, value); }
        }

        public static readonly PropertyInfo<string> CreatorProperty = RegisterProperty<string>(new PropertyInfo<string>("Creator", "Criador"));
        /// <summary>
        /// Recupera ou define o campo Creator
        /// </summary>
        public string Creator
        {
            get { return GetProperty(CreatorProperty); }
            set { SetProperty(CreatorProperty, value); }
        }

        public static readonly PropertyInfo<string> CreatorCodeProperty = RegisterProperty<string>(new PropertyInfo<string>("CreatorCode", "Cód. do Criador", string.Empty));
        /// <summary>
        /// Recupera ou define o campo CreatorCode
        /// </summary>
        public string CreatorCode
        {
            get { return GetProperty(CreatorCodeProperty); }
            set { SetProperty(CreatorCodeProperty, value); }
        }

        /// <summary>
        /// Filled with DateTime.Now (local time) in DataPortal_Create and otherwise only copied
        /// from loaded or broadcast data.
        /// </summary>
        public static readonly PropertyInfo<DateTime?> CreationDateProperty = RegisterProperty<Nullable<DateTime>>(new PropertyInfo<Nullable<DateTime>>("CreationDate", "Data de criação"));
        /// <summary>
        /// Recupera ou define o campo CreationDate
        /// </summary>
        public DateTime? CreationDate
        {
            get { return GetProperty(CreationDateProperty); }
            set { SetProperty(CreationDateProperty, value); }
        }

        public static readonly PropertyInfo<string> LastEditorProperty = RegisterProperty<string>(new PropertyInfo<string>("LastEditor", "Último a editar"));
        /// <summary>
        /// Recupera ou define o campo LastEditor
        /// </summary>
        public string LastEditor
        {
            get { return GetProperty(LastEditorProperty); }
            set { SetProperty(LastEditorProperty, value); }
        }

        public static readonly PropertyInfo<string> LastEditorCodeProperty = RegisterProperty<string>(new PropertyInfo<string>("LastEditorCode", "Cód. Último a editar"));
        /// <summary>
        /// Recupera ou define o campo LastEditorCode
        /// </summary>
        public string LastEditorCode
        {
            get { return GetProperty(LastEditorCodeProperty); }
            set { SetProperty(LastEditorCodeProperty, value); }
        }

        public static readonly PropertyInfo<DateTime?> LastEditionDateProperty = RegisterProperty<Nullable<DateTime>>(new PropertyInfo<Nullable<DateTime>>("LastEditionDate", "Data última edição"));
        /// <summary>
        /// Recupera ou define o campo LastEditionDate
        /// </summary>
        public DateTime? LastEditionDate
        {
            get { return GetProperty(LastEditionDateProperty); }
            set { SetProperty(LastEditionDateProperty, value); }
        }

        /// <summary>
        /// Starts at 0 and is increased by one after each insert and each self-dirty update. For
        /// example, a fresh object becomes 1 after its first save. ObjectUpdatedHandler compares
        /// this number to decide whether another instance holds newer data.
        /// </summary>
        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId"));
        /// <summary>
        /// Recupera ou define o campo ConcurrencyId
        /// </summary>
        public int ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }

        public static int NonRegEvaluationLimit
        {
            get { return 2; }
        }

        public static int NonRegEvalParticipantLimit
        {
            get { return 10; }
        }

        /// <summary>
        /// Plain flag outside CSLA's managed properties, so setting it neither dirties the object
        /// nor survives undo. DataPortal_Update reads it only when the object itself is dirty, and
        /// clears it after every update.
        /// </summary>
        public bool SCHAUpdated
        {
            get { return m_SCHAUpdated; }
            set { m_SCHAUpdated = value; }
        }
        private bool m_SCHAUpdated;

        public string ObjectType
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// Set by callers before the first save. DataPortal_Insert passes it with the new Id to
        /// InsertEvalRelatedObjects, and both Insert and Save reset it to empty afterwards.
        /// </summary>
        public string IdImportedFrom
        {
            get { return m_IdImportedFrom; }
            set { m_IdImportedFrom = value; }
        }
        private string m_IdImportedFrom = string.Empty;

        /// <summary>
        /// Not a managed property: it raises PropertyChanged only when the value actually changes,
        /// and never affects IsDirty or validation.
        /// </summary>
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
        private bool m_IsSelected;

        /// <summary>
        /// Collapsed when the current user lacks CSLA fetch permission for the EVAL type, otherwise
        /// Visible. The result is recomputed on every read.
        /// </summary>
        public System.Windows.Visibility Visibility
        {
            get
            {
                if (Csla.Security.AuthorizationRules.CanGetObject(typeof(EVAL)))
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Child relationship, so FieldManager.UpdateChildren saves the list with the parent, and
        /// its dirty state counts toward the parent's.
        /// </summary>
        public static readonly PropertyInfo<colDeniedAVF> DeniedAVFsProperty = RegisterProperty<colDeniedAVF>(new PropertyInfo<colDeniedAVF>("DeniedAVFs", string.Empty, null, RelationshipTypes.Child | RelationshipTypes.LazyLoad));
        /// <summary>
        /// Recupera ou define o campo DeniedAVFs
        /// </summary>
        public colDeniedAVF DeniedAVFs
        {
            get
            {
                // The first read loads the list through InitializeDeniedAVFs, so the getter never
                // returns a missing field.
                if (!FieldManager.FieldExists(DeniedAVFsProperty) || ReadProperty(DeniedAVFsProperty) == null)
                    InitializeDeniedAVFs();
                return GetProperty(DeniedAVFsProperty);
            }
            set
            {
                // The AddingNew hook is moved from the old list to the new one. Without the
                // unsubscribe, a replaced list would keep stamping this object's Id on items added
                // to it.
                if (FieldManager.FieldExists(DeniedAVFsProperty))
                {
                    colDeniedAVF items = ReadProperty(DeniedAVFsProperty);
                    if (items != null)
                        items.AddingNew -= OnDeniedAVFsAddingNew;
                }
                SetProperty(DeniedAVFsProperty, value);
                if (value != null)
                    value.AddingNew += OnDeniedAVFsAddingNew;
            }
        }

        /// <summary>
        /// Loads the DeniedAVF list: an empty new collection for an unsaved object, or the rows
        /// stored under Id for an existing one. Each list gets the AddingNew hook, so items added
        /// later receive ObjectId = Id.
        /// </summary>
        private void InitializeDeniedAVFs()
        {
            if (IsNew)
            {
                var items = colDeniedAVF.NewcolDeniedAVF();
                items.AddingNew += OnDeniedAVFsAddingNew;
                // The list must be loaded before PrepareDeniedAVFs runs, because that method reads
                // DeniedAVFs. An unloaded field there would send the getter back into this method.
                LoadProperty(DeniedAVFsProperty, items);
            }
            else
            {
                var items = colDeniedAVF.GetcolDeniedAVF(Id, false);
                items.AddingNew += OnDeniedAVFsAddingNew;
                LoadProperty(DeniedAVFsProperty, items);
            }
            // With a schema available, the list is reshaped to one entry per schema AVF. Without
            // one, it is kept exactly as loaded.
            if (Schema != null)
                PrepareDeniedAVFs();
        }

        #endregion

        #region Events

        /// <summary>
        /// Static, so one invocation list is shared by every EVAL instance in the process. Entries
        /// are weak wrappers created by EventHandlerUtils.MakeWeak rather than the handlers
        /// themselves.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;
        protected static event EventHandler<EventArgs> ObjectUpdated
        {
            add
            {
                // The callback given to MakeWeak removes the wrapper from ObjectUpdatedHandlers,
                // which is how a wrapper can drop out of the shared list.
                EventHandler<EventArgs> handler = EventHandlerUtils.MakeWeak(value, eh => ObjectUpdatedHandlers -= eh);
                if (ObjectUpdatedHandlers == null)
                    ObjectUpdatedHandlers += handler;
                else
                {
                    // Duplicate subscriptions are refused. A handler whose method and target match
                    // an existing wrapper's TargetHandler and OriginalTarget returns without
                    // adding a second wrapper, so one instance is notified at most once per
                    // broadcast.
                    Delegate[] dels = ObjectUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < dels.Count(); i++)
                    {
                        IWeakEventHandler<EventArgs> weh = (IWeakEventHandler<EventArgs>)((EventHandler<EventArgs>)dels.ElementAt(i)).Target;
                        if (weh.TargetHandler == value.Method && weh.OriginalTarget == value.Target)
                            return;
                    }
                    ObjectUpdatedHandlers += handler;
                }
            }
            remove
            {
                // Removing from an empty list, or removing a null handler, does nothing. Otherwise
                // only the first wrapper matching the handler's method and target is removed.
                if (ObjectUpdatedHandlers == null || value == null)
                    return;
                Delegate[] dels = ObjectUpdatedHandlers.GetInvocationList();
                for (int i = 0; i < dels.Count(); i++)
                {
                    EventHandler<EventArgs> eh = (EventHandler<EventArgs>)dels.ElementAt(i);
                    IWeakEventHandler<EventArgs> weh = (IWeakEventHandler<EventArgs>)eh.Target;
                    if (weh.TargetHandler == value.Method && weh.OriginalTarget == value.Target)
                    {
                        ObjectUpdatedHandlers -= eh;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Public and static, so any code can broadcast an EVAL as the sender. Each subscribed
        /// instance then compares it against itself in ObjectUpdatedHandler.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers(sender, e);
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor is private, so instances come only from the DataPortal (NewEVAL,
        /// GetEval) or from deserialization. Every construction path subscribes the instance to the
        /// update broadcast.
        /// </summary>
        private EVAL()
        {
            MyInitializeThis();
        }

        #endregion

        #region DataPortal Methods

        /// <summary>
        /// A new instance of an EVAL object will be created.
        /// To create a new of an EVAL object, 
        /// the NewEVAL static method must be used, as in the example below.
        /// <code>
        /// var myobj = EVAL.NewEVAL();
        /// </code>
        /// This method cannot be called directly since constructor is private, always use NewEVAL() to create a new object.
        /// </summary>
        [RunLocal]
        protected override void DataPortal_Create()
        {
            // BypassPropertyChecks lets these defaults be set without per-property authorization
            // and rule checks. The full rule run at the end then records what is still missing,
            // such as Title, Schema and the reference dates.
            using (BypassPropertyChecks)
            {
                // Guid.ToString() gives 36 characters with 4 dashes. Removing the dashes leaves a
                // 32-character hex Id.
                Id = Guid.NewGuid().ToString().Replace("-", "");
                // The cast requires the current identity to be a MyIdentity; any other identity
                // type throws an InvalidCastException here.
                CreatorCode = ((MyIdentity)ApplicationContext.User.Identity).User.CustomerCode;
                CreatorId = ((MyIdentity)ApplicationContext.User.Identity).User.Id;
                Creator = ((MyIdentity)ApplicationContext.User.Identity).User.Name;
                CreationDate = DateTime.Now;
            }
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// The new data will be inserted into the 
        /// database. To call this method, use the Save method.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (var mngDAL = DAL.DALManager.GetDAL())
            using (BypassPropertyChecks)
            {
                // Order matters: the row is inserted before the children are updated, and the
                // commit comes only after the children and any related objects have been written.
                // An exception anywhere earlier skips the commit.
                mngDAL.Insert_EVAL(this);
                ConcurrencyId += 1;
                FieldManager.UpdateChildren(this);
                // Only objects created with a source Id pass through this branch. The field is
                // cleared afterwards, so a later insert of the same object does not repeat it.
                if (!string.IsNullOrEmpty(IdImportedFrom))
                {
                    mngDAL.InsertEvalRelatedObjects(IdImportedFrom, Id);
                    IdImportedFrom = string.Empty;
                }
                mngDAL.CommitTransaction();
            }
        }

        /// <summary>
        /// The EVAL object will be updated in the database. 
        /// To call this method, use the Save method.
        /// </summary>
        protected override void DataPortal_Update()
        {
            using (var mngDAL = DAL.DALManager.GetDAL())
            using (BypassPropertyChecks)
            {
                // The editor stamps, the row update, the old-schema cleanup and the ConcurrencyId
                // bump all happen only when the object's own fields changed. Child changes alone
                // reach only UpdateChildren.
                if (IsSelfDirty)
                {
                    LastEditorCode = ((MyIdentity)ApplicationContext.User.Identity).User.CustomerCode;
                    LastEditor = ((MyIdentity)ApplicationContext.User.Identity).User.Name;
                    LastEditionDate = DateTime.Now;
                    mngDAL.Update_EVAL(this);
                    // Old schema-related data is deleted only when SCHAUpdated was set and the
                    // object itself is dirty. The flag is cleared below whether or not this ran.
                    if (SCHAUpdated)
                        mngDAL.Delete_OldSchaRelatedDataForEval(Id);
                    ConcurrencyId += 1;
                }
                FieldManager.UpdateChildren(this);
                mngDAL.CommitTransaction();
                SCHAUpdated = false;
            }
        }

        /// <summary>
        /// Self-deletes the EVAL object.
        /// </summary>
        protected override void DataPortal_DeleteSelf()
        {
            // Deleting through Save on an object marked for deletion goes through the same path as
            // the static DeleteEVAL, keyed by the current Id.
            DataPortal_Delete(new SingleCriteria<EVAL, string>(Id));
        }

        /// <summary>
        /// Deletes the EVAL object from database.
        /// </summary>
        /// <param name="criteria">The delete criteria.</param>
        protected override void DataPortal_Delete(object criteria)
        {
            // The criteria must be a SingleCriteria<EVAL, string>; any other type makes the cast
            // yield null and the Value access throw.
            string id = (criteria as SingleCriteria<EVAL, string>).Value;
            using (var mngDAL = DAL.DALManager.GetDAL())
            {
                mngDAL.Delete_EVAL(id);
                mngDAL.CommitTransaction();
            }
        }

        /// <summary>
        /// Loads an EVAL object from the database, based on given criteria.
        /// </summary>
        /// <param name="criteria">The fetch criteria.</param>
        protected override void DataPortal_Fetch(object criteria)
        {
            SingleCriteria<EVAL, string> crit = criteria as SingleCriteria<EVAL, string>;
            string id = crit.Value;
            DAL.EVALData data = null;
            using (var mngDAL = DAL.DALManager.GetDAL())
            {
                data = mngDAL.Fetch_EVAL(id);
                // The DAL is committed even though this path only reads. An empty result is turned
                // into an InfoException that names the requested Id.
                mngDAL.CommitTransaction();
            }
            if (data == null)
                throw new InfoException("Não foi encontrada avaliação com identificação '" + crit.Value + "'.");
            InitializeFromData(data);
        }

        public static EVAL NewEVAL()
        {
            // Runs DataPortal_Create, so the result has a fresh Id, creator stamps, IsNew true,
            // and broken rules until required fields are filled.
            return DataPortal.Create<EVAL>();
        }

        #endregion

        #region factory methods

        /// <summary>
        /// DataPortal_Create first assigns a fresh Id and creator data, then InitializeFromData
        /// overwrites all of it, Id included, and calls MarkOld. A later Save therefore goes to
        /// DataPortal_Update, not Insert.
        /// </summary>
        public static EVAL NewEVAL(DAL.EVALData data)
        {
            var objct = DataPortal.Create<EVAL>();
            objct.InitializeFromData(data);
            return objct;
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// Stamps each new DeniedAVF with this object's current Id. Any exception, such as
        /// NewObject not being a DeniedAVF, goes to Util.ShowEventHandlerError instead of
        /// propagating into the binding list.
        /// </summary>
        private void OnDeniedAVFsAddingNew(object sender, AddingNewEventArgs e)
        {
            try
            {
                (e.NewObject as DeniedAVF).ObjectId = Id;
            }
            catch (Exception exc)
            {
                Util.ShowEventHandlerError(exc);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies the same 21 fields that InitializeFromData reads back, so the two round-trip. The
        /// built Schema object and the DeniedAVFs list are not included.
        /// </summary>
        public DAL.EVALData GetBasicData()
        {
            return new DAL.EVALData()
            {
                AllowSelfEvaluation = AllowSelfEvaluation,
                AutomaticUpdateSCHAData = AutomaticUpdateSCHAData,
                LiberateEvaluatorReports = LiberateEvaluatorReports,
                ConcurrencyId = ConcurrencyId,
                CreationDate = CreationDate,
                CreatorId = CreatorId,
                Creator = Creator,
                CreatorCode = CreatorCode,
                Description = Description,
                EndDate = EndDate,
                Id = Id,
                LastEditionDate = LastEditionDate,
                LastEditor = LastEditor,
                LastEditorCode = LastEditorCode,
                RefEndDate = RefEndDate,
                RefStartDate = RefStartDate,
                SCHAId = SCHAId,
                SchemaData = SchemaData,
                StartDate = StartDate,
                Suspended = Suspended,
                Title = Title
            };
        }

        /// <summary>
        /// Called from both the constructor and OnDeserialized. It subscribes to the static
        /// broadcast, whose add accessor refuses duplicates, and to this object's own Saved event.
        /// </summary>
        private void MyInitializeThis()
        {
            ObjectUpdated += new EventHandler<EventArgs>(ObjectUpdatedHandler);
            Saved += new EventHandler<Csla.Core.SavedEventArgs>(EVAL_Saved);
        }

        /// <summary>
        /// CSLA's Save can return a different instance from the one it was called on, so all later
        /// work uses result. The DeniedAVFs list is loaded on result if it is absent.
        /// </summary>
        public override EVAL Save()
        {
            var result = base.Save();
            if (!result.FieldManager.FieldExists(DeniedAVFsProperty) || result.ReadProperty(DeniedAVFsProperty) == null)
                result.InitializeDeniedAVFs();
            var deniedAVFs = result.ReadProperty(DeniedAVFsProperty);
            if (deniedAVFs != null)
                foreach (DeniedAVF item in deniedAVFs)
                    if (!item.IsNew && item.IsSelected)
                    {
                        item.MarkMeNew();
                        item.MarkMeClean();
                    }

            result.IdImportedFrom = string.Empty;
            return result;
        }

        /// <summary>
        /// Builds a list with one new DeniedAVF per schema AVF, sorted by AVFDescription, each with
        /// a fresh dashless GUID Id and ObjectId = Id. Existing items whose AVFId matches then take
        /// over their entry's slot. For example, schema AVFs C, A, B with one stored item for B
        /// gives A(new), B(stored), C(new).
        /// </summary>
        public void PrepareDeniedAVFs()
        {
            var workList = colDeniedAVF.NewcolDeniedAVF(
                Schema.AVFs.Select(p =>
                    new DAL.DeniedAVFData { AVFDescription = p.Description, AVFId = p.Id, AVFMeaning = p.Meaning, ObjectId = Id, Id = Guid.NewGuid().ToString().Replace("-", "") }).OrderBy(o => o.AVFDescription).ToArray(), true);

            foreach (DeniedAVF item in DeniedAVFs)
            {
                // Stored items whose AVFId no longer appears in the schema find no target here.
                // They are left out of the new list.
                var target = workList.FirstOrDefault(o => o.AVFId == item.AVFId);
                if (target != null)
                {
                    var position = workList.PositionOf(target);
                    workList.RemoveWithoutDeletion(target);
                    // The stored item takes the schema's current description and meaning, and is
                    // inserted at the removed entry's position so the alphabetical order is kept.
                    item.AVFDescription = target.AVFDescription;
                    item.AVFMeaning = target.AVFMeaning;
                    workList.Insert(position, item);
                }
            }

            // Assigning through the DeniedAVFs setter moves the AddingNew hook to the new list.
            // BypassPropertyChecks skips the authorization and rule checks on that set.
            using (BypassPropertyChecks)
                DeniedAVFs = workList;
        }

        /// <summary>
        /// Public wrappers around CSLA's protected MarkNew, MarkClean and MarkDirty, so other code
        /// can change this object's state flags.
        /// </summary>
        public void MarkMeNew()
        {
            MarkNew();
        }

        public void MarkMeClean()
        {
            MarkClean();
        }

        public void MarkMeDirty()
        {
            MarkDirty();
        }

        /// <summary>
        /// The constructor does not run on deserialization, so the event subscriptions are made
        /// again here and the rules are re-evaluated for the restored values.
        /// </summary>
        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
            ValidationRules.CheckRules();
        }

        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                EVAL updated = sender as EVAL;
                // Reacts only to another instance with the same Id whose ConcurrencyId differs.
                // For example, two copies loaded at 3: after one saves and reaches 4, the other
                // refreshes. This also refreshes a pre-save instance when Save returned a
                // different object.
                if (updated != this && updated.Id == Id && updated.ConcurrencyId != ConcurrencyId)
                {
                    using (BypassPropertyChecks)
                    {
                        ISupportUndo ownerSupportUndo = this;
                        // The current undo depth is recorded and every level is cancelled, so the
                        // copied values become the base state. The same number of BeginEdit calls
                        // below restores the depth; a depth of 2 means two cancels, the copy, then
                        // two begins.
                        int iEditLevel = EditLevel;
                        while (EditLevel > 0)
                            ownerSupportUndo.CancelEdit();
                        AllowSelfEvaluation = updated.AllowSelfEvaluation;
                        AutomaticUpdateSCHAData = updated.AutomaticUpdateSCHAData;
                        ConcurrencyId = updated.ConcurrencyId;
                        CreationDate = updated.CreationDate;
                        CreatorId = updated.CreatorId;
                        Creator = updated.Creator;
                        CreatorCode = updated.CreatorCode;
                        Description = updated.Description;
                        EndDate = updated.EndDate;
                        Id = updated.Id;
                        LastEditionDate = updated.LastEditionDate;
                        LastEditor = updated.LastEditor;
                        LastEditorCode = updated.LastEditorCode;
                        RefEndDate = updated.RefEndDate;
                        RefStartDate = updated.RefStartDate;
                        SchemaData = updated.SchemaData;
                        SCHAId = updated.SCHAId;
                        // Reading updated.Schema may build it lazily on the other instance from
                        // its SchemaData.
                        Schema = updated.Schema;
                        StartDate = updated.StartDate;
                        LiberateEvaluatorReports = updated.LiberateEvaluatorReports;
                        Suspended = updated.Suspended;
                        Title = updated.Title;

                        if (updated.FieldManager.FieldExists(DeniedAVFsProperty))
                        {
                            // The list is cloned so the two instances do not share one collection.
                            // It is unmarked as a child because CSLA does not allow CancelEdit
                            // directly on a child, and is marked as a child again before being
                            // assigned.
                            var list = updated.DeniedAVFs.Clone();
                            list.UnmarkAsChild();
                            while (((IUndoableObject)list).EditLevel > 0)
                                list.CancelEdit();
                            list.MarkMeAsChild();
                            DeniedAVFs = list;
                        }
                        else if (FieldManager.FieldExists(DeniedAVFsProperty))
                            DeniedAVFs = null;
                        // MarkOld leaves this instance clean and not new, since its values now
                        // match what was saved. Rules are checked again once the edit levels are
                        // restored.
                        MarkOld();
                        for (; iEditLevel > 0; iEditLevel--)
                            ownerSupportUndo.BeginEdit();
                    }
                    ValidationRules.CheckRules();
                }
            }
            catch (Exception exc)
            {
                Util.ShowEventHandlerError(exc);
            }
        }

        /// <summary>
        /// Sets every field from the DAL record without property checks, then marks the object
        /// clean and existing. Schema is not set here; the getter builds it from SchemaData on
        /// first use.
        /// </summary>
        private void InitializeFromData(DAL.EVALData data)
        {
            using (BypassPropertyChecks)
            {
                AllowSelfEvaluation = data.AllowSelfEvaluation;
                AutomaticUpdateSCHAData = data.AutomaticUpdateSCHAData;
                ConcurrencyId = data.ConcurrencyId;
                CreationDate = data.CreationDate;
                CreatorId = data.CreatorId;
                Creator = data.Creator;
                CreatorCode = data.CreatorCode;
                Description = data.Description;
                EndDate = data.EndDate;
                Id = data.Id;
                LastEditionDate = data.LastEditionDate;
                LastEditor = data.LastEditor;
                LastEditorCode = data.LastEditorCode;
                RefEndDate = data.RefEndDate;
                RefStartDate = data.RefStartDate;
                SchemaData = data.SchemaData;
                SCHAId = data.SCHAId;
                StartDate = data.StartDate;
                LiberateEvaluatorReports = data.LiberateEvaluatorReports;
                Suspended = data.Suspended;
                Title = data.Title;

                MarkOld();
            }
            // The rules run after the whole copy, so checks that compare two dates see the final
            // pair, not a half-copied one.
            ValidationRules.CheckRules();
        }

        #endregion

        #region Authorization Rules

        /// <summary>
        /// Read from this class's NeedsAuthorization attribute. If no roles are yet allowed to
        /// execute "Desativar", every group with a type-wide Sheet permission on the same entity
        /// that includes the Delete flag is allowed. An empty result adds no rule.
        /// </summary>
        protected override void AddAuthorizationRules()
        {
            var attribObj = typeof(EVAL).GetCustomAttributes(typeof(NeedsAuthorizationAttribute), false);
            NeedsAuthorizationAttribute attribute = null;
            if (attribObj != null && attribObj.Length > 0)
                attribute = attribObj[0] as NeedsAuthorizationAttribute;
            if (attribute != null)
            {
                string entityname = attribute.EntityName;

                if (!AuthorizationRules.HasExecuteAllowedRoles("Desativar"))
                {
                    List<string> list = new List<string>(
                        from g in SystemObject.AllPermissions
                        where string.IsNullOrEmpty(g.InstanceId) && g.EntityName == entityname && g.EntityType == EntityTypes.Sheet && ((g.PermissionTypes & PermissionTypes.Delete) > PermissionTypes.None)
                        select g.GroupName);
                    if (list.Count > 0)
                        AuthorizationRules.AllowExecute("Desativar", list.ToArray());
                }
            }
        }

        protected static void AddObjectAuthorizationRules()
        {
        }

        #endregion

        #region Command Methods

        /// <summary>
        /// Deletes by Id straight through the DataPortal, without fetching the object first.
        /// </summary>
        public static void DeleteEVAL(string EvalId)
        {
            DataPortal.Delete<EVAL>(new SingleCriteria<EVAL, string>(EvalId));
        }

        public static EVAL GetEval(string EvalId)
        {
            // Throws the InfoException from DataPortal_Fetch when no evaluation has this Id.
            return DataPortal.Fetch<EVAL>(new SingleCriteria<EVAL, string>(EvalId));
        }

        /// <summary>
        /// Reports Id as this object's identity value to CSLA.
        /// </summary>
        public override object GetIdValue()
        {
            return Id;
        }
        #endregion

        /// <summary>
        /// Broadcasts the object returned by the save, not the one the event was raised on, so
        /// other live copies can compare ConcurrencyId against the newly saved values.
        /// </summary>
        void EVAL_Saved(object sender, Csla.Core.SavedEventArgs e)
        {
            RaiseObjectUpdated((EVAL)e.NewObject, null);
        }

        #region Common Rules

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                // A null title fails, and so does one that is whitespace only: "   " trims to
                // length 0.
                if (((EVAL)o).Title == null || ((EVAL)o).Title.Trim().Length <= 0)
                {
                    r.Description = "Título não pode ser nulo.";
                    return false;
                }
                else return true;
            },
            TitleProperty);

            // Both schema rules are attached to SchemaProperty. Any check of that property reports
            // a missing Schema and a missing SchemaData separately.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((EVAL)o).Schema == null)
                {
                    r.Description = "Esquema não pode ser nulo.";
                    return false;
                }
                else return true;
            },
            SchemaProperty);

            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                if (((EVAL)o).SchemaData == null)
                {
                    r.Description = "Dados do esquema não podem ser nulos.";
                    return false;
                }
                else return true;
            },
            SchemaProperty);

            // StartDate rules: when both dates are set, a start later than the end fails, while
            // equal dates pass. An EndDate without a StartDate also fails. Both dates empty is
            // valid.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                EVAL eval = o as EVAL;
                if (eval.StartDate != null && eval.EndDate != null && eval.StartDate.Value.CompareTo(eval.EndDate.Value) > 0)
                {
                    r.Description = "Data para iniciar a avaliação não pode ser maior que a data para o término.";
                    return false;
                }
                else return true;
            },
            StartDateProperty);

            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                EVAL eval = o as EVAL;
                if (eval.StartDate == null && eval.EndDate != null)
                {
                    r.Description = "Faltando informar a data para iniciar a avaliação.";
                    return false;
                }
                else return true;
            },
            StartDateProperty);

            // The reference-period start is always required, unlike the scheduling StartDate,
            // which may be empty.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                EVAL eval = o as EVAL;
                if (eval.RefStartDate == null)
                {
                    r.Description = "Faltando informar a data inicial do período a que se refere a avaliação.";
                    return false;
                }
                else return true;
            },
            RefStartDateProperty);

            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                EVAL eval = o as EVAL;
                if (eval.RefStartDate != null && eval.RefEndDate != null && eval.RefStartDate.Value.CompareTo(eval.RefEndDate.Value) > 0)
                {
                    r.Description = "Data inicial do período a que se refere a avaliação não pode ser maior que a data final deste período.";
                    return false;
                }
                else return true;
            },
            RefStartDateProperty);

            // RefEndDate is required on its own, and a second rule below also reports it when
            // RefStartDate is set but RefEndDate is empty. The ordering check is repeated so the
            // error shows on whichever end is being edited.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                EVAL eval = o as EVAL;
                if (eval.RefEndDate == null)
                {
                    r.Description = "Faltando informar a data final do período a que se refere a avaliação.";
                    return false;
                }
                else return true;
            },
            RefEndDateProperty);

            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                EVAL eval = o as EVAL;
                if (eval.StartDate != null && eval.EndDate != null && eval.StartDate.Value.CompareTo(eval.EndDate.Value) > 0)
                {
                    r.Description = "Data para encerrar a avaliação não pode ser menor que a data para o início.";
                    return false;
                }
                else return true;
            },
            EndDateProperty);

            // An EndDate rule that fails when StartDate is set and EndDate is empty. It mirrors
            // the StartDate rule that requires a start whenever an end is given.
            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                EVAL eval = o as EVAL;
                if (eval.StartDate != null && eval.EndDate == null)
                {
                    r.Description = "Faltando informar a data para encerrar a avaliação.";
                    return false;
                }
                else return true;
            },
            EndDateProperty);

            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                EVAL eval = o as EVAL;
                if (eval.RefStartDate != null && eval.RefEndDate != null && eval.RefStartDate.Value.CompareTo(eval.RefEndDate.Value) > 0)
                {
                    r.Description = "Data final do período a que se refere a avaliação não pode ser menor que a data inicial deste período.";
                    return false;
                }
                else return true;
            },
            RefEndDateProperty);

            ValidationRules.AddRule((object o, Csla.Validation.RuleArgs r) =>
            {
                EVAL eval = o as EVAL;
                if (eval.RefStartDate != null && eval.RefEndDate == null)
                {
                    r.Description = "Faltando informar data final do período a que se refere a avaliação.";
                    return false;
                }
                else return true;
            },
            RefEndDateProperty);

            // Each date is made dependent on its partner, so editing one end re-runs the other's
            // rules. For example, moving StartDate past EndDate breaks rules on both properties at
            // once, and fixing either end clears both.
            ValidationRules.AddDependentProperty(StartDateProperty, EndDateProperty);
            ValidationRules.AddDependentProperty(EndDateProperty, StartDateProperty);
            ValidationRules.AddDependentProperty(RefStartDateProperty, RefEndDateProperty);
            ValidationRules.AddDependentProperty(RefEndDateProperty, RefStartDateProperty);
        }

        /// <summary>
        /// Gets the colEVAL collection from database.
        /// </summary>
        [GetAllInstancesMethod]
        public static colEVAL GetAllInstances()
        {
            // Returns the full collection loaded by colEVAL.GetcolEVAL. The GetAllInstancesMethod
            // attribute marks this method as the one that lists all instances of EVAL.
            return colEVAL.GetcolEVAL();
        }

        #endregion
    }
}
