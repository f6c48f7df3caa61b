/*
 * Holds the single company record for CSLA: name, document, address, person type, an image stored
 * as bytes, and a concurrency counter. The constructor and OnDeserialized both subscribe each
 * instance to one static ObjectUpdated handler list. When an instance is saved, its Saved handler
 * raises that event with the saved object. Every other live instance with the same Document but a
 * different ConcurrencyId then copies the saved values and rechecks its rules. GetCompanyInfo
 * loads through DataPortal_Fetch and InitializeFromData, while NewCompanyInfo creates through the
 * portal and marks the result clean. Insert and update call the DAL and then advance ConcurrencyId
 * before committing.
 */
using System;
using System.Linq;
using Csla;
using Csla.Serialization;
using System.Xml.Serialization;
using Csla.Data;
using BusinessPA.DAL;
using Csla.Validation;
using Csla.Extensions;
using Csla.WeakEvents;
using MineRex;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;
using System.Data.Common;
using System.Transactions;
using Csla.Core;


namespace BusinessPA.BusObjects
{
    [Serializable]
    [NeedsAuthorization("Informações da empresa", EntityTypes.Sheet, PermissionTypes.Read | PermissionTypes.Write | PermissionTypes.Create | PermissionTypes.Update)]
    public class CompanyInfo : BusinessBase<CompanyInfo>
    {
        /// <summary>
        /// Hides the base ObjectUpdated with a static event, so one handler list spans every
        /// CompanyInfo instance; each subscriber is wrapped by MakeWeak, whose callback removes the
        /// wrapper from ObjectUpdatedHandlers.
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
                    // Every entry's Target is cast to IWeakEventHandler, so all entries must have
                    // been added through this accessor; a handler whose method and target match an
                    // existing wrapper is not added again, so subscribing the same instance twice
                    // leaves one entry.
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
            // Removes only the first wrapper whose method and target match the handler; a null
            // handler or an empty list does nothing.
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
        /// Static, so it is shared by all instances in the process; null means nobody is
        /// subscribed.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        /// <summary>
        /// Calls the registered wrappers in subscription order with the given sender;
        /// CompanyInfo_Saved passes the freshly saved object as sender.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers(sender, e);
        }

        /// <summary>
        /// Private, so instances come from the static factory methods through the data portal;
        /// construction and deserialization both end in MyInitializeThis.
        /// </summary>
        private CompanyInfo()
        {
            MyInitializeThis();
        }

        /// <summary>
        /// Company, Document and PostalCode default to an empty string, PersonType to Legal and
        /// ImageData to null; the address lines, city, state and country get no default here.
        /// </summary>
        public static readonly PropertyInfo<string> CompanyProperty =
        RegisterProperty<string>(new PropertyInfo<string>("Company", "Nome da companhia", string.Empty));
        public static readonly PropertyInfo<string> DocumentProperty =
        RegisterProperty<string>(new PropertyInfo<string>("Document", "Documento", string.Empty));
        public static readonly PropertyInfo<string> AddressLine1Property =
        RegisterProperty<string>(new PropertyInfo<string>("AddressLine1", "Linha de endereço 1"));
        public static readonly PropertyInfo<string> AddressLine2Property =
        RegisterProperty<string>(new PropertyInfo<string>("AddressLine2", "Linha de endereço 2"));
        public static readonly PropertyInfo<string> PostalCodeProperty =
        RegisterProperty<string>(new PropertyInfo<string>("PostalCode", "Código Postal", string.Empty));
        public static readonly PropertyInfo<string> CityProperty =
        RegisterProperty<string>(new PropertyInfo<string>("City", "Cidade"));
        public static readonly PropertyInfo<string> StateProperty =
        RegisterProperty<string>(new PropertyInfo<string>("State", "Estado"));
        public static readonly PropertyInfo<string> CountryProperty =
        RegisterProperty<string>(new PropertyInfo<string>("Country", "País"));
        public static readonly PropertyInfo<PersonType> PersonTypeProperty =
        RegisterProperty<PersonType>(new PropertyInfo<PersonType>("PersonType", "Tipo de pessoa", PersonType.Legal));
        public static readonly PropertyInfo<byte[]> ImageDataProperty =
        RegisterProperty<byte[]>(new PropertyInfo<byte[]>("ImageData", "Imagem", null));
        public static readonly PropertyInfo<int> ConcurrencyIdProperty =
        RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId"));


        /// <summary>
        /// Caches the picture decoded from ImageData; it is excluded from undo snapshots and
        /// serialization, so a copy rebuilds it lazily from the bytes.
        /// </summary>
        [NotUndoable]
        [NonSerialized]
        private BitmapImage m_Image;

