/*
 * Defines an editable business object with string Id and SCHAId keys, a Formula with Scope,
 * Verified and FB fields, and a lazily loaded child collection of RefAVF items. Factories create
 * instances through the data portal, which assigns a fresh Id, or fill them from a DAL data
 * record. Insert, update and delete go through a DAL manager, and each insert or update bumps
 * ConcurrencyId. A static weak event relays each saved copy to every other live instance, so
 * instances with the same Id and an older ConcurrencyId reload its values.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Csla;
using Csla.Core;
using Csla.Data;
using Csla.Validation;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable]
  public class DISCAVFEX : BusinessBase<DISCAVFEX>
  {
    /// <summary>
    /// Backing delegate for the static ObjectUpdated event, shared by every instance in the
    /// process; it holds only weak wrappers built in the event's add accessor.
    /// </summary>
    protected static EventHandler<System.EventArgs> ObjectUpdatedHandlers;

    public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id"));
    [DataObjectField(true, true)]
    public string Id
    {
      get { return GetProperty(IdProperty); }
      set { SetProperty(IdProperty, value); }
    }
    public static readonly PropertyInfo<string> SCHAIdProperty = RegisterProperty<string>(new PropertyInfo<string>("SCHAId", "Id. Esquema"));
    public string SCHAId
    {
      get { return GetProperty(SCHAIdProperty); }
      set { SetProperty(SCHAIdProperty, value); }
    }
    [Csla.NotUndoableAttribute]
    private SCHA m_Schema = null;
    public SCHA Schema
    {
      get
      {
        return m_Schema;
      }
      set 
      {
        if (!object.ReferenceEquals(m_Schema, value))
        {
          m_Schema = value;
        }
      }
    }

    /// <summary>
    /// Plain field, not a registered property: it is not tracked for dirtiness or undo, and it
    /// returns to false after serialization.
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

    public static readonly PropertyInfo<FeedbackScope> ScopeProperty = RegisterProperty<FeedbackScope>(new PropertyInfo<FeedbackScope>("Scope", "Escopo", (FeedbackScope)0));
    public FeedbackScope Scope
    {
      get { return GetProperty(ScopeProperty); }
      set
      { 
        // Any scope change clears Verified, so RkVerified fails until the formula is verified
        // again; setting Verified must therefore come after Scope.
        SetProperty(ScopeProperty, value);
        this.Verified = false;
      }
    }

    public static readonly PropertyInfo<string> DescriptionProperty = RegisterProperty<string>(new PropertyInfo<string>("Description", "Descrição"));
    public string Description
    {
      get { return GetProperty(DescriptionProperty); }
      set { SetProperty(DescriptionProperty, value); }
    }

    public static readonly PropertyInfo<string> FormulaProperty = RegisterProperty<string>(new PropertyInfo<string>("Formula", "Fórmula"));
    public string Formula
    {
      get { return GetProperty(FormulaProperty); }
      set { SetProperty(FormulaProperty, value); }
    }
    public static readonly PropertyInfo<Boolean> VerifiedProperty = RegisterProperty<Boolean>(new PropertyInfo<Boolean>("Verified", "Verificada", false));
    public Boolean Verified
    {
      get { return GetProperty(VerifiedProperty); }
      set { SetProperty(VerifiedProperty, value); }
    }

    public static readonly PropertyInfo<string> FBProperty = RegisterProperty<string>(new PropertyInfo<string>("FB", "Feedback"));
    public string FB
    {
      get { return GetProperty(FBProperty); }
      set { SetProperty(FBProperty, value); }
    }

    public static readonly PropertyInfo<string> FormulaErrorsProperty = RegisterProperty<string>(new PropertyInfo<string>("FormulaErrors", "Erros na fórmula", string.Empty));
    public string FormulaErrors
    {
      get { return GetProperty(FormulaErrorsProperty); }
      set { SetProperty(FormulaErrorsProperty, value); }
    }
    public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
    public int ConcurrencyId
    {
      get { return GetProperty(ConcurrencyIdProperty); }
      set { SetProperty(ConcurrencyIdProperty, value); }
    }

    /// <summary>
    /// Maintains metadata about <see cref="RefAVFs"/> property.
    /// </summary>
    public static readonly PropertyInfo<colRefAVF> RefAVFsIdProperty = RegisterProperty<colRefAVF>(new PropertyInfo<colRefAVF>("RefAVFs", "", null, RelationshipTypes.LazyLoad|RelationshipTypes.Child));
    /// <summary>
    /// Gets the RefAVFs ("RefAVFs").
    /// </summary>
    /// <value>The RefAVFs.</value>
    public colRefAVF RefAVFs
    {
      get
      {
        // A null check as well as an existence check, so a property explicitly loaded with null is
        // also loaded again.
        if (!(FieldManager.FieldExists(RefAVFsIdProperty)) || (ReadProperty(RefAVFsIdProperty) == null))
        {
          // lazy load child.
          if (this.IsNew)
          {

            // A new object has nothing stored yet, so it gets an empty collection instead of a DAL
            // fetch by Id.
            colRefAVF child = colRefAVF.NewcolRefAVF();
            child.AddingNew += this.OnRefAVFAddingNew;
            LoadProperty(RefAVFsIdProperty, child);
          }
          else
          {

            colRefAVF child = colRefAVF.GetcolRefAVF(Id);
            child.AddingNew += this. OnRefAVFAddingNew;
            LoadProperty(RefAVFsIdProperty, child);
          }
        }
        return GetProperty(RefAVFsIdProperty);
      }
      set
      {
        SetProperty(RefAVFsIdProperty, value);
        // Hooks the assigned collection too, so rows added later also receive this object's Id.
        value.AddingNew += this.OnRefAVFAddingNew;
      }
    }
    /// <summary>
    /// Stamps each new RefAVF with this object's Id, so added rows point to their parent before
    /// they are saved.
    /// </summary>
    public void OnRefAVFAddingNew(object sender, AddingNewEventArgs e)
    {
      try
      {
        (e.NewObject as RefAVF).DiscAVFEXId = this.Id;
      }
      catch(Exception ex)
      {
        MineRex.Util.ShowEventHandlerError(ex);
      }
    }



    #region Business Rules

    /// <summary>
    /// Each rule is bound to one property and reports a single broken-rule description when it
    /// returns false.
    /// </summary>
    protected override void AddBusinessRules()
    {
      //trecho da validação que trata sobre haver ou não tag de erro na string da fórmula
      ValidationRules.AddRule(RkFormulaThrowError,new RuleArgs(FormulaErrorsProperty));

      //trecho da validação que trata sobre ter ou não escopo setado pelo usuario
      ValidationRules.AddRule(RkScope, new RuleArgs(ScopeProperty));

      ValidationRules.AddRule(RkFormula, new RuleArgs(FormulaProperty));

      ValidationRules.AddRule(RkVerified, new RuleArgs(VerifiedProperty));

      ValidationRules.AddRule(RkFeedback, new RuleArgs(FBProperty));

      ValidationRules.AddRule(RkDISCAVFEXId, new RuleArgs(IdProperty));

      ValidationRules.AddRule(RkSCHAId, new RuleArgs(SCHAIdProperty));
    }
    static bool RkFormulaThrowError(object target, Csla.Validation.RuleArgs e)
    {
      // Null, empty or whitespace-only FormulaErrors pass; any other text breaks the rule.
      if (((DISCAVFEX)target).FormulaErrors!=null && ((DISCAVFEX)target).FormulaErrors.Trim().Length > 0)
      {
        e.Description = "Há erros na fórmula.";
        return false;
      }
      return true;
    }
    static bool RkScope(object target, Csla.Validation.RuleArgs e)
    {
      if (((DISCAVFEX)target).Scope == FeedbackScope.Empty)
      {
        e.Description = "Faltando informar o escopo da fórmula.";
        return false;
      }
      return true;
    }

    static bool RkFormula(object target, Csla.Validation.RuleArgs e)
    {

      if (((DISCAVFEX)target).Formula == null || ((DISCAVFEX)target).Formula.Trim().Length == 0)
      {
        e.Description = "Faltando informar a fórmula.";
        return false;
      }
      return true;
    }

    static bool RkVerified(object target, Csla.Validation.RuleArgs e)
    {
      // Fails whenever Verified is false, which includes every scope change made after
      // verification.
      if (!((DISCAVFEX)target).Verified)
      {
        e.Description = "Fórmula não verificada.";
        return false;
      }
      return true;
    }
    static bool RkFeedback(object target, Csla.Validation.RuleArgs e)
    {
      if (((DISCAVFEX)target).FB == null || ((DISCAVFEX)target).FB.Trim().Length == 0)
      {
        e.Description = "Faltando informar a orientação.";
        return false;
      }
      return true;
    }
    static bool RkDISCAVFEXId(object target, Csla.Validation.RuleArgs e)
    {
      var idvalue= ((DISCAVFEX)target).Id;
      if (idvalue == null || idvalue.Trim().Length == 0)
      {
        e.Description = "Faltando identificador do objeto.";
        return false;
      }

      return true;
    }
    static bool RkSCHAId(object target, Csla.Validation.RuleArgs e)
    {
      var idvalue = ((DISCAVFEX)target).SCHAId;
      if (idvalue == null || idvalue.Trim().Length == 0)
      {
        e.Description = "Faltando identificador do esquema.";
        return false;
      }

      return true;
    }

    #endregion

    /// <summary>
    /// Expects obj.Schema to be non-null and the current identity to be MyIdentity; otherwise the
    /// cast throws before anything is deleted.
    /// </summary>
    public static void DeleteDISCAVFEX(DISCAVFEX obj)
    {
      //deleção precisa gravar as alterações no esquema
      obj.Schema = SCHA.NewSCHA(obj.Schema.GetBasicData(), false);
      // Stamps the replacement Schema with the current time and user, so the deletion is recorded
      // as an edit of the schema.
      obj.Schema.LastEditionDate = System.DateTime.Now;
      obj.Schema.LastEditor = ((MyIdentity)Csla.ApplicationContext.User.Identity).User.Name;
      obj.Schema.LastEditorCode = ((MyIdentity)Csla.ApplicationContext.User.Identity).User.CustomerCode;

      // The criteria wrap the whole object, and DataPortal_Delete hands that object to the DAL.
      DataPortal.Delete(new Csla.SingleCriteria<DISCAVFEX, DISCAVFEX>(obj));
    }

    /// <summary>
    /// Goes through DataPortal_Create, so the result already has a generated Id and the given
    /// SCHAId, and its rules have been checked.
    /// </summary>
    private static DISCAVFEX NewDISCAVFEX(string SchaId)
    {
        return DataPortal.Create<DISCAVFEX>(new Csla.SingleCriteria<DISCAVFEX, string>(SchaId));
    }
    public static DISCAVFEX NewDISCAVFEX(SCHA sch)
    {
      var xx = NewDISCAVFEX(sch.Id);
      xx.Schema = sch;
      return xx;
    }
    public static DISCAVFEX NewDISCAVFEX(DAL.DISCAVFEXData data)
    {
        var xx = NewDISCAVFEX(data.SCHAId);
        // Overwrites the generated Id with data.Id and marks the object old.
        xx.InitializeFromData(data);
        return xx;
    }
    public void InitializeFromData(DAL.DISCAVFEXData data)
    {
      using (BypassPropertyChecks)
      {
        // Property checks are bypassed, so these assignments skip authorization checks; rules are
        // checked once at the end instead.
        Id = data.Id;
        Description = data.Description;
        FB = data.FB;
        Formula = data.Formula;
        SCHAId = data.SCHAId;
        // Scope is set before Verified because the Scope setter clears Verified; the reverse order
        // would always leave the object unverified.
        Scope = data.Scope;
        Verified = data.Verified;
        ConcurrencyId = data.ConcurrencyId;
        // When data has no RefAVFs, the property stays unloaded and is later fetched by Id,
        // because the object is no longer new.
        if (data.RefAVFs != null)
        {
          RefAVFs = colRefAVF.NewcolRefAVF(data.RefAVFs);
        }

        // Marks the object old and clean, so a later save runs DataPortal_Update instead of an
        // insert.
        this.MarkOld();
      }

      ValidationRules.CheckRules();
    }

    private DISCAVFEX()
    {
      MyInitializeThis();
    }

    protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
    {
      base.OnDeserialized(context);
      // Deserialization does not run the constructor, so both subscriptions are made again here.
      MyInitializeThis();
    }

    public void MarkMeClean()
    {
      MarkClean();
    }

    public void MarkMeNew()
    {
      MarkNew();
    }

    private void MyInitializeThis()
    {
      ObjectUpdated += ObjectUpdatedHandler;
      this.Saved += new EventHandler<Csla.Core.SavedEventArgs>(DISCAVFEX_Saved);
    }

    protected static event EventHandler<System.EventArgs> ObjectUpdated
    {
      add
      {
        // Wraps the handler weakly, so the static list does not keep subscribing instances alive;
        // the callback removes the wrapper once its target is collected.
        EventHandler<System.EventArgs> evh = Csla.Extensions.EventHandlerUtils.MakeWeak(value, eh => ObjectUpdatedHandlers -= eh);
        if (ObjectUpdatedHandlers == null)
        {
          ObjectUpdatedHandlers += evh;
        }
        else
        {
          // Skips registration when a wrapper already points to the same method and target, so an
          // instance that subscribes twice is still called once.
          var list = ObjectUpdatedHandlers.GetInvocationList();
          var registered = (list.Count() > 0);
          if (registered)
          {
            for (int i = 0; i < list.Count(); i++)
            {
              var item = (Csla.WeakEvents.IWeakEventHandler<System.EventArgs>)((EventHandler<System.EventArgs>)list.ElementAt(i)).Target;
              if ((item.TargetHandler == value.Method) && (item.OriginalTarget == value.Target))
                return;
            }
          }
          ObjectUpdatedHandlers += evh;
        }
      }
      remove
      {
        if (ObjectUpdatedHandlers == null)
          return;
        if (value == null)
          return;
        // Finds the wrapper whose method and original target match, and removes only that one
        // entry.
        var list = ObjectUpdatedHandlers.GetInvocationList();
        var registered = (list.Count() > 0);
        if (registered)
        {
          for (int i = 0; i < list.Count(); i++)
          {
            var item = (Csla.WeakEvents.IWeakEventHandler<System.EventArgs>)((EventHandler<System.EventArgs>)list.ElementAt(i)).Target;
            if ((item.TargetHandler == value.Method) && (item.OriginalTarget == value.Target))
            {
              ObjectUpdatedHandlers -= ((EventHandler<System.EventArgs>)list.ElementAt(i));
              return;
            }
          }
        }
      }
    }

    public static void RaiseObjectUpdated(object sender, System.EventArgs e)
    {
      if (ObjectUpdatedHandlers != null)
      {
        ObjectUpdatedHandlers(sender, e);
      }
    }
    protected void ObjectUpdatedHandler(object sender, System.EventArgs e)
    {
      try
      {
        DISCAVFEX obj = sender as DISCAVFEX;        
        // Reacts only to another instance with the same Id and a different ConcurrencyId; this
        // also ignores the sender itself and copies already in sync.
        if ((sender != this) && (obj.Id == this.Id) && (obj.ConcurrencyId != this.ConcurrencyId))
        {
          using (BypassPropertyChecks)
          {        
            
            ISupportUndo p = this;
            // Records the undo depth and unwinds it fully, so the reloaded values are not rolled
            // back by a later CancelEdit. For example, at depth 2 it cancels twice, copies, then
            // calls BeginEdit twice.
            int ed = ((IUndoableObject)this).EditLevel;
            while (((IUndoableObject)this).EditLevel > 0) 
            {
              p.CancelEdit();
            }

            Formula = obj.Formula;
            Description = obj.Description;
            SCHAId = obj.SCHAId;
            Schema = obj.Schema;
            Scope = obj.Scope;
            Verified = obj.Verified;
            FB = obj.FB;
            ConcurrencyId = obj.ConcurrencyId;
            // Clones the sender's children, clears the clone's undo levels and marks it as a child
            // again, so this instance does not share the sender's collection.
            colRefAVF clcol = obj.RefAVFs.Clone();                                                

            clcol.UnmarkAsChild();
            while (((IUndoableObject)clcol).EditLevel > 0)
            {
              clcol.CancelEdit();
            }

            clcol.MarkMeAsChild();

            RefAVFs=clcol;
           
            // The copied state matches what is stored, so the object is marked old and clean.
            this.MarkOld();                        

            while (ed > 0)
            {
              p.BeginEdit();
              ed -= 1;
            }            
          }
          ValidationRules.CheckRules();
        }
      }
      catch (Exception ex)
      {
        MineRex.Util.ShowEventHandlerError(ex);
      }
    }
    
    /// <summary>
    /// CSLA uses this as the object's identity value.
    /// </summary>
    public override object GetIdValue()
    {
      return Id;
    }
    



    /// <summary>
    /// RunLocal keeps creation on the calling side, with no round trip to a remote portal.
    /// </summary>
    [RunLocal]
    protected void DataPortal_Create(object criteria)
    {
      var Crit = criteria as Csla.SingleCriteria<DISCAVFEX,string>;

      using (BypassPropertyChecks)
      {
         SCHAId = Crit.Value;
         // A new GUID without dashes gives a 32-character hex Id.
         Id = System.Guid.NewGuid().ToString().Replace("-", "");
      }
      ValidationRules.CheckRules();
    }

    /// <summary>
    /// e.NewObject is the copy returned by the save; it gets this Schema reference, and the event
    /// then refreshes other live instances with the same Id.
    /// </summary>
    private void DISCAVFEX_Saved(object sender, Csla.Core.SavedEventArgs e)
    {
      (e.NewObject as DISCAVFEX).Schema = this.Schema;
      RaiseObjectUpdated(e.NewObject as DISCAVFEX, null);
    }    
    
    protected override void DataPortal_Insert()
    {
      using (var dalManager = DALManager.GetDAL())
      {
        using(BypassPropertyChecks)
        {          
          dalManager.Insert_DISCAVFEX(this);
          // The counter is raised only after the DAL call returns, so a failed insert leaves it
          // unchanged; children are saved before the commit.
          ConcurrencyId += 1;
          FieldManager.UpdateChildren(this);
          dalManager.CommitTransaction();
        }
      }
    }

    protected override void DataPortal_Update()
    {
      using (var dalManager = DALManager.GetDAL())
      {        
        using (BypassPropertyChecks)
        {          
          // The object's own row is written, and ConcurrencyId raised, only when its own fields
          // changed; children are always updated.
          if (IsSelfDirty)
          {
            dalManager.Update_DISCAVFEX(this);            
            ConcurrencyId += 1;
          }
          FieldManager.UpdateChildren(this);
          dalManager.CommitTransaction();
        }
      }
      
    }


    protected override void DataPortal_DeleteSelf()
    {
      // Reuses the criteria-based delete with this instance as the criteria value.
      DataPortal_Delete(new Csla.SingleCriteria<DISCAVFEX, DISCAVFEX>(this));
    }

    protected override void DataPortal_Delete(object criteria)
    {
      using (var dalManager = DALManager.GetDAL())
      {
        Csla.SingleCriteria<DISCAVFEX, DISCAVFEX> crit = criteria as Csla.SingleCriteria<DISCAVFEX, DISCAVFEX>;
        dalManager.Delete_DISCAVFEX(crit.Value);
        dalManager.CommitTransaction();
      }
    }


  }
}
