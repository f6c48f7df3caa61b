/*
 * Business object for one evaluation factor kept in CSLA: a string Id, the owning schema's SCHAId,
 * a trimmed Description, a Meaning, an Active flag, a ConcurrencyId counter and a lazily loaded
 * child collection of colAVFFR items. Static factories go through DataPortal, whose Create, Fetch,
 * Insert, Update and Delete handlers each open an IDALPA from DALManager and call
 * CommitTransaction before disposing it. All instances share one static weak event: after a fetch
 * or a save, RaiseObjectUpdated passes the fresh object to every live subscriber. A subscriber
 * with the same Id but a different ConcurrencyId then copies that state into itself.
 * MyInitializeThis must run after construction and after deserialization so the instance takes
 * part in this broadcast.
 */
#region User namespaces

using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using MineRex;
using Csla;
using Csla.Data;
using Csla.Serialization;
using Csla.Validation;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.IO;
using BusinessPA.DAL;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Data;

#endregion User namespaces

namespace BusinessPA.BusObjects
{
    [Serializable]
    public class AVF : BusinessBase<AVF>
    {
        #region Declarations

        #region Delegates -- AVFFRS

        /// <summary>
        /// Registered as a lazily loaded child, so the field manager does not create it; the AVFFRS
        /// getter creates or fetches it on first read.
        /// </summary>
        public static readonly Csla.PropertyInfo<colAVFFR> AVFFRSProperty = RegisterProperty<colAVFFR>(new Csla.PropertyInfo<colAVFFR>("AVFFRS", "Frases", null, RelationshipTypes.Child | RelationshipTypes.LazyLoad));

        #endregion Delegates -- AVFFRS

        #endregion Declarations

        #region Static Events

