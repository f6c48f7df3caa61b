/*
 * Defines a CSLA child business object holding a phrase, an order, a display flag and a child list
 * of notes; it is created through DataPortal.CreateChild or filled from an AVFFRData record, and
 * saved through the Child_Insert, Child_Update and Child_DeleteSelf data portal methods. Notes
 * added through its list get this object's Id from an AddingNew handler, and adding or removing a
 * note re-runs the rules that demand at least one note and distinct note values. Every instance
 * subscribes, on construction and after deserialization, to a static weakly held ObjectUpdated
 * event; when another instance with the same Id and a different ConcurrencyId is broadcast through
 * RaiseObjectUpdated, this one copies its values and notes. ConcurrencyId rises by one after each
 * database write, which is how copies are told apart.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using Csla;
using Csla.Extensions;
using Csla.Validation;
using BusinessPA.DAL;
using MineRex;

namespace BusinessPA.BusObjects
{
    [Serializable()]
    public class AVFFR : BusinessBase<AVFFR>
    {
        /// <summary>
        /// Selection flag kept out of serialization and out of CSLA undo snapshots, so a
        /// deserialized copy starts with false and CancelEdit does not restore it.
        /// </summary>
        [NonSerialized][NotUndoable] private	bool	m_IsSelected;

        #region Propriedades

        /// <summary>
        /// Primary key; Child_Create fills it with a 32-character string, and the rules require it
        /// to be non-blank and at most 32 characters.
        /// </summary>
        public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id"));
        [DataObjectField(true, true)]
        public string Id
        {
            get { return GetProperty(IdProperty); }
            set { SetProperty(IdProperty, value); }
        }

        /// <summary>
        /// Key of the owning evaluation factor; Child_Insert overwrites it with the parent AVF's
        /// Id, and the rules require it to be non-blank and at most 32 characters.
        /// </summary>
        public static readonly PropertyInfo<string> AVFIdProperty = RegisterProperty<string>(new PropertyInfo<string>("AVFId", "Id. fator de avaliação"));
        public string AVFId
        {
            get { return GetProperty(AVFIdProperty); }
            set { SetProperty(AVFIdProperty, value); }
        }

        /// <summary>
        /// The third PropertyInfo argument is the default value, so a new instance starts with this
        /// flag true.
        /// </summary>
        public static readonly PropertyInfo<bool> HideUniqueNoteValueProperty = RegisterProperty<bool>(new PropertyInfo<bool>("HideUniqueNoteValue", "", true));
        public bool HideUniqueNoteValue
        {
            get { return GetProperty(HideUniqueNoteValueProperty); }
            set { SetProperty(HideUniqueNoteValueProperty, value); }
        }

        public static readonly PropertyInfo<string> DescriptionProperty = RegisterProperty<string>(new PropertyInfo<string>("Description", "Descrição"));
        public string Description
        {
            get { return GetProperty(DescriptionProperty); }
            set { SetProperty(DescriptionProperty, value); }
        }

        public static readonly PropertyInfo<int> OrderProperty = RegisterProperty<int>(new PropertyInfo<int>("Order", "Ordem"));
        public int Order
        {
            get { return GetProperty(OrderProperty); }
            set { SetProperty(OrderProperty, value); }
        }

        /// <summary>
        /// Registered as a child relationship, so CSLA saves and validates this list and counts its
        /// changes together with its parent.
        /// </summary>
        public static readonly PropertyInfo<colAVFFRNT> AVFFRNTSProperty = RegisterProperty<colAVFFRNT>(new PropertyInfo<colAVFFRNT>("AVFFRNTS", "Notas", RelationshipTypes.Child));
        public colAVFFRNT AVFFRNTS
        {
            get
            {
                // The list is created on first read when the field is missing or null, so callers
                // never get null; the AddingNew hook makes each note created through the list
                // carry this object's Id.
                if (!(FieldManager.FieldExists(AVFFRNTSProperty)) || (ReadProperty(AVFFRNTSProperty) == null))
                {
                    var tmp = colAVFFRNT.NewcolAVFFRNT();
                    tmp.AddingNew += new AddingNewEventHandler(OnAVFFRNTSAddingNew);
                    LoadProperty(AVFFRNTSProperty, tmp);
                }
                return GetProperty(AVFFRNTSProperty);
            }
            protected set
            {
                // The old list is unhooked before the new one is hooked, so a replaced list no
                // longer stamps new notes with this Id.
                if ((FieldManager.FieldExists(AVFFRNTSProperty)))
                {
                    var oldc = ReadProperty(AVFFRNTSProperty);
                    if (oldc != null)
                    {
                        oldc.AddingNew -= new AddingNewEventHandler(OnAVFFRNTSAddingNew);
                    }
                }
                if (value != null)
                {
                    value.AddingNew += new AddingNewEventHandler(OnAVFFRNTSAddingNew);
                }
                SetProperty(AVFFRNTSProperty, value);
            }
        }

        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
        public int ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }

        #endregion

        #region Construtores

        /// <summary>
        /// Private so instances come from the factory methods or the data portal; the event hooks
        /// are wired here and again in OnDeserialized, because deserialization does not run this
        /// constructor.
        /// </summary>
        private AVFFR()
        { /* require use of factory methods */
            MyInitializeThis();
        }

        #endregion

        #region Copias

        /// <summary>
        /// Exposes the protected CSLA MarkClean, which clears the dirty state without saving
        /// anything.
        /// </summary>
        public void MarkMeClean()
        {
            base.MarkClean();
        }

        /// <summary>
        /// Exposes CSLA MarkNew, so the next save of this object goes through Child_Insert instead
        /// of Child_Update.
        /// </summary>
        public void MarkMeNew()
        {
            base.MarkNew();
        }

        #endregion

        #region Eventos

        /// <summary>
        /// Sets the parent Id on each note the list creates; if the new object is not an AVFFRNT,
        /// the resulting exception is reported through Util.ShowEventHandlerError instead of
        /// propagating.
        /// </summary>
        public void OnAVFFRNTSAddingNew(object sender, AddingNewEventArgs e)
        {
            try
            {
                (e.NewObject as AVFFRNT).AVFFRID = this.Id;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        #endregion

        #region Métodos

        /// <summary>
        /// Id is the identity CSLA uses for this object.
        /// </summary>
        public override object GetIdValue()
        {
            return Id;
        }

        /// <summary>
        /// DataPortal.CreateChild passes AVFId to Child_Create as args[0], which also generates a
        /// fresh Id.
        /// </summary>
        public static AVFFR NewAVFFR(string AVFId)
        {
            return DataPortal.CreateChild<AVFFR>(AVFId);
        }

        public static AVFFR NewAVFFR(AVFFRData data)
        {
            // The Id generated by Child_Create is then replaced by the stored one in
            // InitializeFromData.
            AVFFR obj = DataPortal.CreateChild<AVFFR>(data.AVFId);
            obj.InitializeFromData(data);
            return obj;
        }

        public void InitializeFromData(AVFFRData data)
        {
            // Property checks are bypassed while loading, and the rules run once at the end
            // instead.
            using (BypassPropertyChecks)
            {
                this.Id = data.Id;
                this.AVFId = data.AVFId;
                this.Description = data.Description;
                this.HideUniqueNoteValue = data.HideUniqueNoteValue;
                this.Order = data.Order;
                this.ConcurrencyId = data.ConcurrencyId;
                // Notes are replaced only when the record carries a list; otherwise the current
                // list, or a lazily created empty one, is kept.
                if (data.AVFFRNTS != null)
                {
                    this.AVFFRNTS = colAVFFRNT.NewcolAVFFRNT(data.AVFFRNTS);
                    AVFFRNTS.AddingNew += new AddingNewEventHandler(OnAVFFRNTSAddingNew);
                }
                // MarkOld makes the loaded state count as already stored, so a later save updates
                // rather than inserts.
                this.MarkOld();
                this.MarkAsChild();
            }
            ValidationRules.CheckRules();
        }

        protected void Child_Create(object[] args)
        {
            using (BypassPropertyChecks)
            {
                AVFId = (string)args[0];
                // A GUID string has 36 characters including 4 dashes; removing them leaves 32 hex
                // characters, exactly the limit the Id rule allows.
                this.Id = System.Guid.NewGuid().ToString().Replace("-", "");
            }
            ValidationRules.CheckRules();
        }

        private void Child_Update()
        {
            using (var dalManager = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    // Children are saved first, so notes are written even when this object has no
                    // changes of its own.
                    FieldManager.UpdateChildren(this);
                    if (this.IsSelfDirty)
                    {
                        dalManager.Update_AVFFR(this);
                        // ConcurrencyId is raised only after a write, so an instance holding the
                        // saved state differs from copies that were not saved, which
                        // ObjectUpdatedHandler relies on.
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
                    // args[0] is the parent AVF, whose Id becomes this object's AVFId before the
                    // row is written.
                    AVFId = ((AVF)args[0]).Id;
                    dalManager.Insert_AVFFR(this);
                    this.ConcurrencyId += 1;
                    // Notes are inserted after this row, so rows that refer to this Id through
                    // AVFFRID come after the row they refer to.
                    FieldManager.UpdateChildren(this);
                    dalManager.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// Removes this object's row by Id and commits; its notes are not deleted here.
        /// </summary>
        private void Child_DeleteSelf()
        {
            using (var dalManager = DALManager.GetDAL())
            {
                dalManager.Delete_AVFFR(Id);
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

        #region Regras de Validação

        /// <summary>
        /// Grouping the notes by NT and keeping one note per group yields fewer entries than notes
        /// whenever a value repeats; for example, NT values 1, 2, 2 give 2 groups for 3 notes, and
        /// the rule fails. Lists of zero or one note pass, and an exception while reading the list
        /// leaves it null, which also passes. Ordering by Order does not change the count.
        /// </summary>
        public static bool RegraUnicidadeDeAVFFRNT(object target, RuleArgs e)
        {
            List<AVFFRNT> lst = null;
            try
            {
                lst = ((AVFFR)target).ReadProperty(AVFFRNTSProperty).OrderBy(obj => obj.Order).ToList();
            }
            catch
            { }
            if ((lst != null) && (lst.Count > 1))
            {
                int Count = lst.Count;
                var selectQ = lst.GroupBy(test => test.NT).Select(group => group.First()).ToList();
                if (selectQ.Count < Count)
                {
                    e.Description = "Valor de nota deve ser único.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fails when the notes list is null or empty.
        /// </summary>
        public static bool RegraQtdDeAVFFRNT(object target, RuleArgs e)
        {
            var col = ((AVFFR)target).ReadProperty(AVFFRNTSProperty);
            if ((col == null) || (col.Count == 0))
            {
                e.Description = "Ao menos uma nota deve haver para cada frase de fator de avaliação.";
                return false;
            }
            return true;
        }

        protected override void AddBusinessRules()
        {
            base.AddBusinessRules();

            // Both note rules are tied to AVFFRNTS so ChildChangedHandler can re-run just them;
            // priority 99 makes the uniqueness check run after the default-priority count check.
            ValidationRules.AddRule(RegraUnicidadeDeAVFFRNT, new RuleArgs(AVFFRNTSProperty), priority: 99);
            ValidationRules.AddRule(RegraQtdDeAVFFRNT, new RuleArgs(AVFFRNTSProperty));

            RuleHandler rule = (object o, RuleArgs r) =>
            {
                // A blank or whitespace-only AVFId fails; TrimStart followed by TrimEnd acts as
                // Trim.
                if ((((AVFFR)o).AVFId).TrimStart().TrimEnd().Length == 0)
                {
                    r.Description = "Id. de fator de avaliação não pode ser nulo.";
                    return false;
                }
                return true;
            };
            ValidationRules.AddRule(rule, new RuleArgs(AVFIdProperty));
            // Priority 1 places the 32-character limit after the blank check, which has the
            // default priority 0.
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(AVFIdProperty, 32), priority: 1);

            rule = (object o, RuleArgs r) =>
            {
                if (((AVFFR)o).Id.TrimStart().TrimEnd().Length == 0)
                {
                    r.Description = "Id. não pode ser nulo.";
                    return false;
                }
                return true;
            };
            ValidationRules.AddRule(rule, new RuleArgs(IdProperty));
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(IdProperty, 32), priority: 1);

            rule = (object o, RuleArgs r) =>
            {
                if (((AVFFR)o).Description.TrimStart().TrimEnd().Length == 0)
                {
                    r.Description = "Frase não pode ser nula.";
                    return false;
                }
                return true;
            };
            // Description must not be blank; this overload takes the PropertyInfo directly instead
            // of RuleArgs.
            ValidationRules.AddRule(rule, DescriptionProperty);
        }

        #endregion

        #region Deserialização
        /// <summary>
        /// Deserialization skips the constructor, so the handlers it wires are wired again here.
        /// </summary>
        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
        }

        #endregion

        #region Eventos de objetos

        /// <summary>
        /// Static event shared by every AVFFR in the process; each handler is wrapped by MakeWeak
        /// so the static list does not hold subscribers strongly, and the lambda given to it
        /// removes a wrapper from the list.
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
                    // A handler whose method and original target match an existing wrapper is not
                    // added again, so each instance is subscribed at most once.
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
            remove
            {
                // The stored delegate is the wrapper, not the handler passed in, so removal finds
                // it by comparing the wrapper's method and original target.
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

        /// <summary>
        /// Invocation list of weak wrappers backing ObjectUpdated.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        /// <summary>
        /// Broadcasts an object to every subscribed instance; each handler decides by Id and
        /// ConcurrencyId whether to copy it.
        /// </summary>
        public static void RaiseObjectUpdated(Object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
            {
                ObjectUpdatedHandlers(sender, e);
            }
        }

        private void MyInitializeThis()
        {
            AVFFR.ObjectUpdated += new EventHandler<EventArgs>(ObjectUpdatedHandler);
            ChildChanged += new EventHandler<Csla.Core.ChildChangedEventArgs>(ChildChangedHandler);
        }

        private void ChildChangedHandler(object sender, Csla.Core.ChildChangedEventArgs e)
        {
            try
            {
                AVFFR obj = sender as AVFFR;
                // Acts only on changes from an AVFFR whose notes list is this same list instance
                // and that carry list-change details; adding or deleting an item re-runs the
                // AVFFRNTS rules and raises a change notification for AllErrors.
                if ((obj != null) && (obj.AVFFRNTS == AVFFRNTS) && (e.ListChangedArgs != null))
                {
                    if ((e.ListChangedArgs.ListChangedType == ListChangedType.ItemAdded) || (e.ListChangedArgs.ListChangedType == ListChangedType.ItemDeleted))
                    {
                        ValidationRules.CheckRules(AVFFRNTSProperty);
                        OnPropertyChanged("AllErrors");
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                AVFFR obj = sender as AVFFR;
                // Copies only from a different instance with the same Id whose ConcurrencyId
                // differs from this one's.
                if ((obj != this) && (obj.Id == this.Id) && (obj.ConcurrencyId != this.ConcurrencyId))
                {
                    using (BypassPropertyChecks)
                    {
                        Csla.Core.ISupportUndo me = this;
                        // All edit levels are cancelled before copying and reopened afterwards, so
                        // the copied values become the undo baseline: at edit level 2 there are
                        // two CancelEdit calls, then the copy, then two BeginEdit calls, returning
                        // the object to level 2.
                        var currEditLevel = ((Csla.Core.IUndoableObject)this).EditLevel;
                        while (((Csla.Core.IUndoableObject)this).EditLevel > 0)
                        {
                            me.CancelEdit();
                        }
                        this.AVFId = (string)obj.AVFId;
                        this.Description = (string)obj.Description;
                        this.HideUniqueNoteValue = (bool)obj.HideUniqueNoteValue;
                        this.Order = (int)obj.Order;
                        this.ConcurrencyId = (int)obj.ConcurrencyId;
                        // The notes are cloned so the two objects do not share a list; the clone
                        // is unmarked as child while its edit levels are cancelled, because CSLA
                        // rejects CancelEdit on a child list, and is then marked child again.
                        var bl = obj.AVFFRNTS.Clone();
                        bl.UnmarkAsChild();
                        while (((Csla.Core.IUndoableObject)bl).EditLevel > 0)
                        {
                            bl.CancelEdit();
                        }
                        bl.MarkMeAsChild();
                        // Assigning through the setter moves the AddingNew hook onto the clone.
                        this.AVFFRNTS = bl;
                        MarkOld();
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
    }
}
