/*
 * A CSLA child business object for one stored note row linking a participation, an evaluator and
 * an evaluated person to a factor phrase note, with a local IsSelected flag that decides whether
 * the row is stored at all. NewAVFFRNTUse builds an instance from AVFFRNTUseData by running
 * Child_Create and then InitializeFromData. A parent save later calls Child_Insert or
 * Child_Update, which write through the DAL and raise the local ConcurrencyId. All instances
 * subscribe to one static weak event, and RaiseObjectUpdated broadcasts a saved instance so copies
 * with its Id but a different ConcurrencyId refresh their values from it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

using Csla;
using Csla.Core;
using Csla.Extensions;
using Csla.Rules;
using Csla.Rules.CommonRules;
using Csla.Security;
using Csla.DataPortalClient;
using Csla.Serialization;
using Csla.WeakEvents;

using MineRex;

using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable]
  public class AVFFRNTUse : BusinessBase<AVFFRNTUse>
  {
    /// <summary>
    /// Backing field kept outside CSLA's managed property store and changed only through
    /// IsSelected.
    /// </summary>
    private bool m_IsSelected;

    /// <summary>
    /// Handlers of the event <see cref="ObjectUpdated"/>.
    /// </summary>
    protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

    /// <summary>
    /// A <see cref="EvalSend.AVFFRNTUse">AVFFRNTUse</see> was update
    /// </summary>
    protected static event EventHandler<EventArgs> ObjectUpdated {
      // Wraps the subscriber in a weak handler so the static delegate does not keep instances
      // alive, and the callback given to MakeWeak removes that wrapper from ObjectUpdatedHandlers.
      // A subscriber whose method and target already appear in the list is ignored, so subscribing
      // the same instance twice still gives one call per raise.
      add {
        var handler2 = (value).MakeWeak(eh => ObjectUpdatedHandlers -= eh);
        if(ObjectUpdatedHandlers == null)
          ObjectUpdatedHandlers += handler2;
        else {
          var invocationList = ObjectUpdatedHandlers.GetInvocationList();
          for(var i = 0; i < invocationList.Count(); i++) {
            // Each list entry is a weak wrapper, so its Target is cast to IWeakEventHandler to
            // compare the original method and object.
            var handler = (IWeakEventHandler<EventArgs>)((EventHandler<EventArgs>)invocationList.ElementAt(i)).Target;
            if(handler.TargetHandler == value.Method &&
              handler.OriginalTarget == value.Target)
              return;
          }

          ObjectUpdatedHandlers += handler2;
        }
      }
      // Finds the first weak wrapper whose original method and target match the given handler and
      // removes only that one; a null list or a null handler does nothing.
      remove {
        if(ObjectUpdatedHandlers == null) return;
        if(value != null) {
          // ReSharper disable once UnusedVariable
          var aux = value.Target;
          var invocationList = ObjectUpdatedHandlers.GetInvocationList();
          for(var i = 0; i < invocationList.Count(); i++) {
            var handler2 = (EventHandler<EventArgs>)invocationList.ElementAt(i);
            var handler = (IWeakEventHandler<EventArgs>)handler2.Target;
            if(handler.TargetHandler == value.Method &&
              handler.OriginalTarget == value.Target) {
              ObjectUpdatedHandlers -= handler2;
              return;
            }
          }
        }
      }
    }

    /// <summary>
    /// Calls every registered wrapper with the given sender, and each instance's
    /// ObjectUpdatedHandler decides from Id and ConcurrencyId whether it applies; nothing happens
    /// when no one has subscribed.
    /// </summary>
    public static void RaiseObjectUpdated(object sender, EventArgs e) {
      ObjectUpdatedHandlers?.Invoke(sender, e);
    }


    /// <summary>
    /// Instances are created by the data portal through NewAVFFRNTUse, and each one subscribes to
    /// ObjectUpdated when it is constructed.
    /// </summary>
    private AVFFRNTUse() {
      MyInitializeThis();
    }

    /// <summary>
    /// The AVFFRNT selected by the user.
    /// </summary>
    public bool IsSelected {
      get {
        return m_IsSelected;
      }
      // Only a real change marks the object dirty and raises PropertyChanged. The value decides
      // persistence: Child_Insert writes nothing when it is false, and Child_Update deletes the
      // stored row when it is false.
      set {
        if(m_IsSelected != value) {
          m_IsSelected = value;
          MarkDirty();
          OnPropertyChanged(nameof(IsSelected));
        }
      }
    }

    #region Business Properties

    /// <summary>
    /// Each property is registered with CSLA's field manager under its name plus a Portuguese
    /// friendly name that is used for display and rule messages.
    /// </summary>
    public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id"));

    /// <summary>
    /// Flags Id as the primary key and identity column for data-bound designers.
    /// </summary>
    [DataObjectFieldAttribute(true, true)]
    public string Id {
      get {
        return GetProperty<string>(IdProperty);
      }
      set {
        SetProperty<string>(IdProperty, value);
      }
    }

    public static readonly PropertyInfo<string> ParticipationIdProperty = RegisterProperty<string>(new PropertyInfo<string>("ParticipationId", "Id. Participação"));

    public string ParticipationId {
      get {
        return GetProperty<string>(ParticipationIdProperty);
      }
      set {
        SetProperty<string>(ParticipationIdProperty, value);
      }
    }

    public static readonly PropertyInfo<string> AVFFRNTIdProperty = RegisterProperty<string>(new PropertyInfo<string>("AVFFRNTId", "Id. Nota de avaliação"));

    public string AVFFRNTId {
      get {
        return GetProperty<string>(AVFFRNTIdProperty);
      }
      set {
        SetProperty<string>(AVFFRNTIdProperty, value);
      }
    }

    public static readonly PropertyInfo<string> EvalGroupIdProperty = RegisterProperty<string>(new PropertyInfo<string>("EvalGroupId", "Id. Grupo de Avaliação"));

    public string EvalGroupId {
      get {
        return GetProperty<string>(EvalGroupIdProperty);
      }
      set {
        SetProperty<string>(EvalGroupIdProperty, value);
      }
    }

    public static readonly PropertyInfo<string> AVFIdProperty = RegisterProperty<string>(new PropertyInfo<string>("AVFId", "Id. fator de avaliação"));

    public string AVFId {
      get {
        return GetProperty<string>(AVFIdProperty);
      }
      set {
        SetProperty<string>(AVFIdProperty, value);
      }
    }

    public static readonly PropertyInfo<string> AVFFRIdProperty = RegisterProperty<string>(new PropertyInfo<string>("AVFFRId", "Id. frase de fator de avaliação"));

    public string AVFFRId {
      get {
        return GetProperty<string>(AVFFRIdProperty);
      }
      set {
        SetProperty<string>(AVFFRIdProperty, value);
      }
    }

    public static readonly PropertyInfo<DateTime> EvaluationDateProperty = RegisterProperty<DateTime>(new PropertyInfo<DateTime>("EvaluationDate", "Data da avaliação"));

    public DateTime EvaluationDate {
      get {
        return GetProperty<DateTime>(EvaluationDateProperty);
      }
      set {
        SetProperty<DateTime>(EvaluationDateProperty, value);
      }
    }

    public static readonly PropertyInfo<string> EvaluatorIdProperty = RegisterProperty<string>(new PropertyInfo<string>("EvaluatorId", "Id. avaliador"));

    public string EvaluatorId {
      get {
        return GetProperty<string>(EvaluatorIdProperty);
      }
      set {
        SetProperty<string>(EvaluatorIdProperty, value);
      }
    }

    public static readonly PropertyInfo<string> EvaluatorCodeProperty = RegisterProperty<string>(new PropertyInfo<string>("EvaluatorCode", "Cód. avaliador"));

    public string EvaluatorCode {
      get {
        return GetProperty<string>(EvaluatorCodeProperty);
      }
      set {
        SetProperty<string>(EvaluatorCodeProperty, value);
      }
    }

    /// <summary>
    /// EvaluatorName, EvaluatorComment and EvaluatedName default to an empty string instead of
    /// null, and the other string properties get no default.
    /// </summary>
    public static readonly PropertyInfo<string> EvaluatorNameProperty = RegisterProperty<string>(new PropertyInfo<string>("EvaluatorName", "Nome usuário", string.Empty));

    public string EvaluatorName {
      get {
        return GetProperty<string>(EvaluatorNameProperty);
      }
      set {
        SetProperty<string>(EvaluatorNameProperty, value);
      }
    }

    public static readonly PropertyInfo<string> EvaluatorCommentProperty = RegisterProperty<string>(new PropertyInfo<string>("EvaluatorComment", "Comentário do avaliador", string.Empty));

    public string EvaluatorComment {
      get {
        return GetProperty<string>(EvaluatorCommentProperty);
      }
      set {
        SetProperty<string>(EvaluatorCommentProperty, value);
      }
    }

    public static readonly PropertyInfo<string> EvaluatedIdProperty = RegisterProperty<string>(new PropertyInfo<string>("EvaluatedId", "Id. avaliado"));

    public string EvaluatedId {
      get {
        return GetProperty<string>(EvaluatedIdProperty);
      }
      set {
        SetProperty<string>(EvaluatedIdProperty, value);
      }
    }

    public static readonly PropertyInfo<string> EvaluatedCodeProperty = RegisterProperty<string>(new PropertyInfo<string>("EvaluatedCode", "Cód. avaliado"));

    public string EvaluatedCode {
      get {
        return GetProperty<string>(EvaluatedCodeProperty);
      }
      set {
        SetProperty<string>(EvaluatedCodeProperty, value);
      }
    }

    public static readonly PropertyInfo<string> EvaluatedNameProperty = RegisterProperty<string>(new PropertyInfo<string>("EvaluatedName", "Nome avaliado", string.Empty));

    public string EvaluatedName {
      get {
        return GetProperty<string>(EvaluatedNameProperty);
      }
      set {
        SetProperty<string>(EvaluatedNameProperty, value);
      }
    }

    /// <summary>
    /// NT is nullable, so a missing note stays null rather than becoming zero.
    /// </summary>
    public static readonly PropertyInfo<float?> NTProperty = RegisterProperty<float?>(new PropertyInfo<float?>("NT", "Nota"));

    public float? NT {
      get {
        return GetProperty<float?>(NTProperty);
      }
      set {
        SetProperty<float?>(NTProperty, value);
      }
    }

    public static readonly PropertyInfo<short> OrderProperty = RegisterProperty<short>(new PropertyInfo<short>("Order", "Ordem"));

    public short Order {
      get {
        return GetProperty<short>(OrderProperty);
      }
      set {
        SetProperty<short>(OrderProperty, value);
      }
    }

    /// <summary>
    /// Raised by one locally after each successful insert or update, and compared in
    /// ObjectUpdatedHandler to find copies of the same row that hold other values.
    /// </summary>
    public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
    public int ConcurrencyId {
      get {
        return GetProperty<int>(ConcurrencyIdProperty);
      }
      set {
        SetProperty<int>(ConcurrencyIdProperty, value);
      }
    }
    #endregion

    #region CSLA framework child methods

    /// <summary>
    /// Runs from DataPortal.CreateChild. It assigns a 32-character hexadecimal Id, which is a GUID
    /// string of 36 characters with its 4 hyphens removed. The assignment runs under
    /// BypassPropertyChecks, so no rules or authorization fire during it, and rules are checked
    /// once at the end.
    /// </summary>
    protected void Child_Create(object[] args) {

      using(BypassPropertyChecks) {

        Id = System.Guid.NewGuid().ToString().Replace("-", "");
      }

      ValidationRules.CheckRules();
    }

    /// <summary>
    /// Writes only when this object's own fields changed. A deselected row is deleted by Id, and a
    /// selected one is updated and then has its local ConcurrencyId raised by one after the commit.
    /// Each call opens its own DAL and commits its own transaction.
    /// </summary>
    private void Child_Update() {

      using(var dal = DALManager.GetDAL()) {

        using(BypassPropertyChecks) {
          if(IsSelfDirty) {
            if(!IsSelected) {
              dal.Delete_AVFFRNTUse(Id);
              dal.CommitTransaction();
            } else {
              dal.Update_AVFFRNTUse(this);
              dal.CommitTransaction();
              ConcurrencyId += 1;
            }
          }
        }
      }
    }

    /// <summary>
    /// A new row that is not selected is skipped entirely, so only chosen notes are stored.
    /// Otherwise the row is inserted and committed, and its ConcurrencyId is raised by one.
    /// </summary>
    private void Child_Insert(object[] args) {

      if(!IsSelected)
        return;

      using(var dal = DALManager.GetDAL()) {

        using(BypassPropertyChecks) {

          dal.Insert_AVFFRNTUse(this);
          dal.CommitTransaction();
          ConcurrencyId += 1;
        }
      }
    }

    /// <summary>
    /// Public wrappers let code outside the class set CSLA's new, old or clean state, which the
    /// protected framework methods alone would not allow.
    /// </summary>
    public void MarkMeOld() {
      MarkOld();
    }

    public void MarkMeNew() {
      MarkNew();
    }

    public void MarkMeClean() {
      MarkClean();
    }

    #endregion


    /// <summary>
    /// CreateChild runs Child_Create, which gives the object a fresh Id. InitializeFromData then
    /// overwrites that Id with data.Id, so the returned object keeps the stored identity.
    /// </summary>
    public static AVFFRNTUse NewAVFFRNTUse(AVFFRNTUseData data, bool asNew = false) {
      var obj = DataPortal.CreateChild<AVFFRNTUse>();
      obj.InitializeFromData(data, asNew);

      return obj;
    }

    /// <summary>
    /// Copies every stored field without property checks and then sets the state. With asNew, the
    /// row starts unselected and is marked new but clean, so it is not saved until selected.
    /// Otherwise it is selected and marked old, so a later save goes to Child_Update. Rules run
    /// after the bypass block ends.
    /// </summary>
    public void InitializeFromData(AVFFRNTUseData data, bool asNew) {
      using(BypassPropertyChecks) {
        Id = data.Id;
        ConcurrencyId = data.ConcurrencyId;
        AVFId = data.AVFId;
        AVFFRId = data.AVFFRId;
        AVFFRNTId = data.AVFFRNTId;
        EvalGroupId = data.EvalGroupId;
        EvaluatedId = data.EvaluatedId;
        EvaluatedCode = data.EvaluatedCode;
        EvaluatedName = data.EvaluatedName;
        EvaluationDate = data.EvaluationDate;
        EvaluatorId = data.EvaluatorId;
        EvaluatorCode = data.EvaluatorCode;
        EvaluatorName = data.EvaluatorName;
        EvaluatorComment = data.EvaluatorComment;
        ParticipationId = data.ParticipationId;
        NT = data.NT;
        Order = data.Order;

        if(asNew) {
          IsSelected = false;
          MarkNew();
          // MarkClean has to follow MarkNew because CSLA's MarkNew also flags the object as dirty.
          MarkClean();
        } else {
          IsSelected = true;
          MarkOld();
        }
      }
      ValidationRules.CheckRules();
    }

    /// <summary>
    /// Subscribes a deserialized copy to ObjectUpdated; the duplicate check in the add accessor
    /// stops the same instance from gaining a second handler.
    /// </summary>
    protected override void OnDeserialized(StreamingContext context) {
      base.OnDeserialized(context);

      MyInitializeThis();
    }

    private void MyInitializeThis() {
      ObjectUpdated += ObjectUpdatedHandler;
    }
    /// <summary>
    /// Update this object when a object with the same id and an different ConcurrencyId living in <seealso cref="AVFFRNT:"/>
    /// and update that object.
    /// </summary>
    /// <param name="sender">The object that raise this event..</param>
    /// <param name="e"><see cref="EventArgs"></see></param>
    protected void ObjectUpdatedHandler(object sender, EventArgs e) {
      // Any exception, including one caused by a sender that is not an AVFFRNTUse, goes to
      // Util.ShowEventHandlerError and does not reach the code that raised the event.
      try {
        var obj = sender as AVFFRNTUse;

        // Applies only to another instance with the same Id and a different ConcurrencyId, so the
        // raising instance and copies already at its version are left unchanged.
        if(obj != this && obj.Id == Id && obj.ConcurrencyId != ConcurrencyId && obj.Id == Id) {
          using(BypassPropertyChecks) {

            var aux = (ISupportUndo)this;
            // Edit levels are unwound before copying and rebuilt afterwards so the undo snapshots
            // hold the new values. For example, at EditLevel 2, CancelEdit runs twice, the fields
            // are copied, and BeginEdit then runs twice to return to level 2.
            var myEdiLevel = EditLevel;

            while(EditLevel > 0) {
              aux.CancelEdit();
            }

            // IsSelected is not copied, so the local selection stays as it was.
            EvalGroupId = obj.EvalGroupId;

            AVFId = obj.AVFId;
            AVFFRId = obj.AVFFRId;
            AVFFRNTId = obj.AVFFRNTId;
            ConcurrencyId = obj.ConcurrencyId;
            EvalGroupId = obj.EvalGroupId;
            EvaluatedId = obj.EvaluatedId;
            EvaluatedCode = obj.EvaluatedCode;
            EvaluatedName = obj.EvaluatedName;
            EvaluationDate = obj.EvaluationDate;
            EvaluatorId = obj.EvaluatorId;
            EvaluatorCode = obj.EvaluatorCode;
            EvaluatorName = obj.EvaluatorName;
            EvaluationDate = obj.EvaluationDate;
            EvaluatorComment = obj.EvaluatorComment;
            NT = obj.NT;
            Order = obj.Order;
            ParticipationId = obj.ParticipationId;

            while(myEdiLevel > 0) {
              aux.BeginEdit();
              myEdiLevel -= 1;
            }

            // Flags the refreshed copy as already stored, like the saved instance it was copied
            // from.
            MarkOld();
          }
          ValidationRules.CheckRules();
        }
      }
      catch(Exception ex) {
        Util.ShowEventHandlerError(ex);
      }
    }

    /// <summary>
    /// Id is the identity value that CSLA reads for this object.
    /// </summary>
    public override object GetIdValue() {
      return Id;
    }
  }
}
