/*
 * Holds two settings, an e-mail model text and a training-video tip flag, read by GetSettings from
 * the record Fetch_Settings returns. When no record exists, the object keeps its registered
 * defaults and is marked new, so its first save inserts; otherwise it loads as old and saves
 * update. After each save a static, weakly held ObjectUpdated event is raised, and every other
 * subscribed Settings instance copies the saved values into itself. Undo edit levels are unwound
 * before that copy and restored after it.
 */
using System;
using System.Linq;
using Csla;
using Csla.Core;
using Csla.Data;
using Csla.Validation;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
  [Serializable()]
  public class Settings : BusinessBase<Settings>
  {                  
    /// <summary>
    /// Static delegate shared by all Settings instances, holding only the weak wrappers built in
    /// the ObjectUpdated add accessor.
    /// </summary>
    protected static EventHandler<System.EventArgs> ObjectUpdatedHandlers;

    public static readonly PropertyInfo<string> EmailRegModelProperty = RegisterProperty<string>(new PropertyInfo<string>("EmailRegModel", "Modelo de e-mail", string.Empty));

    public string EmailRegModel
    {
      get { return GetProperty(EmailRegModelProperty); }
      set { SetProperty(EmailRegModelProperty, value); }
    }

    public static readonly PropertyInfo<bool> DontShowTrainningVideoTipProperty = RegisterProperty<bool>(new PropertyInfo<bool>("DontShowTrainningVideoTip", "", false));

    public bool DontShowTrainningVideoTip
    {
      get { return GetProperty(DontShowTrainningVideoTipProperty); }
      set { SetProperty(DontShowTrainningVideoTipProperty, value); }
    }

    #region Object Updated Events



    public static Settings GetSettings()
    {
      // The null criteria is ignored by DataPortal_Fetch, since Fetch_Settings takes no key.
      return DataPortal.Fetch<Settings>(null);
    }

    private void Settings_Saved(object sender, Csla.Core.SavedEventArgs e)
    {
      Settings.RaiseObjectUpdated(e.NewObject as Settings, null);
    }
    #endregion

    public static Settings NewSettings()
    {
      return DataPortal.Create<Settings>();
    }


    #region Private Methods

    protected override void DataPortal_Create()
    {
      base.DataPortal_Create();
    }

    /// <summary>
    /// Assigns through the normal setters, so property rules run. MarkOld and MarkClean then leave
    /// an unchanged stored object whose next save goes to DataPortal_Update.
    /// </summary>
    private void InitializeFromData(DAL.SettingsData data)
    {
      EmailRegModel = data.EmailRegModel;
      DontShowTrainningVideoTip = data.DontShowTrainningVideoTip;
      this.MarkOld();
      this.MarkClean();



    }
    protected override void DataPortal_Fetch(object criteria)
    {
      using (var dalManager = DALManager.GetDAL())
      {
        DAL.SettingsData data = dalManager.Fetch_Settings();

        if (data != null)
        {
          this.InitializeFromData(data);
        }
        else
        {
          //No settings found, then uses the default value
          this.MarkNew(); //uses the default EmailReg initial value to new object
          this.MarkClean();
        }


        dalManager.CommitTransaction();

      }
    }
    protected override void DataPortal_Insert()
    {
      using (var dalManager = DALManager.GetDAL())
      {
        // No key is passed; the whole settings record is written and the transaction committed at
        // once.
        dalManager.Insert_Settings(this);
        dalManager.CommitTransaction();
      }
    }

    protected override void DataPortal_Update()
    {
      using (var dalManager = DALManager.GetDAL())
      {
        dalManager.Update_Settings(this);
        dalManager.CommitTransaction();

      }
    }


    #endregion

    protected void ObjectUpdatedHandler(object sender, System.EventArgs e)
    {
      try
      {
        Settings obj = sender as Settings;
        // With no Id or version to compare, a save from any other Settings instance triggers the
        // refresh. Edit levels are cancelled, both values copied and the same number of levels
        // reopened, which discards uncommitted edits.
        if (sender != this)
        {
          using (BypassPropertyChecks)
          {
            ISupportUndo p = this;
            int ed = ((IUndoableObject)this).EditLevel;
            while (((IUndoableObject)this).EditLevel > 0)
            {
              p.CancelEdit();
            }

            this.EmailRegModel = obj.EmailRegModel;
            DontShowTrainningVideoTip = obj.DontShowTrainningVideoTip;            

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


    protected static event EventHandler<System.EventArgs> ObjectUpdated
    {
      add
      {
        EventHandler<System.EventArgs> evh = Csla.Extensions.EventHandlerUtils.MakeWeak(value, eh => ObjectUpdatedHandlers -= eh);
        if (ObjectUpdatedHandlers == null)
        {
          ObjectUpdatedHandlers += evh;
        }
        else
        {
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

    private Settings()
    {
      /* Require use of factory methods */

      MyInitializeThis();


    }
    protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
    {
      base.OnDeserialized(context);
      MyInitializeThis();

    }

    /// <summary>
    /// Called from the constructor and from OnDeserialized, so serialized copies also listen for
    /// ObjectUpdated and Saved.
    /// </summary>
    private void MyInitializeThis()
    {      
      ObjectUpdated += ObjectUpdatedHandler;
      this.Saved += new EventHandler<Csla.Core.SavedEventArgs>(Settings_Saved);
    }

    public override object GetIdValue()
    {
      // No identity value is supplied; the refresh tells instances apart only by reference.
      return null;
    }
  }
}
