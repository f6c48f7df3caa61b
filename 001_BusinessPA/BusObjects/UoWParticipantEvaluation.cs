/*
 * Groups an existing collection of child objects under one root so they can be saved together. A
 * new instance is created through the data portal, marked as already stored, and given its
 * collection. Saving it then runs the update path, which persists the children and commits the
 * transaction of one data-access object. The root holds no data of its own.
 */
using System;
using System.Linq;
using System.Net.Mail;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using Csla;
using Csla.Data;
using MineRex;
using System.Runtime.Serialization;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// UoWParticipantEvaluation (editable root object).<br/>
    /// This is a generated <see cref="UoWParticipantEvaluation"/> business object.
    /// </summary>
    [Serializable()]
    public class UoWParticipantEvaluation : BusinessBase<UoWParticipantEvaluation>
    {
        #region Constructor | Construtor
        private UoWParticipantEvaluation()
        { /* require use of factory method */
            this.MyInitializeThis();
        }
        #endregion // Constructor

        #region Propriedades | Properties

        public colAVFFRNTUse Notes
        {
            get { return ReadProperty(NotesProperty); }
            // LoadProperty stores the collection without running authorization or validation rules
            // and without marking this object dirty.
            set { LoadProperty(NotesProperty, value); }
        }

        #endregion // Propriedades | Properties

        #region Factory Methods | Métodos Fabrica
        /// <summary>
        /// Factory method. Create a new instance of <see cref="UoWParticipantEvaluation"/>.
        /// </summary>
        [RunLocal]
        protected override void DataPortal_Create()
        {
            // Marking the new object old makes a later save call DataPortal_Update instead of
            // DataPortal_Insert, since the root has no row of its own to insert.
            this.MarkOld();
        }

        /// <summary>
        /// Factory method. Updates a <see cref="UoWParticipantEvaluation"/> object in the database.
        /// It also updates any child objects.
        /// </summary>
        protected override void DataPortal_Update()
        {
            using (IDALPA dalPA = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    // Children are updated first, then the transaction of the DAL obtained above
                    // is committed before it is disposed.
                    FieldManager.UpdateChildren(this);
                    dalPA.CommitTransaction();
                }
            }
        }
        #endregion
        #region Métodos | Methods
        /// <summary>
        /// A root that is not dirty is returned unchanged by Save without reaching
        /// DataPortal_Update, so this lets callers force the update path.
        /// </summary>
        public void MarkMeDirty()
        {
            MarkDirty();
        }
        public void MarkMeClean()
        {
            MarkClean();
        }
        #endregion //Methods | Métodos
        #region New object

        /// <summary>
        /// The collection passed in becomes the Notes child, and may be null.
        /// </summary>
        public static UoWParticipantEvaluation NewUoWParticipantEvaluation(colAVFFRNTUse notes)
        {
            UoWParticipantEvaluation tmp = DataPortal.Create<UoWParticipantEvaluation>();
            tmp.Notes = notes;
            return tmp;
        }
        #endregion //Novo objeto
        #region Initialize from Data | Inicializar a partir dos dados

        #endregion Initialize from Data | Inicializar a partir dos dados
        #region Objeto atualizado. | Object Update.

        protected override void OnDeserialized(StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
        }

        private void MyInitializeThis()
        {
        }
        #endregion Objeto atualizado. | Object Update.
        #region MyRegion
        #endregion //MyRegion
        #region Property Definition | Definição da propriedade

        /// <summary>
        /// Registering Notes with RelationshipTypes.Child is what lets FieldManager.UpdateChildren
        /// find and save the collection.
        /// </summary>
        public static readonly PropertyInfo<colAVFFRNTUse> NotesProperty = RegisterProperty<colAVFFRNTUse>(new PropertyInfo<colAVFFRNTUse>("Notes", "Notas", null, RelationshipTypes.Child));
        #endregion // Property Definition
    }
}