        /// <summary>
        /// The subscription lives in static state that is not serialized with the object, so a
        /// deserialized copy must subscribe again to see updates from other instances.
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
            Saved += new EventHandler<Csla.Core.SavedEventArgs>(CompanyInfo_Saved);
        }

        /// <summary>
        /// e.NewObject is the object the save returned, carrying the advanced ConcurrencyId;
        /// raising the event with it lets other instances with the same Document refresh from it.
        /// </summary>
        private void CompanyInfo_Saved(object sender, Csla.Core.SavedEventArgs e)
        {
            RaiseObjectUpdated(e.NewObject, null);
        }
        /// <summary>
        /// Refreshes this instance from a saved one with the same Document whose ConcurrencyId
        /// differs; instances at the same version are skipped. Any exception, including the one
        /// from a sender that is not a CompanyInfo, goes to Util.ShowEventHandlerError instead of
        /// back to the saving code.
        /// </summary>
        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                var obj = sender as CompanyInfo;
                if (obj == this)
                    //this is the object that was saved - do nothing to avoid infinite loop
                    return;
                if (obj.Document == Document && obj.ConcurrencyId != ConcurrencyId)
                {
                    using (BypassPropertyChecks)
                    {
                        Csla.Core.ISupportUndo me = this;
                        // Undo levels are unwound before copying and rebuilt afterwards. With
                        // EditLevel 2, CancelEdit runs twice and discards pending edits, the
                        // values are copied, then BeginEdit runs twice so the edit nesting matches
                        // and the new snapshots hold the copied values.
                        var editlevel = EditLevel;
                        while (EditLevel > 0)
                        {
                            me.CancelEdit();
                        }

                        Company = obj.Company;
                        AddressLine1 = obj.AddressLine1;
                        AddressLine2 = obj.AddressLine2;
                        City = obj.City;
                        ConcurrencyId = obj.ConcurrencyId;
                        Country = obj.Country;
                        Document = obj.Document;
                        PersonType = obj.PersonType;
                        PostalCode = obj.PostalCode;
                        State = obj.State;
                        ImageData = obj.ImageData;
                        // MarkOld clears the new and dirty state that the copied assignments would
                        // otherwise leave.
                        MarkOld();
                        while (editlevel > 0)
                        {
                            me.BeginEdit();
                            editlevel--;
                        }
                    }
                    // Rules are rechecked outside BypassPropertyChecks because the bypassed
                    // assignments did not run them.
                    ValidationRules.CheckRules();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Document is the identity reported to CSLA, the same key ObjectUpdatedHandler matches on.
        /// </summary>
        public override object GetIdValue()
        {
            return Document;
        }

        /// <summary>
        /// The getter decodes ImageData on first use through Util.GetBitmapImageFromBytes and
        /// caches the result; if decoding yields null, each later get tries again. The setter
        /// replaces only the cache and never writes ImageData, so its value is not persisted and is
        /// dropped the next time ImageData is set.
        /// </summary>
        public BitmapImage Image
        {
            get
            {
                if (m_Image != null)
                    return m_Image;
                else
                {
                    m_Image = Util.GetBitmapImageFromBytes(ImageData, 200);
                    return m_Image;
                }
            }
            set
            {
                if (m_Image != value)
                {
                    m_Image = value;
                    OnPropertyChanged("Image");
                }
            }
        }

        public string Company
        {
            get { return GetProperty(CompanyProperty); }
            set { SetProperty(CompanyProperty, value); }
        }



        public string Document
        {
            get { return GetProperty(DocumentProperty); }
            set { SetProperty(DocumentProperty, value); }
        }

        public string AddressLine1
        {
            get { return GetProperty(AddressLine1Property); }
            set { SetProperty(AddressLine1Property, value); }
        }

        public string AddressLine2
        {
            get { return GetProperty(AddressLine2Property); }
            set { SetProperty(AddressLine2Property, value); }
        }

        public string PostalCode
        {
            get { return GetProperty(PostalCodeProperty); }
            set { SetProperty(PostalCodeProperty, value); }
        }

        public string City
        {
            get { return GetProperty(CityProperty); }
            set { SetProperty(CityProperty, value); }
        }

        public string State
        {
            get { return GetProperty(StateProperty); }
            set { SetProperty(StateProperty, value); }
        }

        public string Country
        {
            get { return GetProperty(CountryProperty); }
            set { SetProperty(CountryProperty, value); }
        }

        public PersonType PersonType
        {
            get { return GetProperty(PersonTypeProperty); }
            set { SetProperty(PersonTypeProperty, value); }
        }

        public byte[] ImageData
        {
            get { return GetProperty(ImageDataProperty); }
            // Clearing the cache and raising Image makes bindings read the picture again, which
            // decodes the new bytes.
            set
            {
                SetProperty(ImageDataProperty, value);
                m_Image = null;
                OnPropertyChanged("Image");
            }
        }
        /// <summary>
        /// Advanced by one after each DAL write and compared in ObjectUpdatedHandler to tell stale
        /// copies from current ones.
        /// </summary>
        public int ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }

        /// <summary>
        /// Fetches with null criteria; Fetch_CompanyInfo takes no key, so the DAL decides which
        /// single record is returned.
        /// </summary>
        public static CompanyInfo GetCompanyInfo()
        {
            return DataPortal.Fetch<CompanyInfo>(null);
        }

        /// <summary>
        /// Company is required and limited to 80 characters; no other property has a rule.
        /// </summary>
        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule(CommonRules.StringRequired, CompanyProperty);
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(CompanyProperty, 80));

        }

        /// <summary>
        /// Public wrappers that let outside code set the protected CSLA state flags.
        /// </summary>
        public void MarkMeOld()
        {
            MarkOld();
        }

        public void MarkMeClean()
        {
            MarkClean();
        }
        /// <summary>
        /// Copies every persisted field from a DAL record. asNew picks MarkNew so the next save
        /// inserts; otherwise MarkOld makes the next save an update. Rules run after the bypass
        /// block because the bypassed assignments skip them.
        /// </summary>
        public void InitializeFromData(CompanyInfoData data, bool asNew = false)
        {
            using (BypassPropertyChecks)
            {
                Company = data.Company;
                AddressLine1 = data.AddressLine1;
                AddressLine2 = data.AddressLine2;
                City = data.City;
                ConcurrencyId = data.ConcurrencyId;
                Country = data.Country;
                Document = data.Document;
                PersonType = data.PersonType;
                PostalCode = data.PostalCode;
                State = data.State;
                ImageData = data.ImageData;

                if (!asNew)
                {
                    MarkOld();
                }
                else
                {
                    MarkNew();
                }


            }
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// DataPortal.Create runs DataPortal_Create locally, then MarkClean clears the dirty state
        /// so a blank object does not look edited.
        /// </summary>
        public static CompanyInfo NewCompanyInfo()
        {
            var newobj = Csla.DataPortal.Create<CompanyInfo>(null);
            newobj.MarkClean();
            return newobj;
        }

        /// <summary>
        /// Starts from a blank created object and overwrites it; with asNew false the result is
        /// marked old even though it came from Create.
        /// </summary>
        public static CompanyInfo NewCompanyInfo(CompanyInfoData data, bool asNew = false)
        {
            var retval = NewCompanyInfo();
            retval.InitializeFromData(data, asNew);
            return retval;
        }

        /// <summary>
        /// RunLocal keeps creation on the client; checking rules here reports the empty Company as
        /// broken straight away.
        /// </summary>
        [Csla.RunLocal]
        private void DataPortal_Create(object criteria)
        {
            ValidationRules.CheckRules();


        }

        /// <summary>
        /// The using block disposes the DAL, and the transaction is committed even though only a
        /// read happened. A null record from Fetch_CompanyInfo would make InitializeFromData throw
        /// when it reads data.Company.
        /// </summary>
        protected override void DataPortal_Fetch(object criteria)
        {
            CompanyInfoData cidata = null;
            using (var vocab = DALManager.GetDAL())
            {
                cidata = vocab.Fetch_CompanyInfo();

                vocab.CommitTransaction();
            }

            InitializeFromData(cidata);


        }

        /// <summary>
        /// The counter is advanced after Insert_CompanyInfo, so the DAL receives the old value: if
        /// 3 is sent, the object holds 4 afterwards. The commit comes last, inside the using block.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (var ctx = DALManager.GetDAL())
            {

                using (BypassPropertyChecks)
                {
                    //insert main domain object:

                    ctx.Insert_CompanyInfo(this);
                    ConcurrencyId++;

                    ctx.CommitTransaction();
                }
            }

        }

        /// <summary>
        /// Writes only when the object's own fields changed. Otherwise it commits without a write
        /// and ConcurrencyId stays the same, so ObjectUpdatedHandler skips copying into instances
        /// at that version.
        /// </summary>
        protected override void DataPortal_Update()
        {
            using (var ctx = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    if (IsSelfDirty)
                    {
                        ctx.Update_CompanyInfo(this);
                        ConcurrencyId++;
                    }

                    ctx.CommitTransaction();
                }
            }
        }


    }
}
