using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Csla;
using Csla.Validation;
using Csla.Security;
using BusinessPA.DAL;
using Csla.Extensions;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class EvalGroup : Csla.BusinessBase<EvalGroup>, IEvalGroupMember
  {
    /// <summary>
    /// Static multicast list behind EvalGroupUpdated, shared by every instance. Each entry is a
    /// weak wrapper built in the add accessor, so a subscriber does not stay alive only because it
    /// subscribed.
    /// </summary>
    static private EventHandler<EventArgs> EvalGroupUpdatedHandlers;
    /// <summary>
    /// Static list behind ObjectUpdated. Every EvalGroup instance subscribes here in
    /// MyInitializeThis, so one save can be broadcast to all live copies.
    /// </summary>
    protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

    static public event EventHandler<EventArgs> EvalGroupUpdated
    {
      add
      {
        // MakeWeak is given a callback that removes the wrapper from this list, so the wrapper can
        // drop itself once its target is gone.
        EventHandler<EventArgs> weakHandler = value.MakeWeak((eh) => EvalGroupUpdatedHandlers -= eh);
        if (EvalGroupUpdatedHandlers == null)
        {
          EvalGroupUpdatedHandlers += weakHandler;
        }
        else
        {
          // Duplicate check: if an entry already wraps the same method on the same target object,
          // the new subscription is ignored. The cast assumes every entry was added through this
          // accessor.
          var evalGroupUpdatedHandlers = EvalGroupUpdatedHandlers.GetInvocationList();
          for (int i = 0; i < evalGroupUpdatedHandlers.Count(); i++)
          {
            Csla.WeakEvents.IWeakEventHandler<EventArgs> wxheh = (Csla.WeakEvents.IWeakEventHandler<EventArgs>)evalGroupUpdatedHandlers.ElementAt(i).Target;
            if (wxheh.TargetHandler == value.Method & wxheh.OriginalTarget == value.Target)
              return;
          }
          // Only reached when no existing wrapper matched the method and target.
          EvalGroupUpdatedHandlers += weakHandler;
        }
      }
      remove
      {
        if (EvalGroupUpdatedHandlers == null)
          return;
        // A null handler is ignored. Otherwise only the first wrapper matching both method and
        // original target is removed.
        if (!(value == null))
        {
          object @object = value.Target;
          var evalGroupUpdatedHandlers = EvalGroupUpdatedHandlers.GetInvocationList();
          for (int i = 0; i < evalGroupUpdatedHandlers.Count(); i++)
          {
            var @delegate = (EventHandler<EventArgs>)(evalGroupUpdatedHandlers.ElementAt(i));
            Csla.WeakEvents.IWeakEventHandler<EventArgs> wxheh = (Csla.WeakEvents.IWeakEventHandler<EventArgs>)@delegate.Target;
            if (wxheh.TargetHandler == value.Method & wxheh.OriginalTarget == value.Target)
            {
              EvalGroupUpdatedHandlers -= @delegate;
              return;
            }
          }
        }
      }
    }

    /// <summary>
    /// Invokes the current subscribers synchronously on the caller's thread. The sender is whatever
    /// the caller passes; EvalGroup_Saved passes the instance that was saved.
    /// </summary>
    public static void RaiseEvalGroupUpdated(object oldEvalGroup, EventArgs e)
    {
      if (EvalGroupUpdatedHandlers != null)
        EvalGroupUpdatedHandlers(oldEvalGroup, e);
    }

    protected static event EventHandler<EventArgs> ObjectUpdated
    {
      add
      {
        // Same weak-wrapper and duplicate rules as EvalGroupUpdated. Because of them, an instance
        // that runs MyInitializeThis twice still gets only one callback per broadcast.
        EventHandler<EventArgs> weakHandler = value.MakeWeak((eh) => ObjectUpdatedHandlers -= eh);
        if (ObjectUpdatedHandlers == null)
        {
          ObjectUpdatedHandlers += weakHandler;
        }
        else
        {
          var objectUpdatedHandlers = ObjectUpdatedHandlers.GetInvocationList();
          for (int i = 0; i < objectUpdatedHandlers.Count(); i++)
          {
            Csla.WeakEvents.IWeakEventHandler<EventArgs> wxheh = (Csla.WeakEvents.IWeakEventHandler<EventArgs>)objectUpdatedHandlers.ElementAt(i).Target;
            if (wxheh.TargetHandler == value.Method & wxheh.OriginalTarget == value.Target)
              return;
          }
          ObjectUpdatedHandlers += weakHandler;
        }
      }
      remove
      {
        if (ObjectUpdatedHandlers == null)
          return;
        if (!(value == null))
        {
          object @object = value.Target;
          var objectUpdatedHandlers = ObjectUpdatedHandlers.GetInvocationList();
          for (int i = 0; i < objectUpdatedHandlers.Count(); i++)
          {
            var @delegate = (EventHandler<EventArgs>)(objectUpdatedHandlers.ElementAt(i));
            Csla.WeakEvents.IWeakEventHandler<EventArgs> wxheh = (Csla.WeakEvents.IWeakEventHandler<EventArgs>)@delegate.Target;
            if (wxheh.TargetHandler == value.Method & wxheh.OriginalTarget == value.Target)
            {
              ObjectUpdatedHandlers -= @delegate;
              return;
            }
          }
        }
      }
    }

    /// <summary>
    /// Excluded from undo snapshots and from serialization, so a deserialized copy starts with
    /// IsSelected false.
    /// </summary>
    [NotUndoable, NonSerialized]
    private bool m_IsSelected = false;

    private EvalGroup()
    {
      // Hooks the shared update broadcast and this instance's Saved event; OnDeserialized repeats
      // this so deserialized copies are hooked too.
      MyInitializeThis();
    }

    public bool ParticipationsInitialized
    {
      get
      {
        // Reports whether participations are loaded without reading the Participations getter,
        // which would lazily create or fetch the collection.
        return FieldManager.FieldExists(ParticipationsProperty) && ReadProperty(ParticipationsProperty) != null;
      }
    }

    /// <summary>
    /// Plain field rather than a registered property. It is filled from data and copied by
    /// ObjectUpdatedHandler, but it is not covered by the validation rules.
    /// </summary>
    bool m_HasChildren = false;

    /// <summary>
    /// Indica que o grupo de avaliações foi selecionado a partir do fornecedor de dados. <br />
    /// Consiste em um dado não persistente.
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

    public string MemberTitle
    {
      get
      {
        return Title;
      }
    }

    /// <summary>
    /// Indica que o elemento contém nós filhos. Consiste em um atributo presente nos dados persistidos.
    /// </summary>
    public bool HasChildren
    {
      get { return m_HasChildren; }
      set
      {
        if (m_HasChildren != value)
        {
          m_HasChildren = value;
          OnPropertyChanged("HasChildren");
        }
      }
    }

    /// <summary>
    /// Indica se o grupo de avaliações tem pelo menos um avaliador designado. Consiste em um dado não persistente.
    /// </summary>
    public bool HasEvaluator
    {
      get
      {
        // Reading this goes through the Participations getter, so for an existing group it can
        // trigger a database fetch. It returns true when at least one participation has
        // IsEvaluator set.
        return Participations.Count(o => o.IsEvaluator == true) > 0;
      }
      set
      {
        // The assigned value is not stored. The setter only raises a change notification so
        // bindings re-read the computed getter.
        OnPropertyChanged("HasEvaluator");
      }
    }
    #region " Business Properties "
    #region " Id "
    public static readonly PropertyInfo<string> IdProperty = RegisterProperty(new PropertyInfo<string>("Id", "Id"));

    [System.ComponentModel.DataObjectField(true, true)]
    public string Id
    {
      get { return GetProperty(IdProperty); }
      set { SetProperty(IdProperty, value); }
    }

    #endregion

    #region " ParentGroupId "
    /// <summary>
    /// The default value is string.Empty, so a group with no parent reads as empty rather than
    /// null.
    /// </summary>
    public static readonly PropertyInfo<string> ParentGroupIdProperty = RegisterProperty(new PropertyInfo<string>("ParentGroupId", "", string.Empty));

    public string ParentGroupId
    {
      get { return GetProperty(ParentGroupIdProperty); }
      set { SetProperty(ParentGroupIdProperty, value); }
    }

    #endregion

    #region " EvalId "
    public static readonly PropertyInfo<string> EvalIdProperty = RegisterProperty(new PropertyInfo<string>("EvalId"));

    public string EvalId
    {
      get { return GetProperty(EvalIdProperty); }
      set { SetProperty(EvalIdProperty, value); }
    }

    #endregion

    #region " Title "
    public static readonly PropertyInfo<string> TitleProperty = RegisterProperty(new PropertyInfo<string>("Title", "Título"));

    public string Title
    {
      get { return GetProperty(TitleProperty); }
      set { SetProperty(TitleProperty, value); }
    }

    #endregion

    #region " Description "
    public static readonly PropertyInfo<string> DescriptionProperty = RegisterProperty(new PropertyInfo<string>("Description", "Descrição"));

    public string Description
    {
      get { return GetProperty(DescriptionProperty); }
      set { SetProperty(DescriptionProperty, value); }
    }

    #endregion

    #region " AllowAutoeval "
    /// <summary>
    /// New groups allow self-evaluation by default (true).
    /// </summary>
    public static readonly PropertyInfo<bool> AllowAutoevalProperty = RegisterProperty(new PropertyInfo<bool>("AllowAutoeval", "Permite autoavaliação", true));

    public bool AllowAutoeval
    {
      get { return GetProperty(AllowAutoevalProperty); }
      set { SetProperty(AllowAutoevalProperty, value); }
    }

    #endregion

    #region " ConcurrencyId "
    public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty(new PropertyInfo<int>("ConcurrencyId"));

    public int ConcurrencyId
    {
      get { return GetProperty(ConcurrencyIdProperty); }
      set { SetProperty(ConcurrencyIdProperty, value); }
    }

    #endregion

    #region " DeniedAVFs "
    /// <summary>
    /// Registered as a lazily loaded child, so the field may not exist until DeniedAVFs is first
    /// read.
    /// </summary>
    public static readonly PropertyInfo<colDeniedAVF> DeniedAVFsProperty = RegisterProperty(new PropertyInfo<colDeniedAVF>("DeniedAVFs", "", null, RelationshipTypes.Child | RelationshipTypes.LazyLoad));

    private void InitializeDeniedAVFs()
    {
      // A new group gets an empty collection. An existing one fetches its rows by Id, and both get
      // the AddingNew hook so added items inherit this group's Id.
      if (IsNew)
      {
        var col = colDeniedAVF.NewcolDeniedAVF();
        col.AddingNew += OnDeniedAVFsAddingNew;
        LoadProperty(DeniedAVFsProperty, col);
      }
      else
      {
        var col = colDeniedAVF.GetcolDeniedAVF(Id, true);
        col.AddingNew += OnDeniedAVFsAddingNew;
        LoadProperty(DeniedAVFsProperty, col);
      }
    }

    public colDeniedAVF DeniedAVFs
    {
      get
      {
        // Lazy load: the collection is created or fetched on first read, or again whenever the
        // field was set to null.
        if (!FieldManager.FieldExists(DeniedAVFsProperty) || ReadProperty(DeniedAVFsProperty) == null)
          InitializeDeniedAVFs();
        return GetProperty(DeniedAVFsProperty);
      }
      set
      {
        // The handler is detached from the collection being replaced, so the old collection no
        // longer stamps this group's Id on items added to it.
        if (FieldManager.FieldExists(DeniedAVFsProperty))
        {
          var oldValue = ReadProperty(DeniedAVFsProperty);
          if (oldValue != null)
          {
            oldValue.AddingNew -= OnDeniedAVFsAddingNew;
          }
        }
        SetProperty(DeniedAVFsProperty, value);
        if (value != null)
        {
          value.AddingNew += OnDeniedAVFsAddingNew;
        }
      }
    }

    #endregion

    #region " Participations "
    public static readonly PropertyInfo<colParticipation> ParticipationsProperty = RegisterProperty(new PropertyInfo<colParticipation>("Participations", "Participações", null, RelationshipTypes.Child | RelationshipTypes.LazyLoad));

    public colParticipation Participations
    {
      get
      {
        // Same lazy pattern as DeniedAVFs. The setter below does not attach
        // OnParticipationsAddingNew, so code that assigns a collection must hook it itself, as
        // ObjectUpdatedHandler does.
        if (!FieldManager.FieldExists(ParticipationsProperty) || ReadProperty(ParticipationsProperty) == null)
        {
          if (IsNew)
          {
            var col = colParticipation.NewcolParticipation();
            col.AddingNew += OnParticipationsAddingNew;
            LoadProperty(ParticipationsProperty, col);
          }
          else
          {
            var col = colParticipation.GetcolParticipation(Id);
            col.AddingNew += OnParticipationsAddingNew;
            LoadProperty(ParticipationsProperty, col);
          }
        }
        return GetProperty(ParticipationsProperty);
      }
      set
      {
        SetProperty(ParticipationsProperty, value);
      }
    }

    #endregion

    #endregion

    #region " Factory Methods "
    public static EvalGroup GetEvalGroup(string id)
    {
      return DataPortal.Fetch<EvalGroup>(new SingleCriteria<EvalGroup, string>(id));
    }

    #endregion

    #region " Validation Rules "

    protected override void AddBusinessRules()
    {
      // Id, Title and EvalId are required, and Title and Description are limited to 80 characters.
      ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(IdProperty));
      ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(TitleProperty));
      ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(TitleProperty, 80));
      ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(DescriptionProperty, 80));
      ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(EvalIdProperty));
    }

    #endregion

    #region " Factory Methods "
    public void MarkMeOld()
    {
      // Exposes the protected CSLA state change so outside code can make a new object be treated
      // as existing, with the next save as an update.
      MarkOld();
    }

    public void MarkMeClean()
    {
      MarkClean();
    }

    public override EvalGroup Save()
    {
      // base.Save returns the saved object, which can be a different instance from this one;
      // everything below works on that result.
      var result = base.Save();
      // Certificar-se de que as exibições negadas pelos gestores sejam salvas como novas, considerando que foram excluídas no processo de exclusão do grupo de avaliações.
      if (!result.FieldManager.FieldExists(DeniedAVFsProperty) || result.ReadProperty(DeniedAVFsProperty) == null)
        result.InitializeDeniedAVFs();
      var deniedAVFs = result.ReadProperty(DeniedAVFsProperty);
      if (deniedAVFs != null)
      {
        foreach (var d in deniedAVFs)
        {
          // Selected denied items that already exist are flagged new and clean, so the next save
          // inserts them rather than updating rows.
          if (!d.IsNew && d.IsSelected)
          {
            d.MarkMeNew();
            d.MarkMeClean();
          }
        }
      }
      return result;
    }

    public void InitializeFromData(BusinessPA.DAL.EvalGroupData data, bool asNew = false)
    {
      // Property assignments skip authorization and rule checks here; CheckRules runs once
      // afterwards on the complete state.
      using (BypassPropertyChecks)
      {
        Id = data.Id;
        AllowAutoeval = data.AllowAutoeval;
        EvalId = data.EvalId;
        ParentGroupId = data.ParentGroupId;
        Description = data.Description;
        // HasChildren uses its own setter, so a change raises PropertyChanged even while checks
        // are bypassed.
        HasChildren = data.HasChildren;
        Title = data.Title;
        ConcurrencyId = data.ConcurrencyId;
        // asNew makes the next save insert the data; otherwise the object is treated as an
        // existing, clean row.
        if (asNew)
        {
          MarkNew();
        }
        else
        {
          MarkOld();
        }
      }
      ValidationRules.CheckRules();
    }

    #endregion

    #region " Child Handlers "

    private void OnParticipationsAddingNew(object sender, AddingNewEventArgs e)
    {
      try
      {
        var item = e.NewObject as Participation;
        // New participations added through the collection are stamped with this group's Id so they
        // link to it when saved.
        item.EvalGroupId = Id;
      }
      catch (Exception ex)
      {
        // Exceptions are not rethrown into the collection code; they go to the shared
        // event-handler error display.
        MineRex.Util.ShowEventHandlerError(ex);
      }
    }
    private void OnDeniedAVFsAddingNew(object sender, AddingNewEventArgs e)
    {
      try
      {
        var item = e.NewObject as DeniedAVF;
        // Same stamping for denied items, using ObjectId as the link to the group.
        item.ObjectId = Id;
      }
      catch (Exception ex)
      {
        MineRex.Util.ShowEventHandlerError(ex);
      }
    }
    #endregion


    public override object GetIdValue()
    {
      // The CSLA base uses this as the object's identity value, so two instances with the same Id
      // share an identity.
      return Id;
    }

    protected override void OnDeserialized(StreamingContext context)
    {
      base.OnDeserialized(context);
      MyInitializeThis();
    }

    private void MyInitializeThis()
    {
      ObjectUpdated += new EventHandler<EventArgs>(ObjectUpdatedHandler);
      Saved += new EventHandler<Csla.Core.SavedEventArgs>(EvalGroup_Saved);
    }

    void EvalGroup_Saved(object sender, Csla.Core.SavedEventArgs e)
    {
      // EvalGroupUpdated listeners receive this instance as sender. The object-level broadcast
      // sends e.NewObject, the saved result, so other copies refresh from the persisted state.
      RaiseEvalGroupUpdated(this, null);
      RaiseObjectUpdated(e.NewObject, null);
    }

    public static void RaiseObjectUpdated(object sender, EventArgs e)
    {
      if (ObjectUpdatedHandlers != null) {
        ObjectUpdatedHandlers(sender, e);
      }
    }
    protected void ObjectUpdatedHandler(object sender, EventArgs e)
    {
      try
      {
        EvalGroup evalGroup = sender as EvalGroup;
        // A refresh happens only when the sender is an EvalGroup, is a different instance, has the
        // same Id, and has a different ConcurrencyId. For example, this copy holds ConcurrencyId 3
        // and another copy saves and reaches 4, so this copy refreshes; a copy already at 4 is
        // skipped.
        if(!(((object)evalGroup == (object)this) || (evalGroup.Id != this.Id) || (evalGroup.ConcurrencyId == this.ConcurrencyId)))
        {
          using (BypassPropertyChecks)
          {
            Csla.Core.ISupportUndo undoable = this;
            // The edit depth is recorded, and every open edit is cancelled so the copied values
            // are not overwritten later by undo snapshots.
            int editLevel = ((Csla.Core.IUndoableObject)this).EditLevel;
            while (((Csla.Core.IUndoableObject)this).EditLevel > 0)
            {
              undoable.CancelEdit();
            }
            AllowAutoeval = evalGroup.AllowAutoeval;
            ParentGroupId = evalGroup.ParentGroupId;
            EvalId = evalGroup.EvalId;
            Description = evalGroup.Description;
            Title = evalGroup.Title;
            HasChildren = evalGroup.HasChildren;
            ConcurrencyId = evalGroup.ConcurrencyId;
            if(evalGroup.FieldManager.FieldExists(ParticipationsProperty))
            {
              // The sender's collection is cloned so the two instances do not share child objects.
              var participations = evalGroup.Participations.Clone();
              // CSLA refuses CancelEdit on a list marked as child, so the clone is unmarked while
              // its edit levels are unwound and marked as child again before it is attached.
              participations.UnmarkAsChild();
              while (((Csla.Core.IUndoableObject)participations).EditLevel > 0) {
                participations.CancelEdit();
              }
              participations.MarkMeAsChild();
              Participations = participations;
              // Needed because the Participations setter does not hook AddingNew; the DeniedAVFs
              // setter already does.
              Participations.AddingNew += OnParticipationsAddingNew;
            }
            else if(FieldManager.FieldExists(ParticipationsProperty))
            {
              // The sender never loaded participations, so the local copy is dropped and the next
              // read lazy-loads fresh data.
              Participations = null;
            }
            if(evalGroup.FieldManager.FieldExists(DeniedAVFsProperty))
            {
              var deniedAVFs = evalGroup.DeniedAVFs.Clone();
              deniedAVFs.UnmarkAsChild();
              while (((Csla.Core.IUndoableObject)deniedAVFs).EditLevel > 0) {
                deniedAVFs.CancelEdit();
              }
              deniedAVFs.MarkMeAsChild();
              DeniedAVFs = deniedAVFs;
            }
            else if(FieldManager.FieldExists(DeniedAVFsProperty))
            {
              DeniedAVFs = null;
            }
            // After the copy, this instance matches a saved row, so it is marked old, which in
            // CSLA also marks it clean.
            MarkOld();
            // Re-opens the same number of edit levels that were cancelled. If editLevel was 2, two
            // CancelEdit calls ran above and two BeginEdit calls run here, so bound editors keep
            // their nesting.
            for(int l = 1, loopTo = editLevel; l <= loopTo; l++)
            {
              undoable.BeginEdit();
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

    #region " New "

    /// <summary>
    /// Generates a new instance of this type.
    /// </summary>
    public static EvalGroup NewEvalGroup(string EvalId)
    {
      var result = DataPortal.Create<EvalGroup>(new SingleCriteria<EvalGroup, string>(EvalId));
      // A freshly created group is marked clean so it does not count as dirty before the user
      // edits it; it stays new, so a save inserts it.
      result.MarkClean();
      return result;
    }

    /// <summary>
    /// Generates a new instance of this type.
    /// </summary>
    public static EvalGroup NewEvalGroup(BusinessPA.DAL.EvalGroupData data, bool asNew = false)
    {
      // Creates a group under data.EvalId, then overwrites it with the supplied data, including
      // its Id.
      var result = NewEvalGroup(data.EvalId);
      result.InitializeFromData(data, asNew);
      return result;
    }

    #endregion

    #region " Create "

    /// <summary>
    /// Generates a new instance of this type.
    /// </summary>
    public static EvalGroup NewEvalGroup(EVAL obj)
    {
      // The evaluation's Id becomes the new group's EvalId.
      var result = NewEvalGroup(obj.Id);
      result.MarkClean();
      return result;
    }

    /// <summary>
    /// Deletes a EvalGroup from the database.
    /// </summary>
    public static void DeleteEvalGroup(EvalGroup obj)
    {
      // The whole object is sent as criteria, and DataPortal_Delete passes it to the data layer.
      DataPortal.Delete<EvalGroup>(new SingleCriteria<EvalGroup, EvalGroup>(obj));
    }

    #endregion

    #region " Data Access (CSLA) "
    #region " Create "
    /// <summary>
    /// Create with properties or other values.
    /// </summary>
    /// <param name="criteria"></param>
    [RunLocal()]
    private void DataPortal_Create(object criteria)
    {
      // Runs locally because of RunLocal. The criteria value becomes EvalId, and the Id is a new
      // GUID with hyphens removed, so a 36-character GUID text becomes a 32-character Id.
      var crit = criteria as SingleCriteria<EvalGroup, string>;
      using (BypassPropertyChecks)
      {
        EvalId = crit.Value;
        Id = System.Guid.NewGuid().ToString().Replace("-", "");
      }
      ValidationRules.CheckRules();
    }

    #endregion

    #region " Fetch "

    protected override void DataPortal_Fetch(object criteria)
    {
      BusinessPA.DAL.EvalGroupData data = null;
      using (var dalManager = DALManager.GetDAL())
      {
        var crit = criteria as SingleCriteria<EvalGroup, string>;
        // The transaction is committed before the null check; a missing row then raises an
        // exception whose message includes the requested Id.
        data = dalManager.Fetch_EvalGroup(crit.Value);
        dalManager.CommitTransaction();
        if (data == null)
          throw new Exception("Não foi encontrado o grupo de avaliação com identificação " + crit.Value);
      }
      // Loads with asNew false, so a fetched group is old and clean.
      InitializeFromData(data);
    }

    #endregion

    #region " Delete "

    protected override void DataPortal_DeleteSelf()
    {
      DataPortal_Delete(new SingleCriteria<EvalGroup, EvalGroup>(this));
    }

    protected override void DataPortal_Delete(object criteria)
    {
      using (var dalManager = DALManager.GetDAL())
      {
        var crit = criteria as SingleCriteria<EvalGroup, EvalGroup>;
        dalManager.Delete_EvalGroup(crit.Value);
        dalManager.CommitTransaction();
      }
    }

    #endregion

    #region " Insert "
    protected override void DataPortal_Insert()
    {
      using (var dalManager = DALManager.GetDAL())
      {
        using (BypassPropertyChecks)
        {
          // The in-memory ConcurrencyId is raised after the write, so this copy differs from stale
          // copies when ObjectUpdatedHandler compares values. Child collections are saved through
          // the same data-access manager before the single commit.
          dalManager.Insert_EvalGroup(this);
          ConcurrencyId += 1;
          FieldManager.UpdateChildren(this);
          dalManager.CommitTransaction();
        }
      }
    }
    #endregion

    #region " Update "
    protected override void DataPortal_Update()
    {
      using (var dalManager = DALManager.GetDAL())
      {
        using (BypassPropertyChecks)
        {
          // The group row is written, and its ConcurrencyId raised, only when its own fields
          // changed; child collections are always passed to UpdateChildren.
          if (IsSelfDirty)
          {
            dalManager.Update_EvalGroup(this);
            ConcurrencyId += 1;
          }
          FieldManager.UpdateChildren(this);
          dalManager.CommitTransaction();
        }
      }
    }
    #endregion 
    #endregion
  }
}
