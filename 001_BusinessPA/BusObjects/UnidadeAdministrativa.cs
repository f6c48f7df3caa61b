using System;
using System.ComponentModel;
using BusinessPA.BusObjects;
using Csla;
using Csla.Core;
using Csla.Data;
using Csla.Extensions;
using Csla.Validation;
using Csla.WeakEvents;
using System.Linq;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// UnidadeAdministrativa (editable root object).<br/>
    /// This is a generated <see cref="UnidadeAdministrativa"/> business object.
    /// </summary>
    [Serializable()]
    public class UnidadeAdministrativa : BusinessBase<UnidadeAdministrativa>, BusinessPA.BusObjects.IUAMember
    {
        #region ObjectUpdated event | Objeto atualizado evento

        /// <summary>
        /// Use this event to notify listeners that an object of the current type was updated.
        /// </summary>
        protected static event EventHandler<EventArgs> ObjectUpdated
        {
            // The handler is stored as a weak wrapper so subscribers can still be collected. The
            // callback removes the wrapper once its target is gone. A repeat subscription of the
            // same method on the same target is ignored, so each instance holds at most one entry.
            add
            {
                var original = value;
                value = original.MakeWeak(eh => ObjectUpdatedHandlers -= eh);

                if (ObjectUpdatedHandlers == null)
                    ObjectUpdatedHandlers += value;
                else
                {
                    Delegate[] ds = ObjectUpdatedHandlers.GetInvocationList();
                    for (int i = 0; i < ds.Count(); i++)
                    {
                        // Every stored entry was added by this accessor, so its Target is a
                        // weak-handler wrapper. Its original method and target identify the
                        // subscriber.
                        IWeakEventHandler<EventArgs> d = (IWeakEventHandler<EventArgs>)((EventHandler<EventArgs>)ds.ElementAt(i)).Target;
                        if (d.TargetHandler == original.Method &&
                            d.OriginalTarget == original.Target)
                            return;
                    }
                    ObjectUpdatedHandlers += value;
                }
            }
            remove
            {
                // Matching is done on the original method and target, because what is stored is
                // the wrapper and not the delegate passed in. Only the first match is removed. A
                // null or unknown handler is ignored.
                if (ObjectUpdatedHandlers != null)
                    if (value != null)
                    {
                        Delegate[] ds = ObjectUpdatedHandlers.GetInvocationList();
                        for (int i = 0; i < ds.Count(); i++)
                        {
                            EventHandler<EventArgs> d = (EventHandler<EventArgs>)ds.ElementAt(i);
                            IWeakEventHandler<EventArgs> dt = (IWeakEventHandler<EventArgs>)d.Target;
                            if (dt.TargetHandler == value.Method &&
                                dt.OriginalTarget == value.Target)
                            {
                                ObjectUpdatedHandlers -= d;
                                return;
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Implement this method to notify listeners of any 
        /// <see cref="ObjectUpdated"/> event.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, EventArgs e)
        {
            // Reaches every live instance of this type in the process. Each handler then filters
            // by Id and ConcurrencyId.
            if (ObjectUpdatedHandlers != null)
                ObjectUpdatedHandlers(sender, e);
        }

        /// <summary>
        /// Holds only the weak wrappers added by the event accessor. The field is shared by all
        /// instances.
        /// </summary>
        protected static EventHandler<EventArgs> ObjectUpdatedHandlers;

        #endregion // ObjectUpdated event

        #region Constructor | Construtor

        private UnidadeAdministrativa()
        { /* require use of factory method */
            // Subscribes every instance to updates from its other copies. OnDeserialized repeats
            // this step.
            this.MyInitializeThis();
        }
        #endregion // Constructor

        #region Variaveis | Variables
        /// <summary>
        /// Plain field, not a registered property, so changing it does not mark the object dirty.
        /// </summary>
        private bool m_HasChildren;
        #endregion //Variaveis | Variaveis

        #region Propriedades | Properties

        public bool HasChildren
        {
            get { return m_HasChildren; }
            set {if (m_HasChildren != value)
            {
                m_HasChildren = value;
                OnPropertyChanged("HasChildren");
            } }
        }

        /// <summary>
        /// Gets the Member Title.
        /// </summary>
        public string MemberTitle
        {
            get { return Nome; }
        }

        /// <summary>
        /// Gets the Id. | Obtém o Id.
        /// </summary>
        [System.ComponentModel.DataObjectField(true, true)]
        public string Id
        {
            get { return GetProperty(IdProperty); }
            set { SetProperty(IdProperty, value); }
        }

        /// <summary>
        /// Gets the IdPai value. | obtém o idPai
        /// </summary>
        public string IdPai
        {
            get { return GetProperty(IdPaiProperty); }
            set { SetProperty(IdPaiProperty, value); }
        }

        /// <summary>
        /// Gets a value indicating whether the Is Root. | Obtém um valor que indica se o raiz .
        /// </summary>
        public bool IsRoot
        {
            get { return GetProperty(IsRootProperty); }
            set { SetProperty(IsRootProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Nome. | obtém ou configura o Nome.
        /// </summary>
        public string Nome
        {
            get { return GetProperty(NomeProperty); }
            set { SetProperty(NomeProperty, value);
                // MemberTitle mirrors Nome, so listeners bound to it are told as well.
                OnPropertyChanged("MemberTitle");
            }
        }

        /// <summary>
        /// Gets or sets the ConcurrencyId.
        /// </summary>
        public int ConcurrencyId
        {
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }

        #endregion // Propriedades | Properties

        #region Factory Methods | Métodos Fabrica
        /// <summary>
        /// Factory method. Create a new instance of <see cref="UnidadeAdministrativa"/>.
        /// </summary>
        [RunLocal]
        protected override void DataPortal_Create()
        {
            using (BypassPropertyChecks)
            {
                // The Id is a new Guid without its dashes: 32 hex characters.
                Id = System.Guid.NewGuid().ToString().Replace("-", "");//nova identificação.
            }

            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Factory method. Loads a <see cref="UnidadeAdministrativa"/> object from the database.
        /// </summary>
        /// <param name="criteria">The Id of the UnidadeAdministrativa to fetch.</param>
        protected override void DataPortal_Fetch(object criteria)
        {
            UnidadeAdministrativaData data = null;
            using (IDALPA dalPA = DALManager.GetDAL())
            {
                // The criteria must be a SingleCriteria<UnidadeAdministrativa, string>.
                var idObj = (criteria as SingleCriteria<UnidadeAdministrativa, string>).Value;

                data = dalPA.Fetch_UnidadeAdministrativa(idObj);
                // The commit happens before the not-found check, so the DAL transaction ends
                // whether or not a row was returned.
                dalPA.CommitTransaction();
                if (data == null)
                    throw new Exception("Não foi encontrada a unidade administrativa com identificação " + idObj);
            }

            InitializeFromData(data); //preenche as propriedades.
        }

        /// <summary>
        /// Factory method. Deletes a <see cref="UnidadeAdministrativa"/> object, based on given parameters.
        /// </summary>
        /// <param name="criteria">The Id of the UnidadeAdministrativa to delete.</param>
        protected override void DataPortal_Delete(object criteria)
        {

            using (IDALPA dalPA = DALManager.GetDAL())
            {
                var idObj = (criteria as SingleCriteria<UnidadeAdministrativa, string>).Value;
                dalPA.Delete_UnidadeAdministrativa(idObj);
                dalPA.CommitTransaction();
            }
        }

        /// <summary>
        /// Factory method. Deletes a <see cref="UnidadeAdministrativa"/> object.
        /// </summary>
        protected override void DataPortal_DeleteSelf()
        {
            // Both delete paths go through the criteria-based delete.
            this.DataPortal_Delete(new SingleCriteria<UnidadeAdministrativa, string>(this.Id));
        }

        /// <summary>
        /// Factory method. Inserts a <see cref="UnidadeAdministrativa"/> object.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (IDALPA dalPA = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    dalPA.Insert_UnidadeAdministrativa(this);
                    // ConcurrencyId is raised after the DAL call. ObjectUpdatedHandler on other
                    // copies compares it to tell whether a newer version was saved.
                    ConcurrencyId += 1;  // aumenta a concorrência.
                    dalPA.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// Factory method. Updates a <see cref="UnidadeAdministrativa"/> object in the database.
        /// </summary>
        protected override void DataPortal_Update()
        {
            using (IDALPA dalPA = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    // Only a change to the object's own fields writes a row and raises
                    // ConcurrencyId. The commit still runs when nothing changed.
                    if (this.IsSelfDirty)
                    {
                        dalPA.Update_UnidadeAdministrativa(this);
                        ConcurrencyId += 1;  // aumenta a concorrência.
                    }
                    dalPA.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// Factory method. Loads a <see cref="UnidadeAdministrativa"/> object from the database.
        /// </summary>
        /// <param name="id">The idObj of the data to retrieve.</param>
        /// <returns>A reference to the fetched <see cref="UnidadeAdministrativa"/>.</returns>
        public static UnidadeAdministrativa GetUnidadeAdminstrativa(string id)
        {
            return DataPortal.Fetch<UnidadeAdministrativa>(new SingleCriteria<UnidadeAdministrativa, string>(id));
        }

        /// <summary>
        /// Factory method. Deletes the UnidadeAdministrativa object with the specified id.
        /// </summary>
        /// <param name="idObj">The id.</param>
        public static void DeleteUnidadeAdministrativa(string idObj)
        {
            DataPortal.Delete<UnidadeAdministrativa>(new SingleCriteria<UnidadeAdministrativa, string>(idObj));
        }
        #endregion Factory Methods | Métodos Fabrica

        #region Métodos | Methods
        /// <summary>
        /// Gets the users of the given unit.
        /// </summary>
        /// <returns>The users of the unit.</returns>
        public static BusinessPA.BusObjects.colUSER GetUsers(string uaId)
        {
            return BusinessPA.BusObjects.colUSER.GetcolUSER(BusinessPA.BusObjects.GetColUSERCriteria.ForUA, uaId as object);
        }
        #endregion Methods | Métodos

        #region Data Access | Acesso a Dados

        /// <summary>
        /// Returns the object used to uniquely identify this instance.
        /// </summary>
        public override object GetIdValue()
        {
            return this.Id;
        }

        /// <summary>
        /// Loads properties from a data object.
        /// </summary>
        /// <param name="data">The repository's data object.</param>
        private void InitializeFromData(UnidadeAdministrativaData data)
        {
            using (BypassPropertyChecks)
            {
                this.Id = data.Id;
                this.IdPai = data.IdPai;
                this.Nome = data.Nome;
                this.IsRoot = data.IsRoot;
                this.HasChildren = data.HasChildren;
                this.ConcurrencyId = data.ConcurrencyId;
                // Marks the object as existing and clean, so the next save is an update rather
                // than an insert.
                this.MarkOld();
            }
            ValidationRules.CheckRules();
        }
        #endregion // Data Access | Acesso a Dados
        #region New object

        /// <summary>
        /// Cria uma nova instancia de UnidadeAdministrativa, 
        /// preenchendo com os valores do objeto melhorando 
        /// o desempenho deste.
        /// </summary>
        /// <param name="idPai">IdPai.</param>
        /// <returns>Nova intancia de UnidadeAdministrativa.</returns>
        public static UnidadeAdministrativa NewUnidadeAdministrativa(string idPai)
        {
            UnidadeAdministrativa tmp = DataPortal.Create<UnidadeAdministrativa>();
            // IdPai is set after DataPortal_Create has generated the Id. MarkClean then keeps this
            // assignment from counting as a user edit, while the object stays new.
            tmp.SetProperty(IdPaiProperty, idPai);
            tmp.MarkClean();
            return tmp;
        }

        /// <summary>
        /// Cria uma nova instancia de UnidadeAdministrativa, 
        /// preenchendo com os valores do objeto melhorando 
        /// o desempenho deste.
        /// </summary>
        /// <param name="data">Dados.</param>
        /// <returns>Nova intancia de UnidadeAdministrativa.</returns>
        public static UnidadeAdministrativa NewUnidadeAdministrativa(UnidadeAdministrativaData data)
        {
            UnidadeAdministrativa tmp = DataPortal.Create<UnidadeAdministrativa>();
            // InitializeFromData overwrites the generated Id and marks the object old, so saving
            // it updates the existing row.
            tmp.InitializeFromData(data);
            return tmp;
        }

        #endregion //New object
        #region Initialize from Data | Inicializar a partir dos dados
        #endregion Initialize from Data | Inicializar a partir dos dados
        #region Objeto atualizado. | Object Update.

        /// <summary>
        /// Atualiza objetos que representam a mesma informação na base.
        /// </summary>
        /// <param name="sender">Quem comia a mudança.</param>
        /// <param name="e">Argumentos do evento.</param>
        protected void ObjectUpdatedHandler(object sender, EventArgs e)
        {
            try
            {
                UnidadeAdministrativa newUA = sender as UnidadeAdministrativa;
                // Ignores the instance that raised the event, other ids, and copies that already
                // have the same ConcurrencyId.
                if ((object)newUA != (object)this && newUA.Id == this.Id && newUA.ConcurrencyId != this.ConcurrencyId)
                {
                    using (BypassPropertyChecks)
                    {
                        //Se algum objeto estava em edição ele é calnsiderdo como cancelado, pois é como se outro usuário tivesse atualizado o obj.
                        ISupportUndo suIndoMe = this;

                        // Open edit levels are cancelled so pending changes are discarded, then
                        // the same number are reopened after the copy. For example, depth 2 gives
                        // two CancelEdit calls, the copy, then two BeginEdit calls.
                        int level = EditLevel;
                        while (EditLevel > 0)
                        {
                            suIndoMe.CancelEdit();
                        }

                    
                        this.Nome = newUA.Nome;
                        this.IdPai = newUA.IdPai;
                        this.IsRoot = newUA.IsRoot;
                        this.HasChildren = newUA.HasChildren;
                        this.ConcurrencyId = newUA.ConcurrencyId;
                        // The copy now matches the saved version, so it is marked old and clean.
                        this.MarkOld();
                        //Retornando o nível de edição
                        while(level > 0)
                        {
                            suIndoMe.BeginEdit();
                            level--;
                        }

                    }
                    ValidationRules.CheckRules();
                }
            }
            catch (Exception eh)
            {
                // Exceptions are reported here and not rethrown. Otherwise one failing copy would
                // stop the multicast call before the remaining handlers run.
                MineRex.Util.ShowEventHandlerError(eh);
            }
        }

        /// <summary>
        /// Deserialization does not run the constructor, so subscriptions are restored here. The
        /// duplicate check in the add accessor keeps this from subscribing twice.
        /// </summary>
        protected override void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
        }

        private void MyInitializeThis()
        {
            ObjectUpdated += new EventHandler<EventArgs>(this.ObjectUpdatedHandler);
            this.Saved += UA_Saved;
        }

        private void UA_Saved(object sender, Csla.Core.SavedEventArgs e)
        {
            // e.NewObject is the copy returned by the save. Broadcasting it lets other in-memory
            // copies with the same Id take its values.
            UnidadeAdministrativa.RaiseObjectUpdated((BusinessPA.BusObjects.UnidadeAdministrativa)e.NewObject, null);
        }

        #endregion Objeto atualizado. | Object Update.

        public void MarkMeOld()
        {
            this.MarkOld();
        }

        public void MarkMeClean()
        {
            this.MarkClean();
        }

        #region Validation Rules | Regras de Validação

        protected override void AddBusinessRules()
        {
            ValidationRules.AddRule(new RuleHandler((o, r) =>
            {
                // Nome must not be null, empty or whitespace only.
                if ((o as UnidadeAdministrativa).Nome == null || (o as UnidadeAdministrativa).Nome.Trim().Length == 0)
                {
                    r.Description = "Nome da unidade não pode ser nulo.";
                    return false;
                }
                return true;
            }), UnidadeAdministrativa.NomeProperty);
        }

        #endregion // Validation Rules | Regras de Validação

        #region Property Definition | Definição da propriedade
        
         public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id", ""));
         public static readonly PropertyInfo<string> IdPaiProperty = RegisterProperty<string>(new PropertyInfo<string>("IdPai", "IdPai", ""));
         public static readonly PropertyInfo<bool> IsRootProperty = RegisterProperty<bool>(new PropertyInfo<bool>("IsRoot", "É o raiz", false));
         public static readonly PropertyInfo<string> NomeProperty = RegisterProperty<string>(new PropertyInfo<string>("Nome", "Nome", ""));
        /// <summary>
        /// No default is given, so ConcurrencyId starts at 0.
        /// </summary>
        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
        #endregion // Property Definition | Definição da propriedade
        
        #region IUAMember Members
        #endregion // IUAMember Members
    }
}