        /// <summary>
        /// Subscribers are wrapped as weak handlers, so the static list does not keep AVF instances
        /// alive; the unregister callback drops a wrapper once its target is collected.
        /// </summary>
        protected static event EventHandler<EventArgs> ObjectUpdated
        {
            add
            {
                EventHandler<EventArgs> objectUpdatedHandler =
                    (EventHandler<EventArgs>)Csla.Extensions.EventHandlerUtils.MakeWeak<EventArgs>(value, new Csla.WeakEvents.UnregisterCallback<EventArgs>((o) => { ObjectUpdatedHandlers -= o; }));
                // A second subscription with the same method and target is ignored, so an instance
                // is never notified twice.
                if (ObjectUpdatedHandlers == null)
                    ObjectUpdatedHandlers += objectUpdatedHandler;
                else
                {
                    Delegate[] allHandlers = ObjectUpdatedHandlers.GetInvocationList();
                    int n = allHandlers.Count();
                    for (int i = 0; i < n; i++)
                    {
                        // Each list entry is a wrapper, so its original method and target are read
                        // through IWeakEventHandler and compared with the incoming delegate.
                        MethodInfo targetMethod = ((Csla.WeakEvents.IWeakEventHandler<EventArgs>)((EventHandler<EventArgs>)allHandlers.ElementAt(i)).Target).TargetHandler;
                        object target = ((Csla.WeakEvents.IWeakEventHandler<EventArgs>)((EventHandler<EventArgs>)allHandlers.ElementAt(i)).Target).OriginalTarget;
                        if (targetMethod == value.Method && target == value.Target)
                            return;
                    }

                    ObjectUpdatedHandlers += objectUpdatedHandler;
                }
            }
            // Looks up the wrapper whose original method and target match value and removes only
            // the first match; a null value or an empty list does nothing.
            remove
            {
                if (ObjectUpdatedHandlers == null)
                    return;

                if (value != null)
                {
                    object target = value.Target;
                    Delegate[] allHandlers = ObjectUpdatedHandlers.GetInvocationList();
                    int n = allHandlers.Count();
                    for (int i = 0; i < n; i++)
                    {
                        EventHandler<EventArgs> eventHandler = (EventHandler<EventArgs>)allHandlers.ElementAt(i);
                        MethodInfo targetMethod = ((Csla.WeakEvents.IWeakEventHandler<EventArgs>)eventHandler.Target).TargetHandler;
                        target = ((Csla.WeakEvents.IWeakEventHandler<EventArgs>)(eventHandler).Target).OriginalTarget;
                        if (targetMethod == value.Method && target == value.Target)
                        {
                            ObjectUpdatedHandlers -= eventHandler;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously, and each subscriber's ObjectUpdatedHandler decides for
        /// itself whether the sender concerns it.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers(sender, e);
        }

        #endregion Static Events

        /// <summary>
        /// Backing multicast delegate shared by every AVF instance.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        /// <summary>
        /// Regex that matches runs of one or more characters that are not Unicode letters, letter
        /// numbers or decimal digits.
        /// </summary>
        public static string DescriptionAntiPattern { get { return @"[^\p{Lu}\p{Ll}\p{Lt}\p{Lm}\p{Lo}\p{Nl}\p{Nd}]+"; } }

        /// <summary>
        /// Excluded from serialization and undo, so it reads false after deserialization and
        /// CancelEdit does not roll it back.
        /// </summary>
        [NonSerialized]
        [NotUndoable]
        private bool m_IsSelected;

        /// <summary>
        /// Plain field outside the undo snapshots; setting it neither raises PropertyChanged nor
        /// marks the object dirty.
        /// </summary>
        [NotUndoable]
        private SCHA m_Schema;

        /// <summary>
        /// Not a managed property, so it has no effect on IsDirty; PropertyChanged is raised only
        /// when the value really changes.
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

        #region Properties

        /// <summary>
        /// Lazy load: a new object gets an empty collection, while an existing one fetches its
        /// children by Id. LoadProperty stores the collection without marking this object dirty.
        /// </summary>
        public colAVFFR AVFFRS
        {
            get
            {
                if (!FieldManager.FieldExists(AVFFRSProperty) || ReadProperty(AVFFRSProperty) == null)
                {
                    colAVFFR _lLItens;
                    if (IsNew)
                    {
                        _lLItens = colAVFFR.NewcolAVFFR();
                        // Hooked so every row added through the collection receives this object's
                        // Id.
                        _lLItens.AddingNew += new AddingNewEventHandler(OnAVFFRSAddingNew);
                        LoadProperty(AVFFRSProperty, _lLItens);
                    }
                    else
                    {
                        _lLItens = colAVFFR.GetcolAVFFR(this.Id);
                        _lLItens.AddingNew += new AddingNewEventHandler(OnAVFFRSAddingNew);
                        LoadProperty(AVFFRSProperty, _lLItens);
                    }
                }
                return GetProperty(AVFFRSProperty);
            }
            // Unhooks AddingNew from the old collection before hooking the new one, so a detached
            // collection no longer stamps rows.
            protected set
            {
                if (FieldManager.FieldExists(AVFFRSProperty))
                {
                    colAVFFR _lLItensRem = ReadProperty(AVFFRSProperty);
                    if (_lLItensRem != null)
                    {
                        _lLItensRem.AddingNew -= new AddingNewEventHandler(OnAVFFRSAddingNew);
                    }
                }
                if (value != null)
                {
                    value.AddingNew += new AddingNewEventHandler(OnAVFFRSAddingNew);
                }
                SetProperty(AVFFRSProperty, value);
            }
        }

        /// <summary>
        /// Required, at most 32 characters; DataPortal_Create fills it with a GUID whose 36
        /// characters lose their 4 hyphens, leaving exactly 32.
        /// </summary>
        public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id", ""));

        [System.ComponentModel.DataObjectField(true, true)]
        public string Id
        {
            get
            {
                return GetProperty(IdProperty);
            }
            set
            {
                SetProperty(IdProperty, value);
            }
        }

        /// <summary>
        /// Required, at most 32 characters, with no default value.
        /// </summary>
        public static readonly PropertyInfo<string> SCHAIdProperty = RegisterProperty<string>(new PropertyInfo<string>("SCHAId", "Id. Esquema"));
        /// <summary>
        /// Identificação do Schema ao qual o AVF pertence
        /// </summary>
        public string SCHAId
        {
            get
            {
                return GetProperty(SCHAIdProperty);
            }
            set
            {
                SetProperty(SCHAIdProperty, value);
            }
        }

        public static readonly PropertyInfo<string> DescriptionProperty = RegisterProperty<string>(new PropertyInfo<string>("Description", "Descrição", ""));
        /// <summary>
        /// Fator de avaliação com TRIM aplicado na definição
        /// </summary>
        public string Description
        {
            get
            {
                return GetProperty(DescriptionProperty);
            }
            set
            {
                // Trims on assignment, for example "  abc  " becomes "abc"; null is stored
                // unchanged.
                SetProperty(DescriptionProperty, value == null ? value : value.Trim());
            }
        }

        /// <summary>
        /// Plain field outside CSLA dirty and undo tracking; InitializeFromData sets it to the
        /// loaded Description.
        /// </summary>
        private string _oldDescription = null;
        public string OldDescription
        {
            get { return _oldDescription; }
            set { _oldDescription = value; }
        }

        public static readonly PropertyInfo<string> MeaningProperty = RegisterProperty<string>(new PropertyInfo<string>("Meaning", "Significado", ""));
        public string Meaning
        {
            get
            {
                return GetProperty(MeaningProperty);
            }
            set
            {
                SetProperty(MeaningProperty, value);
            }
        }

        public static readonly PropertyInfo<bool?> ActiveProperty = RegisterProperty<bool?>(new PropertyInfo<bool?>("Active", "Ativo", true));
        public bool? Active
        {
            get
            {
                return GetProperty(ActiveProperty);
            }
            set
            {
                SetProperty(ActiveProperty, value);
            }
        }

        /// <summary>
        /// Incremented after each insert and each update of this object's own row;
        /// ObjectUpdatedHandler uses a differing value to detect another copy's state.
        /// </summary>
        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
        public int ConcurrencyId
        {
            get
            {
                return GetProperty(ConcurrencyIdProperty);
            }
            set
            {
                SetProperty(ConcurrencyIdProperty, value);
            }
        }

        #endregion Properties

        /// <summary>
        /// Private so instances come only from the DataPortal factories; the constructor wires the
        /// shared and instance events.
        /// </summary>
        private AVF()
        {
            MyInitializeThis();
        }

        /// <summary>
        /// Replaces this instance's state with the sender's when both share an Id but hold
        /// different ConcurrencyId values.
        /// </summary>
        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                AVF _lLNewAvf = sender as AVF;
                if (_lLNewAvf != this && _lLNewAvf.Id == this.Id && _lLNewAvf.ConcurrencyId != this.ConcurrencyId)
                {
                    using (BypassPropertyChecks)
                    {
                        Csla.Core.ISupportUndo _lLThis = this;
                        // The edit depth is unwound and later rebuilt, so the undo snapshots hold
                        // the copied values. Example: at depth 2, CancelEdit runs twice, the
                        // values are copied, then BeginEdit runs twice.
                        var editLevel = ((Csla.Core.IUndoableObject)this).EditLevel;
                        while (((Csla.Core.IUndoableObject)this).EditLevel > 0)
                            _lLThis.CancelEdit();
                        this.Description = _lLNewAvf.Description;
                        this.OldDescription = _lLNewAvf.OldDescription;
                        this.Meaning = _lLNewAvf.Meaning;
                        this.Active = _lLNewAvf.Active;
                        this.ConcurrencyId = _lLNewAvf.ConcurrencyId;
                        this.Schema = _lLNewAvf.Schema;
                        // Cloned so the two instances never share a child collection. The clone is
                        // unmarked as child while its edit levels are cancelled, then marked child
                        // again before assignment.
                        colAVFFR _lLoAvfs = _lLNewAvf.AVFFRS.Clone();
                        _lLoAvfs.UnmarkAsChild(); while (((Csla.Core.IUndoableObject)_lLoAvfs).EditLevel > 0) _lLoAvfs.CancelEdit(); _lLoAvfs.MarkMeAsChild();
                        this.AVFFRS = _lLoAvfs;
                        // The copied values describe stored state, so the object is marked not new
                        // and clean.
                        this.MarkOld();
                        for (; editLevel > 0; editLevel--) _lLThis.BeginEdit();
                    }
                    // Runs outside the bypass block so every rule is evaluated against the copied
                    // values.
                    this.ValidationRules.CheckRules();
                }
            }
            catch (Exception ex)
            {
                // Caught here so one failing subscriber does not stop the remaining handlers of
                // the multicast invocation.
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Creates a new object with the given properties.
        /// </summary>
        /// <param name="schema">Element to whom the object belongs</param>
        /// <returns>The new object</returns>
        public static AVF NewAVF(SCHA schema)
        {
            // Attaches the schema object itself, since the private overload stores only its Id;
            // MarkClean leaves the fresh object not dirty.
            var newObj = NewAVF(schema.Id);
            newObj.Schema = schema;
            newObj.MarkClean();
            return newObj;
        }

        /// <summary>
        /// Creates a new object with the given properties.
        /// </summary>
        /// <param name="schaid">Schema to whom the object belongs</param>
        /// <returns>The new object</returns>
        private static AVF NewAVF(
            string schaid)
        {
            // DataPortal.Create runs the RunLocal DataPortal_Create, which assigns the Id; SCHAId
            // is set afterwards and the dirty flag cleared.
            var result = DataPortal.Create<AVF>();
            result.SetProperty(AVF.SCHAIdProperty, schaid);
            result.MarkClean();
            return result;
        }

        /// <summary>
        /// Creates a new object with the given properties.
        /// </summary>
        /// <param name="data">Structure containing the values</param>
        /// <returns>The new object</returns>
        internal static AVF NewAVF(
          AVFData data)
        {
            // The Id generated during create is overwritten by data.Id, and InitializeFromData
            // marks the result old, so it is treated as an existing record.
            var result = NewAVF(data.SCHAId);
            result.InitializeFromData(data);
            return result;
        }

        /// <summary>
        /// Copies every field under BypassPropertyChecks, then sets OldDescription to the loaded
        /// Description.
        /// </summary>
        private void InitializeFromData(
            AVFData data)
        {
            using (BypassPropertyChecks)
            {
                Id = data.Id;
                SCHAId = data.SCHAId;
                Description = data.Description;
                OldDescription = data.Description;
                Meaning = data.Meaning;
                Active = data.Active;
                ConcurrencyId = data.ConcurrencyId;
                // With a null or empty array the collection is set to null. Because MarkOld
                // follows, the lazy getter later fetches the children by Id on first read.
                if (data.AVFFRS != null && data.AVFFRS.Length > 0)
                {
                    this.AVFFRS = colAVFFR.NewcolAVFFR(data.AVFFRS);
                    this.AVFFRS.AddingNew += new AddingNewEventHandler(OnAVFFRSAddingNew);
                }
                else
                {
                    this.AVFFRS = null;
                }
                MarkOld();
            }
            // Runs after the bypass block ends so the rules see the final values.
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Broadcasts the fetched object so other live instances with the same Id and a different
        /// ConcurrencyId refresh themselves.
        /// </summary>
        public static AVF GetAVF(string AVFID)
        {
            AVF result = DataPortal.Fetch<AVF>(new SingleCriteria<AVF, string>(AVFID));
            RaiseObjectUpdated(result, null);
            return result;
        }

        public static void DeleteAVF(AVF obj)
        {
            // Requires obj.Schema to be set. It swaps in a SCHA built from the schema's basic data
            // and stamps edit date, editor name and customer code from the current MyIdentity. Any
            // other identity type fails the cast.
            obj.Schema = SCHA.NewSCHA(obj.Schema.GetBasicData(), false);
            obj.Schema.LastEditionDate = DateTime.Now;
            obj.Schema.LastEditor = ((MyIdentity)ApplicationContext.User.Identity).User.Name;
            obj.Schema.LastEditorCode = ((MyIdentity)ApplicationContext.User.Identity).User.CustomerCode;
            // The whole object is the criteria, so the DAL receives the stamped schema along with
            // the AVF.
            DataPortal.Delete(new SingleCriteria<AVF, AVF>(obj));
        }

        /// <summary>
        /// RunLocal keeps creation on the client with no server round-trip.
        /// </summary>
        [RunLocal()]
        protected override void DataPortal_Create()
        {
            using (BypassPropertyChecks)
            {
                Id = Guid.NewGuid().ToString().Replace("-", "");
            }
            ValidationRules.CheckRules();
        }

        public SCHA Schema
        {
            get { return m_Schema; }
            // Reference comparison only; assignment raises no notification and leaves IsDirty
            // unchanged.
            set
            {
                if (m_Schema != value)
                    this.m_Schema = value;
            }
        }

        /// <summary>
        /// Used when a deleted object is saved; it reuses the criteria-based delete with itself as
        /// the value.
        /// </summary>
        protected override void DataPortal_DeleteSelf()
        {
            DataPortal_Delete(new SingleCriteria<AVF, AVF>(this));
        }

        // used by normal delete functionality
        // the criteria could be a primary key value, but we're adding an
        // entire object to our criteria so don't need anything else
        // the value of the properties on the calling object will
        // be used for the delete operation
        protected override void DataPortal_Delete(object criteria)
        {
            using (IDALPA DAL = DALManager.GetDAL())
            {
                // The criteria is the full AVF built by DeleteAVF or DataPortal_DeleteSelf, so no
                // extra lookup is needed.
                SingleCriteria<AVF, AVF> crit = criteria as SingleCriteria<AVF, AVF>;
                DAL.Delete_AVF(crit.Value);
                DAL.CommitTransaction();
            }
        }

        // the criteria is the primary key, so this is a single
        // fetch and can update our own object's fields
        protected override void DataPortal_Fetch(object criteria)
        {
            // A null DAL result raises an exception that names the requested Id; otherwise the
            // object is loaded after the DAL is disposed.
            SingleCriteria<AVF, string> crit = criteria as SingleCriteria<AVF, string>;
            AVFData _lLRegs = null;
            using (IDALPA DAL = DALManager.GetDAL())
            {
                _lLRegs = DAL.Fetch_AVF(crit.Value);
                DAL.CommitTransaction();
                if (_lLRegs == null)
                    throw new Exception("Não foi encontrado o fator de avaliação com identificação " + crit.Value);
            }
            InitializeFromData(_lLRegs);
        }

        // executed when a root object (business object that serves as a parent
        // where we're saving to the database) gets saved, and there are new
        // objects
        // IMPORTANT: This only happens in root objects (business objects saved
        // to their own table in the database).
        protected override void DataPortal_Insert()
        {
            using (IDALPA DAL = DALManager.GetDAL())
            using (BypassPropertyChecks)
            {
                // Writes the row, bumps ConcurrencyId, then saves the child collection before
                // CommitTransaction is called.
                DAL.Insert_AVF(this);
                ConcurrencyId++;
                FieldManager.UpdateChildren(this);
                DAL.CommitTransaction();
            }
        }

        // executed when a root object is saved, and there are changes
        // IMPORTANT: This only happens in root objects (business objects saved
        // to their own table in the database).
        protected override void DataPortal_Update()
        {
            using (IDALPA DAL = DALManager.GetDAL())
            using (BypassPropertyChecks)
            {
                // Only this object's own changes write its row and bump ConcurrencyId; the
                // children are passed to UpdateChildren either way.
                if (this.IsSelfDirty)
                {
                    DAL.Update_AVF(this);
                    ConcurrencyId++;
                }
                FieldManager.UpdateChildren(this);
                DAL.CommitTransaction();
            }
        }

        /// <summary>
        /// Empty, so no per-type authorization rules are added.
        /// </summary>
        protected static void AddObjectAuthorizationRules()
        {
        }

        /// <summary>
        /// Passes only when the child Order values are strictly increasing after sorting, which
        /// means unique and non-negative. Example: orders 3, 1, 3 sort to 1, 3, 3, and the second 3
        /// is not greater than the previous 3, so the rule fails. An order of -1 also fails against
        /// the starting value -1.
        /// </summary>
        public static bool RegraOrdemDeAVFFR(
          object target,
          Csla.Validation.RuleArgs e)
        {
            AVF lLBO = ((AVF)target);
            colAVFFR _lLLM = null;
            List<AVFFR> _lLItens;
            using (lLBO.BypassPropertyChecks)
            {
                try
                {
                    // ReadProperty avoids the lazy load in the getter; a read error is swallowed,
                    // and a null collection passes.
                    _lLLM = lLBO.ReadProperty(AVF.AVFFRSProperty);
                }
                catch 
                { 
                }
                if (_lLLM == null) return true;
                _lLItens = _lLLM.OrderBy(x => x.Order).ToList();
            }
            if (_lLLM.Count == 0) 
                return true;

            int _lLanterior = -1;
            for (int i = 0; i < _lLItens.Count; i++)
            {
                if ( _lLItens[i].Order <= _lLanterior )
                {
                    e.Description = "Informação de ordem para exibição de frase de fator de avaliação não é única." + Environment.NewLine + "Falha do sistema, contate o fabricante.";
                    return false;
                }
                _lLanterior = _lLItens[i].Order;

            }
            return true;
        }

        protected override void AddBusinessRules()
        {
            base.AddBusinessRules();

            #region AVFFRS
            // Priority 99 places this rule after the priority 0 and 1 rules below.
            ValidationRules.AddRule(AVF.RegraOrdemDeAVFFR, new RuleArgs(AVFFRSProperty), 99);
            #endregion

            ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(IdProperty));
            // Max-length checks use priority 1, so they run after the priority-0 required checks.
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(IdProperty, 32), 1);

            ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(SCHAIdProperty));
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(SCHAIdProperty, 32), 1);

            RuleHandler _lLIrregularidade = (o, r) =>
            {
                string _lLDescricao = ((AVF)o).Description;
                if (_lLDescricao == null || _lLDescricao.Trim().Length == 0)
                {
                    r.Description = "Descrição não pode ser nula.";
                    return false;
                }
                return true;

            };
            ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(DescriptionProperty));
            // Description is required and limited to 80 characters after trimming.
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(DescriptionProperty, 80), 1);
            _lLIrregularidade = (o, r) =>
            {
                if (String.IsNullOrEmpty(((AVF)o).Meaning))
                {
                    r.Description = "Significado não pode ser nulo.";
                    return false;
                }
                return true;

            };
            // Meaning may not be null or empty and is limited to 255 characters; whitespace still
            // passes this check.
            ValidationRules.AddRule(_lLIrregularidade, new RuleArgs(MeaningProperty));
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(MeaningProperty, 255), 1);
            // Rejects a Description containing "<-" or "->", for example "a->b". Blank text passes
            // here and is left to the required rule.
            _lLIrregularidade = (o, r) =>
            {
                if (!String.IsNullOrWhiteSpace(((AVF)o).Description))
                {
                    string _lLCriterio = ((AVF)o).Description;
                    if (_lLCriterio.IndexOf("<-") >= 0 || _lLCriterio.IndexOf("->") >= 0)
                    {
                        r.Description = "Descrição não pode conter a expressão '<-' nem '->'.";
                        return false;
                    }
                    return true;
                }
                return true;

            };
            ValidationRules.AddRule(_lLIrregularidade, new RuleArgs(DescriptionProperty));
        }

        /// <summary>
        /// Links each new child row to its parent by setting AVFId; a non-AVFFR object is reported
        /// through Util rather than thrown.
        /// </summary>
        public void OnAVFFRSAddingNew(object sender, AddingNewEventArgs e)
        {
            try
            {
                ((AVFFR)e.NewObject).AVFId = this.Id;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Gives CSLA the Id as the object's identity value.
        /// </summary>
        public override object GetIdValue()
        {
            return Id;
        }

        /// <summary>
        /// Deserialization restores no event subscriptions and does not run the constructor, so the
        /// handlers are wired again here.
        /// </summary>
        protected override void OnDeserialized(StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
        }

        /// <summary>
        /// Exposes the protected MarkClean and MarkNew to callers outside the class.
        /// </summary>
        public void MarkMeClean()
        {
            this.MarkClean();
        }

        public void MarkMeNew()
        {
            this.MarkNew();
        }

        #region AVFFR

        /// <summary>
        /// Called from the constructor and OnDeserialized. Subscribes to the shared ObjectUpdated
        /// event, whose accessor ignores duplicates, and to ChildChanged and Saved.
        /// </summary>
        private void MyInitializeThis()
        {
            ObjectUpdated += new System.EventHandler<System.EventArgs>(this.ObjectUpdatedHandler);
            ChildChanged += new EventHandler<Csla.Core.ChildChangedEventArgs>(OnChildChanged);
            Saved += new EventHandler<Csla.Core.SavedEventArgs>(AVF_Saved);
        }

        /// <summary>
        /// Rechecks the AVFFRS rules when a child changes
        /// </summary>
        /// <param name="e"></param>
        private void OnChildChanged(object sender, Csla.Core.ChildChangedEventArgs e)
        {
            try
            {
                // Rechecks the rules only when the sender is an AVF holding this same collection;
                // reading AVFFRS may trigger the lazy load.
                AVF _lLAVF = sender as AVF;
                if (_lLAVF != null && _lLAVF.AVFFRS == this.AVFFRS)
                    ValidationRules.CheckRules("AVFFRS");

            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Save hands back a new object, and Schema is a plain field, so it is copied over before
        /// the new object is broadcast to other instances.
        /// </summary>
        private void AVF_Saved(object sender, Csla.Core.SavedEventArgs e)
        {
            ((AVF)e.NewObject).Schema = Schema;
            RaiseObjectUpdated((AVF)e.NewObject, null);
        }

        #endregion

    }
}
