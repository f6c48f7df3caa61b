/*
 * Represents a CSLA child record tying an AVF id to an owner object, either an EvalGroup or an
 * EVAL, persisted as a denied entry. It repeats the static, MakeWeak-wrapped ObjectUpdated
 * registration used by CompanyInfo, but this class never raises the event itself. NewDeniedAVF
 * goes through CreateChild into Child_Create, which sets the AVF id, the flag and a fresh Id; the
 * data overload then overwrites the object through InitializeFromData. On save, Child_Insert or
 * Child_Update take the owner from args[0], derive ObjectId and EvalGroupDenied from it, and let
 * IsSelected decide whether a row is written, updated or deleted.
 */
using System;
using System.Linq;
using Csla;
using Csla.Validation;
using Csla.Core;
using Csla.Data;
using Csla.Serialization;
using Csla.Extensions;
using Csla.WeakEvents;
using BusinessPA.DAL;
using System.Data.Common;
using MineRex;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Runtime.Serialization;
using System.Windows.Controls;

namespace BusinessPA.BusObjects
{
    [Serializable]
    public class DeniedAVF : BusinessBase<DeniedAVF>
    {
        /// <summary>
        /// Follows the same registration rules as CompanyInfo.ObjectUpdated but keeps its own list:
        /// each subscriber is wrapped by MakeWeak, and a handler with the same method and target is
        /// registered only once.
        /// </summary>
        protected static new event EventHandler<EventArgs> ObjectUpdated
        {
            add
            {
                #region Referece50344ceb1ee04142191c40c12a28c00b
                var _weakeh = value.MakeWeak<EventArgs>(eh => ObjectUpdatedHandlers -= eh);
                if (ObjectUpdatedHandlers == null)
                {
                    ObjectUpdatedHandlers += _weakeh;
                }
                else
                {
                    var invs = ObjectUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < invs.Count(); i++)
                    {
                        var weh = (IWeakEventHandler<EventArgs>)((EventHandler<EventArgs>)invs.ElementAt(i)).Target;
                        if (weh.TargetHandler == value.Method && weh.OriginalTarget == value.Target)
                            return;
                    }
                    ObjectUpdatedHandlers += _weakeh;
                }
                #endregion
            }
            // Removes the first wrapper whose method and target match the handler; a null handler
            // or an empty list is a no-op.
            remove
            {
                if (ObjectUpdatedHandlers != null)
                {
                    if (value != null)
                    {
                        var target = value.Target;

                        var invs = ObjectUpdatedHandlers.GetInvocationList();
                        for (int i = 0; i < invs.Count(); i++)
                        {
                            var del = (EventHandler<EventArgs>)invs.ElementAt(i);
                            var weh = (IWeakEventHandler<EventArgs>)del.Target;
                            if (weh.TargetHandler == value.Method && weh.OriginalTarget == value.Target)
                            {
                                ObjectUpdatedHandlers -= del;
                                return;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Static list shared by every DeniedAVF; nothing here subscribes to Saved, so the event
        /// fires only when RaiseObjectUpdated is called from outside.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers(sender, e);
        }


        /// <summary>
        /// A plain auto-property, not a registered CSLA property. True means ObjectId names an
        /// EvalGroup and false an EVAL, as Child_Insert and Child_Update set it.
        /// </summary>
        public bool EvalGroupDenied { get; set; }


        /// <summary>
        /// The setters of Id, AVFId, ObjectId, AVFDescription and AVFMeaning use LoadProperty, so
        /// assigning them runs no rules or authorization and marks nothing dirty; only IsSelected
        /// and ConcurrencyId go through SetProperty.
        /// </summary>
        public static readonly PropertyInfo<String> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id", ""));
        /// <summary>
        /// Describes Id to data-bound components as the primary key and an identity column.
        /// </summary>
        [DataObjectField(true, true)]
        public string Id
        {
            get { return GetProperty(IdProperty); }
            set { LoadProperty(IdProperty, value); }
        }


        public static readonly PropertyInfo<string> AVFIdProperty = RegisterProperty<string>(new PropertyInfo<string>("AVFId", "Id. Fator", ""));
        public string AVFId
        {
            get { return GetProperty(AVFIdProperty); }
            set { LoadProperty(AVFIdProperty, value); }
        }


        public static readonly PropertyInfo<string> ObjectIdProperty = RegisterProperty<string>(new PropertyInfo<string>("ObjectId", "", ""));
        public string ObjectId
        {
            get { return GetProperty(ObjectIdProperty); }
            set { LoadProperty(ObjectIdProperty, value); }
        }


        public static readonly PropertyInfo<string> AVFDescriptionProperty = RegisterProperty<string>(new PropertyInfo<string>("AVFDescription", "Descrição do fator", ""));
        public string AVFDescription
        {
            get { return GetProperty(AVFDescriptionProperty); }
            set { LoadProperty(AVFDescriptionProperty, value); }
        }


        public static readonly PropertyInfo<string> AVFMeaningProperty = RegisterProperty<string>(new PropertyInfo<string>("AVFMeaning", "Significado do fator", ""));
        public string AVFMeaning
        {
            get { return GetProperty(AVFMeaningProperty); }
            set { LoadProperty(AVFMeaningProperty, value); }
        }


        /// <summary>
        /// Decides persistence: Child_Insert writes a row only when it is false, and Child_Update
        /// updates when false and deletes when true. InitializeFromData sets it true for new
        /// objects and false for loaded ones.
        /// </summary>
        public static readonly PropertyInfo<bool> IsSelectedProperty = RegisterProperty<bool>(new PropertyInfo<bool>("IsSelected", "Selecionado", false));
        public bool IsSelected
        {
            get { return GetProperty(IsSelectedProperty); }
            set { SetProperty(IsSelectedProperty, value); }
        }

        public static readonly PropertyInfo<int> ConcurrencyIdProperty
           = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId", 0));
        public int ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }



        private DeniedAVF()
        {
            MyInitializeThis();
        }
        /// <summary>
        /// Copies from another instance with the same Id and unwinds and restores undo levels as
        /// CompanyInfo does. Unlike CompanyInfo, it compares no ConcurrencyId, keeps the local
        /// ConcurrencyId and IsSelected, and does not recheck rules. A sender that is not a
        /// DeniedAVF throws inside the try and goes to Util.ShowEventHandlerError.
        /// </summary>
        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                var obj = sender as DeniedAVF;
                if (obj == this)
                    //this is the object that was saved - do nothing to avoid infinite loop
                    return;
                if (obj.Id == this.Id)
                {
                    var editlevel = this.EditLevel;
                    while (this.EditLevel > 0)
                    {
                        ((ISupportUndo)this).CancelEdit();
                    }
                    EvalGroupDenied = obj.EvalGroupDenied;
                    AVFId = obj.AVFId;
                    ObjectId = obj.ObjectId;
                    AVFDescription = obj.AVFDescription;
                    AVFMeaning = obj.AVFMeaning;

                    MarkOld();
                    while (editlevel > 0)
                    {
                        ((ISupportUndo)this).BeginEdit();
                        editlevel--;
                    }


                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }



        /// <summary>
        /// CreateChild hands both values to Child_Create, which also assigns a new Id.
        /// </summary>
        public static DeniedAVF NewDeniedAVF(string AVFid, bool EvalGroupDenied)
        {
            return DataPortal.CreateChild<DeniedAVF>(AVFid, EvalGroupDenied);

        }
        /// <summary>
        /// The Id generated in Child_Create is replaced by data.Id in InitializeFromData.
        /// </summary>
        public static DeniedAVF NewDeniedAVF(DeniedAVFData data, bool asNew = false)
        {
            var retval = NewDeniedAVF(data.AVFId, data.EvalGroupDenied);
            retval.InitializeFromData(data, asNew);
            return retval;

        }

        /// <summary>
        /// Loads a DAL record: asNew chooses MarkNew with IsSelected true, otherwise MarkOld with
        /// IsSelected false. MarkClean then clears any dirty state MarkNew or the IsSelected
        /// assignment left, and MarkAsChild makes the object a CSLA child saved through its parent.
        /// </summary>
        public void InitializeFromData(DeniedAVFData data, bool asNew = false)
        {
            using (BypassPropertyChecks)
            {
                this.EvalGroupDenied = data.EvalGroupDenied;
                this.Id = data.Id;
                this.AVFId = data.AVFId;
                this.ObjectId = data.ObjectId;
                this.AVFDescription = data.AVFDescription;
                this.AVFMeaning = data.AVFMeaning;
                this.ConcurrencyId = data.ConcurrencyId;
                if (!asNew)
                {
                    this.MarkOld();
                    this.IsSelected = false;
                }
                else
                {
                    this.MarkNew();
                    this.IsSelected = true;
                }
                this.MarkClean();
                this.MarkAsChild();
            }
            ValidationRules.CheckRules();

        }

        /// <summary>
        /// args[0] must be an EvalGroup or an EVAL, because the else branch casts anything else to
        /// EVAL. Its Id becomes ObjectId and its type sets EvalGroupDenied. An unselected object is
        /// updated and its ConcurrencyId advanced; a selected one is deleted by Id and flag.
        /// </summary>
        private void Child_Update(object[] args)
        {
            using (var ctx = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    if (args[0] is EvalGroup)
                    {
                        this.ObjectId = ((EvalGroup)args[0]).Id;
                        this.EvalGroupDenied = true;

                    }
                    else
                    {
                        this.ObjectId = ((EVAL)args[0]).Id;
                        this.EvalGroupDenied = false;
                    }

                    if (!IsSelected)
                    {
                        ctx.Update_DeniedAVF(this);
                        ConcurrencyId++;
                    }
                    else
                    {
                        ctx.Delete_DeniedAVF(this.Id, this.EvalGroupDenied);


                    }

                    ctx.CommitTransaction();

                }
            }
        }
        /// <summary>
        /// Handles the owner the same way as Child_Update. A selected object writes nothing, so
        /// only unselected ones get a row, and the commit runs in both cases.
        /// </summary>
        private void Child_Insert(object[] args)
        {
            using (var ctx = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    if (args[0] is EvalGroup)
                    {
                        this.ObjectId = ((EvalGroup)args[0]).Id;
                        this.EvalGroupDenied = true;

                    }
                    else
                    {
                        this.ObjectId = ((EVAL)args[0]).Id;
                        this.EvalGroupDenied = false;
                    }
                    if (!IsSelected)
                    {
                        ctx.Insert_DeniedAVF(this);
                        ConcurrencyId++;


                    }

                    ctx.CommitTransaction();


                }
            }
        }

        /// <summary>
        /// args[0] is the AVF id and args[1] the flag. The Id is a new Guid with its dashes
        /// removed, 32 hex characters. Rules are checked after the bypass block.
        /// </summary>
        protected void Child_Create(object[] args)
        {
            using (BypassPropertyChecks)
            {
                AVFId = (string)(args[0]);
                EvalGroupDenied = (bool)args[1];
                this.Id = Guid.NewGuid().ToString().Replace("-", "");
            }

            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Hides the base method and registers no authorization rules.
        /// </summary>
        protected new static void AddObjectAuthorizationRules()
        {

        }


        /// <summary>
        /// Public wrappers over the protected CSLA state flags.
        /// </summary>
        public void MarkMeNew()
        {
            MarkNew();
        }
        public void MarkMeOld()
        {
            MarkOld();
        }
        public void MarkMeClean()
        {
            MarkClean();
        }

        /// <summary>
        /// Id is the identity reported to CSLA and the key ObjectUpdatedHandler matches on.
        /// </summary>
        public override object GetIdValue()
        {
            return Id;
        }

        /// <summary>
        /// Static subscriptions are not carried across serialization, so a deserialized copy
        /// subscribes again here, as the constructor does.
        /// </summary>
        protected override void OnDeserialized(StreamingContext context)
        {
            base.OnDeserialized(context);
            //avoid the setting of IsDirty flag
            MyInitializeThis();
        }
        private void MyInitializeThis()
        {
            //Reference50344ceb1ee04142191c40c12a28c00b
            ObjectUpdated += new EventHandler<EventArgs>(ObjectUpdatedHandler);
        }

    }
}
