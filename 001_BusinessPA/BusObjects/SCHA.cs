/*
 * Implements an editable CSLA root business object for a schema record. It carries names, creator
 * and editor data, version numbers, limits, a password with a recovery question and answer, a
 * serialized registration child, and three child collections. Data comes in through the data
 * portal (Create, Fetch) or from a DAL.SCHAData through InitializeFromData, and goes out through
 * GetBasicData and the DAL insert, update and delete calls. A static weak-handler event, raised
 * whenever an instance is saved, lets every other subscribed instance with the same Id but a
 * different ConcurrencyId overwrite its own fields with the saved values. Validation rules and
 * dependent-property links make the password, confirmation, recovery fields and limits recheck
 * each other whenever one of them changes.
 */
using System;
using System.Linq;
using Csla;
using Csla.Validation;
using Csla.Extensions;
using Csla.WeakEvents;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Security.Principal;
using System.Security.Cryptography;
using MineRex;
using Csla.Security;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.IO;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// SCHA (editable root object).
    /// </summary>
    [Serializable]
    [NeedsAuthorization("Esquema de avaliação", EntityTypes.Sheet, PermissionTypes.Read | PermissionTypes.Create | PermissionTypes.Update | PermissionTypes.Delete)]
    public class SCHA : BusinessBase<SCHA>, ISchema
    {
		   #region Business Properties
        /// <summary>
        /// Maintains metadata about <see cref="Id"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> IdProperty = RegisterProperty<string>(new PropertyInfo<string>("Id", "Id"));
        /// <summary>
        /// Gets or sets the Id.
        /// </summary>
        /// <value>The Id.</value>
        [System.ComponentModel.DataObjectField(true, true )]
        public string Id
        {
            // DataPortal_Create fills this with a dashless Guid string, which is 32 characters
            // long and so fits the 32-character maximum set in AddBusinessRules. GetIdValue
            // returns this value as the object's identity, and the update broadcast compares it to
            // match instances.
            get { return GetProperty(IdProperty); }
            set { SetProperty(IdProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="CreatorId"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> CreatorIdProperty = RegisterProperty<string>(new PropertyInfo<string>("CreatorId", "Id. Criador"));
        /// <summary>
        /// Gets or sets the Creator Id.
        /// </summary>
        /// <value>The CreatorId.</value>
        public string CreatorId
        {
            // Filled from the current identity's user Id when the object is created through the
            // data portal, then overwritten by InitializeFromData when built from stored data.
            get { return GetProperty(CreatorIdProperty); }
            set { SetProperty(CreatorIdProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="SCHAName"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> SCHANameProperty = RegisterProperty<string>(new PropertyInfo<string>("SCHAName", "Nome"));
        /// <summary>
        /// Gets or sets the SCHA Name.
        /// </summary>
        /// <value>The SCHAName.</value>
        public string SCHAName
        {
            // Required, and at most 80 characters, by the rules in AddBusinessRules. A freshly
            // created object therefore starts with this rule broken until a name is given.
            get { return GetProperty(SCHANameProperty); }
            set { SetProperty(SCHANameProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="Description"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> DescriptionProperty = RegisterProperty<string>(new PropertyInfo<string>("Description", "Descrição"));
        /// <summary>
        /// Gets or sets the Description.
        /// </summary>
        /// <value>The Description.</value>
        public string Description
        {
            get { return GetProperty(DescriptionProperty); }
            set { SetProperty(DescriptionProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="Creator"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> CreatorProperty = RegisterProperty<string>(new PropertyInfo<string>("Creator", "Criador"));
        /// <summary>
        /// Gets or sets the Creator.
        /// </summary>
        /// <value>The Creator.</value>
        public string Creator
        {
            get { return GetProperty(CreatorProperty); }
            set { SetProperty(CreatorProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="CreatorCode"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> CreatorCodeProperty = RegisterProperty<string>(new PropertyInfo<string>("CreatorCode", "Cód. do criador", string.Empty));
        /// <summary>
        /// Gets or sets the Creator Code.
        /// </summary>
        /// <value>The CreatorCode.</value>
        public string CreatorCode
        {
            // Defaults to an empty string rather than null. DataPortal_Create sets it from the
            // current user's customer code.
            get { return GetProperty(CreatorCodeProperty); }
            set { SetProperty(CreatorCodeProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="CreatorEntityName"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> CreatorEntityNameProperty = RegisterProperty<string>(new PropertyInfo<string>("CreatorEntityName", "Entidade criadora", string.Empty));
        /// <summary>
        /// Gets or sets the Creator Entity Name.
        /// </summary>
        /// <value>The CreatorEntityName.</value>
        public string CreatorEntityName
        {
            // Copied in both directions by GetBasicData and InitializeFromData, and refreshed from
            // a saved copy by the update broadcast.
            get { return GetProperty(CreatorEntityNameProperty); }
            set { SetProperty(CreatorEntityNameProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="CreationDate"/> property.
        /// </summary>
        public static readonly PropertyInfo<DateTime?> CreationDateProperty = RegisterProperty<DateTime?>(new PropertyInfo<DateTime?>("CreationDate", "Data de criação", null));
        /// <summary>
        /// Gets or sets the Creation Date.
        /// </summary>
        /// <value>The CreationDate.</value>
        public DateTime? CreationDate
        {
            // Null until DataPortal_Create stamps it with the local time. After that,
            // InitializeFromData and the update broadcast overwrite it with stored values.
            get { return GetProperty(CreationDateProperty); }
            set { SetProperty(CreationDateProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="LastEditor"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> LastEditorProperty = RegisterProperty<string>(new PropertyInfo<string>("LastEditor", "Último a editar"));
        /// <summary>
        /// Gets or sets the Last Editor.
        /// </summary>
        /// <value>The LastEditor.</value>
        public string LastEditor
        {
            // Set only inside DataPortal_Update, from the current identity's name, just before the
            // row is written.
            get { return GetProperty(LastEditorProperty); }
            set { SetProperty(LastEditorProperty, value); }
        }
        /// <summary>
        /// Maintains metadata about <see cref="LastEditorCode"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> LastEditorCodeProperty = RegisterProperty<string>(new PropertyInfo<string>("LastEditorCode", "Cód. último a editar"));
        /// <summary>
        /// Gets or sets the Last Editor Code.
        /// </summary>
        /// <value>The LastEditorCode.</value>
        public string LastEditorCode
        {
            // Set only inside DataPortal_Update, from the current identity's customer code.
            get { return GetProperty(LastEditorCodeProperty); }
            set { SetProperty(LastEditorCodeProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="LastEditionDate"/> property.
        /// </summary>
        public static readonly PropertyInfo<DateTime?> LastEditionDateProperty = RegisterProperty<DateTime?>(new PropertyInfo<DateTime?>("LastEditionDate", "Data última edição", null));
        /// <summary>
        /// Gets or sets the Last Edition Date.
        /// </summary>
        /// <value>The LastEditionDate.</value>
        public DateTime? LastEditionDate
        {
            // Set to the local time inside DataPortal_Update on every save of an existing object.
            // Inserts leave it as it was.
            get { return GetProperty(LastEditionDateProperty); }
            set { SetProperty(LastEditionDateProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="RegistrationRequired"/> property.
        /// </summary>
        public static readonly PropertyInfo<bool> RegistrationRequiredProperty = RegisterProperty<bool>(new PropertyInfo<bool>("RegistrationRequired", "Requer registro"));
        /// <summary>
        /// Gets or sets the Registration Required.
        /// </summary>
        /// <value><c>true</c> if Registration Required; otherwise, <c>false</c>.</value>
        public bool RegistrationRequired
        {
            // When true, a rule demands a non-blank NewPassword, and two other rules bound
            // EvaluationsLimit and ParticipationsPerEvaluation to 0..100. Dependent-property links
            // recheck both limits whenever this value changes.
            get { return GetProperty(RegistrationRequiredProperty); }
            set { SetProperty(RegistrationRequiredProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="Version"/> property.
        /// </summary>
        public static readonly PropertyInfo<int> VersionProperty = RegisterProperty<int>(new PropertyInfo<int>("Version", "Versão", 1));
        /// <summary>
        /// Gets or sets the Version.
        /// </summary>
        /// <value>The Version.</value>
        public int Version
        {
            // Defaults to 1, and a MinValue rule keeps it at 1 or above. It is combined with
            // Subversion in VersionString.
            get { return GetProperty(VersionProperty); }
            set { SetProperty(VersionProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="Subversion"/> property.
        /// </summary>
        public static readonly PropertyInfo<int> SubversionProperty = RegisterProperty<int>(new PropertyInfo<int>("Subversion", "Subversão", 0));
        /// <summary>
        /// Gets or sets the Subversion.
        /// </summary>
        /// <value>The Subversion.</value>
        public int Subversion
        {
            // Defaults to 0, and a MinValue rule forbids negatives.
            get { return GetProperty(SubversionProperty); }
            set { SetProperty(SubversionProperty, value); }
        }

        /// <summary>
        /// A plain auto-property outside the CSLA field manager. It is not undone by CancelEdit,
        /// and none of the copy methods here (GetBasicData, InitializeFromData, the update handler)
        /// read or write it.
        /// </summary>
        public int EvalsToUpdate { get; set; }
        public string VersionString
        {
            get
            {
                // Built as Version, a dot, then Subversion. For example, Version 2 and Subversion
                // 5 give "2.5". This is display text only and has no setter.
                return Version.ToString() + "." + Subversion.ToString();
            }
        }

        /// <summary>
        /// Maintains metadata about <see cref="EvaluationsLimit"/> property.
        /// </summary>
        public static readonly PropertyInfo<int> EvaluationsLimitProperty = RegisterProperty<int>(new PropertyInfo<int>("EvaluationsLimit", "Limite de avaliações", 3));
        /// <summary>
        /// Gets or sets the Evaluations Limit.
        /// </summary>
        /// <value> O limite de avaliações um usuário pode fazer caso este esquema não tenha um registro.
        /// Limita quantos participantes por avaliação um escopo não registrado pode ter.
        /// Poderia ser implementado para esquemas não registrados limitar quantas diferentes pessoas
        /// podem utilizá-lo fornecendo feedback sobre si mesmas.
        /// </value>
        public int EvaluationsLimit
        {
            // Defaults to 3. The 0..100 range rule applies only while RegistrationRequired is
            // true, so 150 is accepted when it is false.
            get { return GetProperty(EvaluationsLimitProperty); }
            set { SetProperty(EvaluationsLimitProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="ParticipationsPerEvaluation"/> property.
        /// </summary>
        public static readonly PropertyInfo<int> ParticipationsPerEvaluationProperty = RegisterProperty<int>(new PropertyInfo<int>("ParticipationsPerEvaluation", "Limite de Participantes", 6));
        /// <summary>
        /// Gets or sets the Participations Per Evaluation.
        /// </summary>
        /// <value> O limite de participantes por avaliação.
        /// </value>
        public int ParticipationsPerEvaluation
        {
            // Defaults to 6. It has the same 0..100 limit as EvaluationsLimit, again checked only
            // when RegistrationRequired is true.
            get { return GetProperty(ParticipationsPerEvaluationProperty); }
            set { SetProperty(ParticipationsPerEvaluationProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="ImageLink"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> ImageLinkProperty = RegisterProperty<string>(new PropertyInfo<string>("ImageLink", "Link da imagem", string.Empty));
        /// <summary>
        /// Gets or sets the Link da imagem.
        /// </summary>
        /// <value>Link da imagem.</value>
        public string ImageLink
        {
            // Defaults to empty. It is copied as-is by GetBasicData, InitializeFromData and the
            // update handler, with no validation rule.
            get { return GetProperty(ImageLinkProperty); }
            set { SetProperty(ImageLinkProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="ImageLinkTo"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> ImageLinkToProperty = RegisterProperty<string>(new PropertyInfo<string>("ImageLinkTo", "Link da imagem para", string.Empty));
        /// <summary>
        /// Gets or sets o site para o qual a imagem aponta.
        /// </summary>
        /// <value>ImageLinkTo.</value>
        public string ImageLinkTo
        {
            // Defaults to empty. It has no validation rule attached.
            get { return GetProperty(ImageLinkToProperty); }
            set { SetProperty(ImageLinkToProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="NewPassword"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> NewPasswordProperty = RegisterProperty<string>(new PropertyInfo<string>("NewPassword", "Nova senha", string.Empty));

        /// <summary>
        /// Nova senha do esquema.
        /// </summary>
        /// <value>The Password.</value>
        public string NewPassword
        {
            // InitializeFromData sets this to the stored Password. An unchanged loaded object
            // therefore has NewPassword equal to Password, and the old-password rules pass. Typing
            // a different value here makes those rules require a matching OldPassword.
            get { return GetProperty(NewPasswordProperty); }
            set { SetProperty(NewPasswordProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="ConfirmationPassword"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> ConfirmationPasswordProperty = RegisterProperty<string>(new PropertyInfo<string>("ConfirmationPassword", "Confirmação da senha", string.Empty));

        /// <summary>
        /// Confirmação da nova senha.
        /// </summary>
        /// <value>The ConfirmationPassword.</value>
        public string ConfirmationPassword
        {
            // Must be non-blank when NewPassword is set, and must equal NewPassword exactly.
            // InitializeFromData preloads it with the stored password so a fresh load passes both
            // checks.
            get { return GetProperty(ConfirmationPasswordProperty); }
            set { SetProperty(ConfirmationPasswordProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="OldPassword"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> OldPasswordProperty = RegisterProperty<string>(new PropertyInfo<string>("OldPassword", "Senha antiga", string.Empty));

        /// <summary>
        /// Senha antiga
        /// </summary>
        /// <value>The Password.</value>
        public string OldPassword
        {
            // InitializeFromData always clears this. It is only compared against Password by the
            // rules, and is never written out by GetBasicData.
            get { return GetProperty(OldPasswordProperty); }
            set { SetProperty(OldPasswordProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="Password"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> PasswordProperty = RegisterProperty<string>(new PropertyInfo<string>("Password", "Senha", string.Empty));
        /// <summary>
        /// Senha do esquema.
        /// </summary>
        /// <value>The Password.</value>
        public string Password
        {
            // Holds the stored password. GetBasicData copies this property, not NewPassword, into
            // the data object. The rules treat a non-blank value on an existing object as "already
            // protected".
            get { return GetProperty(PasswordProperty); }
            set { SetProperty(PasswordProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="PasswordQuestion"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> PasswordQuestionProperty = RegisterProperty<string>(new PropertyInfo<string>("PasswordQuestion", "Pergunta de recuperação da senha", string.Empty));
        /// <summary>
        /// Gets or sets the PasswordQuestion.
        /// </summary>
        /// <value>The Password Question.</value>
        public string PasswordQuestion
        {
            // At most 70 characters. A non-blank question needs a password (stored or new) and a
            // non-blank answer.
            get { return GetProperty(PasswordQuestionProperty); }
            set { SetProperty(PasswordQuestionProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="PasswordAnswer"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> PasswordAnswerProperty = RegisterProperty<string>(new PropertyInfo<string>("PasswordAnswer", "Resposta para recuperação da senha", string.Empty));
        /// <summary>
        /// Gets or sets the PasswordAnswer.
        /// </summary>
        /// <value>The Password Answer.</value>
        public string PasswordAnswer
        {
            // At most 30 characters. It must be present exactly when a question is present, and
            // must equal ConfirmationPasswordAnswer.
            get { return GetProperty(PasswordAnswerProperty); }
            set { SetProperty(PasswordAnswerProperty, value); }
        }
        /// <summary>
        /// Maintains metadata about <see cref="ConfirmationPasswordAnswer"/> property.
        /// </summary>
        public static readonly PropertyInfo<string> ConfirmationPasswordAnswerProperty = RegisterProperty<string>(new PropertyInfo<string>("ConfirmationPasswordAnswer", "Confirmação da resposta para recuperação da senha", string.Empty));
        /// <summary>
        /// Gets or sets the ConfirmationPasswordAnswer.
        /// </summary>
        /// <value>The Confirmation Password Answer.</value>
        public string ConfirmationPasswordAnswer
        {
            // InitializeFromData preloads it with the stored answer. The confirmation rule then
            // fails only after the answer or this value is edited so that they differ.
            get { return GetProperty(ConfirmationPasswordAnswerProperty); }
            set { SetProperty(ConfirmationPasswordAnswerProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about child <see cref="Registration"/> property.
        /// </summary>
        public static readonly PropertyInfo<SCHARegistration> RegistrationProperty = RegisterProperty<SCHARegistration>(new PropertyInfo<SCHARegistration>("Registration", "Registro", null, RelationshipTypes.Child));
        /// <summary>
        /// Gets the Registration (child property).
        /// </summary>
        /// <value>The Registration.</value>
        public SCHARegistration Registration
        {
            // Registered as a child relationship. InitializeFromData rebuilds it by deserializing
            // DAL bytes and marking it old. GetBasicData serializes it back only when it is not
            // null. The update handler clones it so two instances never share one object.
            get { return GetProperty(RegistrationProperty); }
            set { SetProperty(RegistrationProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="CreatorDocumentation"/> property.
        /// </summary>
        public static readonly PropertyInfo<byte[]> CreatorDocumentationProperty = RegisterProperty<byte[]>(new PropertyInfo<byte[]>("CreatorDocumentation", "Documentação do criador", null));
        /// <summary>
        /// Gets or sets the CreatorDocumentation.
        /// </summary>
        /// <value>The CreatorDocumentation.</value>
        public byte[] CreatorDocumentation
        {
            // Raw bytes copied straight through GetBasicData, InitializeFromData and the update
            // handler; nothing here inspects them.
            get { return GetProperty(CreatorDocumentationProperty); }
            set { SetProperty(CreatorDocumentationProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="SCHAType"/> property.
        /// </summary>
        public static readonly PropertyInfo<int> SCHATypeProperty = RegisterProperty<int>(new PropertyInfo<int>("SCHAType", "Tipo", 1));
        /// <summary>
        /// Gets or sets the SCHAType.
        /// </summary>
        /// <value>The Type.</value>
        public int SCHAType
        {
            // Defaults to 1, and DataPortal_Create sets 1 again, matching GetSchemaType. The
            // setter is private, so outside code cannot change it; only loading and the update
            // handler do.
            get { return GetProperty(SCHATypeProperty); }
            private set { SetProperty(SCHATypeProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="MainEvaluatorsLimit"/> property.
        /// </summary>
        public static readonly PropertyInfo<int> MainEvaluatorsLimitProperty = RegisterProperty<int>(new PropertyInfo<int>("MainEvaluatorsLimit", "Limite de avaliadores principais", 1));
        /// <summary>
        /// Gets or sets the MainEvaluatorsLimit. How many main evaluators there may be.
        /// </summary>
        /// <value>The MainEvaluatorsLimit.</value>
        public int MainEvaluatorsLimit
        {
            // Defaults to 1. Rules keep it within 0 to 1,000,000 inclusive.
            get { return GetProperty(MainEvaluatorsLimitProperty); }
            set { SetProperty(MainEvaluatorsLimitProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about child <see cref="AVFs"/> property.
        /// </summary>
        public static readonly PropertyInfo<colAVF> AVFsProperty = RegisterProperty<colAVF>(new PropertyInfo<colAVF>("AVFs", "Fatores de avaliação", null, RelationshipTypes.PrivateField));
        /// <summary>
        /// Gets the AVFs.
        /// </summary>
        /// <value>The AVFs.</value>
        public colAVF AVFs
        {
            // Registered as a private-field relationship, not a child, and stays null unless
            // InitializeFromData finds items in the DAL data. The update handler resets it to null
            // instead of copying it.
            get { return GetProperty(AVFsProperty); }
            set { SetProperty(AVFsProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about child <see cref="DISCAVFs"/> property.
        /// </summary>
        public static readonly PropertyInfo<colDISCAVF> DISCAVFsProperty = RegisterProperty<colDISCAVF>(new PropertyInfo<colDISCAVF>("DISCAVFs", "Feedbacks para discordâncias", null, RelationshipTypes.PrivateField));
        /// <summary>
        /// Gets the DISCAVFs.
        /// </summary>
        /// <value>The DISCAVFs.</value>
        public colDISCAVF DISCAVFs
        {
            // Same lifecycle as AVFs: built from the DAL data with this object as parent, or null,
            // and nulled by the update handler.
            get { return GetProperty(DISCAVFsProperty); }
            set { SetProperty(DISCAVFsProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about child <see cref="DISCAVFEXs"/> property.
        /// </summary>
        public static readonly PropertyInfo<colDISCAVFEX> DISCAVFEXsProperty = RegisterProperty<colDISCAVFEX>(new PropertyInfo<colDISCAVFEX>("DISCAVFEXs", "Feedbacks globais", null, RelationshipTypes.PrivateField));
        /// <summary>
        /// Gets the DISCAVFEXs.
        /// </summary>
        /// <value>The DISCAVFEXs.</value>
        public colDISCAVFEX DISCAVFEXs
        {
            // Same lifecycle as AVFs and DISCAVFs.
            get { return GetProperty(DISCAVFEXsProperty); }
            set { SetProperty(DISCAVFEXsProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="HideFraseNotesValues"/> property.
        /// </summary>
        public static readonly PropertyInfo<bool> HideFraseNotesValuesProperty = RegisterProperty<bool>(new PropertyInfo<bool>("HideFraseNotesValues", "Ocultar valor das notas", false));
        /// <summary>
        /// Gets or sets the HideFraseNotesValues.
        /// </summary>
        /// <value><c>true</c> to hide frases notes for evaluated member; otherwise, <c>false</c>.</value>
        public bool HideFraseNotesValues
        {
            // Defaults to false. It is copied by every mapping method in this class.
            get { return GetProperty(HideFraseNotesValuesProperty); }
            set { SetProperty(HideFraseNotesValuesProperty, value); }
        }

        /// <summary>
        /// Maintains metadata about <see cref="SCHADocId"/> property.
        /// </summary>
        public static readonly PropertyInfo<int> SCHADocIdProperty = RegisterProperty<int>(new PropertyInfo<int>("SCHADocId", "SCHADocId", 0));
        /// <summary>
        /// Gets or sets the SCHADocId.
        /// </summary>
        /// <value>The SCHADocId.</value>
        public int SCHADocId
        {
            // Defaults to 0. It is combined with SCHADocFormat to produce a file name.
            get { return GetProperty(SCHADocIdProperty); }
            set { SetProperty(SCHADocIdProperty, value); }
        }

        /// <summary>
        /// A composite format string that pads the number to six digits. With string.Format and
        /// SCHADocId 42 it yields "SDOC000042.pdf"; values over 999999 simply print wider.
        /// </summary>
        public static string SCHADocFormat { get { return "SDOC{0:D6}.pdf"; } }

        /// <summary>
        /// Maintains metadata about <see cref="ConcurrencyId"/> property.
        /// </summary>
        public static readonly PropertyInfo<int> ConcurrencyIdProperty = RegisterProperty<int>(new PropertyInfo<int>("ConcurrencyId", "ConcurrencyId"));
        /// <summary>
        /// Gets or sets the ConcurrencyId.
        /// </summary>
        /// <value>The ConcurrencyId.</value>
        public int ConcurrencyId
        {
            // Incremented in memory after each DAL insert or update. The update handler compares
            // it so that only instances holding a different counter for the same Id get refreshed.
            get { return GetProperty(ConcurrencyIdProperty); }
            set { SetProperty(ConcurrencyIdProperty, value); }
        }

        /// <summary>
        /// An ordinary field, not a managed property, so no rules or undo apply to it. When
        /// non-empty at insert time, DataPortal_Insert also inserts related objects and then resets
        /// it to empty.
        /// </summary>
        private string m_IdImportedFrom = string.Empty;
        public string IdImportedFrom
        {
            get
            {
                return m_IdImportedFrom;
            }
            set
            {
                m_IdImportedFrom = value;
            }
        }

        /// <summary>
        /// NonSerialized means a deserialized or data-portal copy starts with false. NotUndoable
        /// keeps CancelEdit from reverting a selection.
        /// </summary>
        [NonSerialized]
        [NotUndoable]
        private bool m_IsSelected = false;
        public bool IsSelected
        {
            get
            {
                return m_IsSelected;
            }
            set
            {
                // Raises PropertyChanged only on an actual change, so setting the same value twice
                // produces no notification.
                if(m_IsSelected != value)
                {
                    m_IsSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }
	  #endregion

        #region Class-Specific Code
        /// <summary>
        /// A single static multicast delegate shared by every SCHA instance in the process. Each
        /// entry is a weak wrapper produced in the add accessor below.
        /// </summary>
        protected static EventHandler<System.EventArgs> ObjectUpdatedHandlers;
        
        /// <summary>
        /// Custom accessors let subscribers be held weakly and prevent the same method and target
        /// pair from being registered twice.
        /// </summary>
        protected static event EventHandler<System.EventArgs> ObjectUpdated {
            add {
                 // Wraps the incoming handler. The lambda gives the wrapper a way to remove itself
                 // from the shared delegate.
                 EventHandler<System.EventArgs> h = value.MakeWeak(eh => ObjectUpdatedHandlers -= eh);
                 if (ObjectUpdatedHandlers == null) ObjectUpdatedHandlers += h;
                 else
                 {
                     // Walks the current invocation list to find whether this exact method on this
                     // exact target is already subscribed. If so, the new wrapper is dropped, so
                     // each instance receives each broadcast at most once.
                     bool contains = false;
                     var invList = ObjectUpdatedHandlers.GetInvocationList();
                     for(int i = 0; i < invList.Count(); i++)
                     {
                         var a = invList.ElementAt(i);
                         // The cast holds because every entry reaches the list through this
                         // accessor and so has a weak wrapper as its Target; comparison uses the
                         // wrapper's recorded method and original target, not delegate equality.
                         var b = ((IWeakEventHandler<EventArgs>)(((EventHandler<EventArgs>)a).Target));
                         if (b.TargetHandler == value.Method && b.OriginalTarget == value.Target)
                         {
                             contains = true;
                             break;
                         }
                     }
                     if(!contains) ObjectUpdatedHandlers += h;
                 }
            }
            remove {
                // Returns quietly when nothing is subscribed or when null is passed.
                if (ObjectUpdatedHandlers == null) return;
                if (value == null) return;
                var invList = ObjectUpdatedHandlers.GetInvocationList();
                // Finds the first wrapper recorded for the same method and target, removes that
                // wrapper delegate itself, and stops. Unknown handlers leave the list unchanged.
                for (int i = 0; i < invList.Count(); i++)
                {
                    var a = invList.ElementAt(i);
                    var b = ((IWeakEventHandler<EventArgs>)(((EventHandler<EventArgs>)a).Target));
                    if (b.TargetHandler == value.Method && b.OriginalTarget == value.Target)
                    {
                        ObjectUpdatedHandlers -= (EventHandler<System.EventArgs>)a;
                        break;
                    }
                }
             }
        }

        /// <summary>
        /// Invokes every subscribed wrapper synchronously in list order, passing the arguments
        /// through unchanged.
        /// </summary>
        public static void RaiseObjectUpdated(object sender, System.EventArgs e) {
            if (ObjectUpdatedHandlers != null) {
                // The delegate is read into a local first so the null check and the call use the
                // same list, even if a handler is removed in between.
                EventHandler<System.EventArgs> h = ObjectUpdatedHandlers;
                h(sender, e);
            }
            return;
        }

        /// <summary>
        /// Private, so instances are obtained through the data portal factories; every constructed
        /// instance immediately joins the update broadcast and listens to its own Saved event.
        /// </summary>
        private SCHA()
        {
            MyInitializeThis();
        }

        /// <summary>
        /// Refreshes this instance when another instance with the same Id is saved. Example: two
        /// editors hold Id X with ConcurrencyId 4; one saves, its new object carries 5, so the
        /// other copies every field from it. The sender itself, and copies already at 5, are
        /// skipped.
        /// </summary>
        protected void ObjectUpdatedHandler(object sender, System.EventArgs e) {
            try {
                var schaObj = sender as SCHA;
                if (schaObj != this && schaObj.Id == this.Id && this.ConcurrencyId != schaObj.ConcurrencyId) {
                    var old = this;
                    using (BypassPropertyChecks)
                    {
                        // All open edit levels are cancelled before copying, then the same number
                        // of BeginEdit calls are made afterwards. That way the new values sit
                        // under fresh snapshots, and a later CancelEdit falls back to the
                        // refreshed data rather than the stale data.
                        int existingEditLevel = old.EditLevel;
                        while (old.EditLevel > 0) old.CancelEdit();

                        ConcurrencyId = schaObj.ConcurrencyId;
                        ConfirmationPassword = schaObj.ConfirmationPassword;
                        ConfirmationPasswordAnswer = schaObj.ConfirmationPasswordAnswer;
                        CreationDate = schaObj.CreationDate;
                        CreatorId = schaObj.CreatorId;
                        Creator = schaObj.Creator;
                        CreatorCode = schaObj.CreatorCode;
                        CreatorEntityName = schaObj.CreatorEntityName;
                        CreatorDocumentation = schaObj.CreatorDocumentation;
                        Description = schaObj.Description;
                        EvaluationsLimit = schaObj.EvaluationsLimit;
                        LastEditionDate = schaObj.LastEditionDate;
                        LastEditor = schaObj.LastEditor;
                        LastEditorCode = schaObj.LastEditorCode;
                        MainEvaluatorsLimit = schaObj.MainEvaluatorsLimit;
                        NewPassword = schaObj.NewPassword;
                        OldPassword = schaObj.OldPassword;
                        ParticipationsPerEvaluation = schaObj.ParticipationsPerEvaluation;
                        Password = schaObj.Password;
                        PasswordAnswer = schaObj.PasswordAnswer;
                        PasswordQuestion = schaObj.PasswordQuestion;
                        HideFraseNotesValues = schaObj.HideFraseNotesValues;
                        ImageLinkTo = schaObj.ImageLinkTo;
                        ImageLink = schaObj.ImageLink;
                        // Cloned rather than shared, so later edits to one instance's registration
                        // do not leak into the other.
                        if (schaObj.Registration != null)
                        {
                            Registration = schaObj.Registration.Clone();
                        }
                        else Registration = null;
                        RegistrationRequired = schaObj.RegistrationRequired;
                        SCHAName = schaObj.SCHAName;
                        SCHADocId = schaObj.SCHADocId;
                        SCHAType = schaObj.SCHAType;
                        Version = schaObj.Version;
                        Subversion = schaObj.Subversion;

                        // Child collections are dropped rather than copied; this instance holds
                        // none until something assigns them again.
                        AVFs = null;
                        DISCAVFEXs = null;
                        DISCAVFs = null;

                        // The refreshed object now mirrors a persisted record, so it is marked not
                        // new and clean.
                        this.MarkOld();

                        //Restore EditLevel
                        for (; existingEditLevel > 0; existingEditLevel--) old.BeginEdit();
                    }

                    // Property checks were bypassed during the copy, so the rules are run once
                    // here to recompute broken rules for the new values.
                    ValidationRules.CheckRules();
                }
            } catch (Exception ex)
            {
                // Errors are displayed through Util instead of being thrown, so a failure in one
                // instance does not propagate back into RaiseObjectUpdated and the saving code.
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Builds a flat DAL.SCHAData from the scalar properties, for callers that need the record
        /// without its child lists. NewPassword, OldPassword and the confirmation fields are not
        /// included. RegistrationData is filled only when Registration is not null.
        /// </summary>
        public DAL.SCHAData GetBasicData()
        {
            //this only retrieves the properties that are simply data, and not the child list properties.
            DAL.SCHAData data = new DAL.SCHAData();
            data.ConcurrencyId = this.ConcurrencyId;
            data.CreationDate = CreationDate;
            data.CreatorId = CreatorId;
            data.Creator = Creator;
            data.CreatorCode = CreatorCode;
            data.CreatorEntityName = CreatorEntityName;
            data.CreatorDocumentation = CreatorDocumentation;
            data.Description = this.Description;
            data.EvaluationsLimit = EvaluationsLimit;
            data.Id = Id;
            data.LastEditionDate = LastEditionDate;
            data.LastEditor = LastEditor;
            data.LastEditorCode = LastEditorCode;
            data.ParticipationsPerEvaluation = ParticipationsPerEvaluation;
            data.Password = Password;
            data.PasswordAnswer = PasswordAnswer;
            data.PasswordQuestion = PasswordQuestion;
            if (this.Registration != null)
            {
                data.RegistrationData = Util.SerializeObject(Registration);
            }
            data.RegistrationRequired = RegistrationRequired;
            data.SCHAName = SCHAName;
            data.SCHADocId = SCHADocId;
            data.SCHAType = SCHAType;
            data.Version = Version;
            data.Subversion = Subversion;
            data.MainEvaluatorsLimit = MainEvaluatorsLimit;
            data.HideFraseNotesValues = HideFraseNotesValues;
            data.ImageLink = ImageLink;
            data.ImageLinkTo = ImageLinkTo;
            return data;
        }

        /// <summary>
        /// Called from both the constructor and OnDeserialized, because deserialization does not
        /// run the constructor and the static delegate is not serialized. The add accessor's
        /// duplicate check makes repeated calls harmless for the static event.
        /// </summary>
        private void MyInitializeThis()
        {
            ObjectUpdated += ObjectUpdatedHandler;
            this.Saved += SCHA_Saved;
        }

        protected override void OnDeserialized(StreamingContext context)
        {
            base.OnDeserialized(context);
            MyInitializeThis();
            // Recomputes broken rules on the deserialized copy after its event wiring is restored.
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Copies a DAL.SCHAData into the properties with rule checks bypassed. It then builds
        /// children with this object as parent, marks the object new or old according to AsNew, and
        /// runs all rules once at the end.
        /// </summary>
        private void InitializeFromData(DAL.SCHAData data, bool AsNew = false)
        {
            using (BypassPropertyChecks)
            {
                Id = data.Id;
                SCHAName = data.SCHAName;
                SCHADocId = data.SCHADocId;
                SCHAType = data.SCHAType;
                Version = data.Version;
                Subversion = data.Subversion;
                Description = data.Description;
                CreatorId = data.CreatorId;
                Creator = data.Creator;
                CreatorCode = data.CreatorCode;
                CreatorEntityName = data.CreatorEntityName;
                CreationDate = data.CreationDate;
                CreatorDocumentation = data.CreatorDocumentation;
                EvaluationsLimit = data.EvaluationsLimit;

                LastEditionDate = data.LastEditionDate;
                LastEditor = data.LastEditor;
                LastEditorCode = data.LastEditorCode;

                // The password fields are seeded so that a loaded object passes its own rules.
                // NewPassword and ConfirmationPassword equal the stored password, OldPassword is
                // empty, and the answer confirmation equals the stored answer.
                OldPassword = string.Empty;
                MainEvaluatorsLimit = data.MainEvaluatorsLimit;
                NewPassword = data.Password;
                Password = data.Password;
                ConfirmationPassword = data.Password;
                PasswordQuestion = data.PasswordQuestion;
                PasswordAnswer = data.PasswordAnswer;
                ConfirmationPasswordAnswer = data.PasswordAnswer;
                ParticipationsPerEvaluation = data.ParticipationsPerEvaluation;
                RegistrationRequired = data.RegistrationRequired;
                HideFraseNotesValues = data.HideFraseNotesValues;
                ImageLink = data.ImageLink;
                ImageLinkTo = data.ImageLinkTo;
                if (data.RegistrationData != null)
                {
                    // The registration arrives as serialized bytes. After deserializing, it is
                    // marked old so it is treated as already persisted.
                    Registration = Util.DesserializeObject<SCHARegistration>(data.RegistrationData);
                    Registration.MarkMeOld();
                }
                else Registration = null;
                if (data.AVFs != null) {
                    // Each collection is built only when the data supplies it; otherwise the
                    // property is set back to null.
                    AVFs = colAVF.NewcolAVF(this, data.AVFs);
                } else AVFs = null;

                if (data.DISCAVFs != null)
                {
                    DISCAVFs = colDISCAVF.NewcolDISCAVF(this, data.DISCAVFs);
                }
                else DISCAVFs = null;

                if (data.DISCAVFEXs != null)
                {
                    DISCAVFEXs = colDISCAVFEX.NewcolDISCAVFEX(this, data.DISCAVFEXs);
                }
                else DISCAVFEXs = null;

                // Assigned last, after the children are built, so it reflects the counter that
                // came with the loaded data.
                ConcurrencyId = data.ConcurrencyId;
                // With AsNew true the object is marked new, so a later Save goes to
                // DataPortal_Insert; otherwise it is marked old and clean, and Save goes to
                // DataPortal_Update.
                if (AsNew)
                {
                    MarkNew();
                }
                else
                {
                    MarkOld();
                }
            }
            // Runs outside the bypass block so the broken-rule list matches the loaded values.
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Gets the Id.
        /// </summary>
        /// <value>The Id.</value>
        public override object GetIdValue() {
            // Returns the string Id as the object's identity value for CSLA.
            return Id;
        }
        /// <summary>
        /// Gets the Schema Type code.
        /// </summary>
        public static int GetSchemaType() {
            // Returns the same type code that DataPortal_Create stores in SCHAType.
            return 1;
        }
        #endregion

        #region Factory Methods
        public static SCHA NewSCHA() {
            // Routes through the data portal to DataPortal_Create, which runs locally and fills
            // Id, creator fields and CreationDate.
            return DataPortal.Create<SCHA>();
        }
        public static SCHA NewSCHA(DAL.SCHAData data, bool AsNew = false) {
            // Creates a fresh object first and then overwrites its generated Id, creator fields
            // and dates with the supplied data. The AsNew flag passes through to decide between
            // insert and update on the next save.
            SCHA newObj = NewSCHA();
            newObj.InitializeFromData(data, AsNew);
            return newObj;
        }

        /// <summary>
        /// Deletes the SCHA with an  Id.
        /// </summary>
        /// <param name="schaId">The Id.</param>
        [NeedsAuthorization("Excluir esquemas próprios", "Excluir esquemas próprios", EntityTypes.Transaction, PermissionTypes.Execute)]
        public static void DeleteSCHA(string schaId) {
            // Sends an Id-only criteria object through the data portal to DataPortal_Delete.
            DataPortal.Delete<SCHA>(new SingleCriteria<SCHA, string>((string)schaId));
        }

        internal static SCHA GetSCHA(string schaId)
        {
            // Goes through DataPortal_Fetch, which throws InfoException when no record has this
            // Id.
            return DataPortal.Fetch<SCHA>(new SingleCriteria<SCHA, string>((string)schaId));
        }
        #endregion

        #region Business Rules

        /// <summary>
        /// Adds the business rules.
        /// </summary>
        protected override void AddBusinessRules() {
            // Rule priorities order execution within a property: lower numbers run first, and the
            // 99-priority length and range checks run after the presence checks.
            base.AddBusinessRules();
            // The third RuleArgs argument stops later rules for Id when this one fails, so an
            // empty Id reports only "required" and not a length error.
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringRequired, new Csla.Validation.RuleArgs(IdProperty, Csla.Validation.RuleSeverity.Error, true), 1);
            // The limit of 32 matches the length of the dashless Guid assigned in
            // DataPortal_Create.
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(IdProperty, 32), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringRequired, new Csla.Validation.RuleArgs(SCHANameProperty));
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(SCHANameProperty, 80), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(OldPasswordProperty, 30), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(ConfirmationPasswordProperty, 30), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(NewPasswordProperty, 30), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(PasswordQuestionProperty, 70), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(PasswordAnswerProperty, 30), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(ConfirmationPasswordAnswerProperty, 30), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.StringMaxLength, new Csla.Validation.CommonRules.MaxLengthRuleArgs(DescriptionProperty, 255), 99);
            // Both bounds on MainEvaluatorsLimit are inclusive, so 0 and 1,000,000 are accepted.
            ValidationRules.AddRule(Csla.Validation.CommonRules.MinValue<int>, new Csla.Validation.CommonRules.MinValueRuleArgs<int>(MainEvaluatorsLimitProperty, 0), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.MaxValue<int>, new Csla.Validation.CommonRules.MaxValueRuleArgs<int>(MainEvaluatorsLimitProperty, 1000000), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.MinValue<int>, new Csla.Validation.CommonRules.MinValueRuleArgs<int>(VersionProperty, 1), 99);
            ValidationRules.AddRule(Csla.Validation.CommonRules.MinValue<int>, new Csla.Validation.CommonRules.MinValueRuleArgs<int>(SubversionProperty, 0), 99);
            ValidationRules.AddRule(
                new Csla.Validation.RuleHandler((o, r) =>
                {
                    SCHA s = o as SCHA;
                    // A schema needing registration must have a non-blank NewPassword. The
                    // dependent link from NewPassword reruns this check whenever the new password
                    // changes.
                    if (s.RegistrationRequired && Util.IsNullOrBlank(s.NewPassword))
                    {
                        r.Description = "Esquemas que requerem registro precisam ser protegidos por senha.";
                        return false;
                    }
                    return true;
                }), new Csla.Validation.RuleArgs(RegistrationRequiredProperty));
            ValidationRules.AddRule(
                new Csla.Validation.RuleHandler((o, r) => {
                    SCHA s = o as SCHA;
                    // On an existing object with a stored password, changing NewPassword to a
                    // different value requires OldPassword to be filled. Example: stored "abc",
                    // NewPassword changed to "xyz", OldPassword empty gives this error.
                    if (!s.IsNew && !Util.IsNullOrBlank(s.Password) && s.NewPassword != s.Password && Util.IsNullOrBlank(s.OldPassword))
                    {
                        r.Description = "Faltando informar senha antiga.";
                        return false;
                    }
                    return true;
                }), new Csla.Validation.RuleArgs(OldPasswordProperty));
            ValidationRules.AddRule(
                new Csla.Validation.RuleHandler((o, r) => {
                    SCHA s = o as SCHA;
                    // Runs after the missing-old-password rule on the same property. With stored
                    // "abc", NewPassword "xyz" and OldPassword "abd", it reports the old password
                    // as incorrect; OldPassword "abc" passes.
                    if (!s.IsNew && !Util.IsNullOrBlank(s.Password) && s.Password != s.NewPassword && s.Password != s.OldPassword)
                    {
                        r.Description = "Senha antiga incorreta.";
                        return false;
                    }
                    return true;
                }), new Csla.Validation.RuleArgs(OldPasswordProperty), 1);
            ValidationRules.AddRule(
                new Csla.Validation.RuleHandler((o, r) => {
                    SCHA s = o as SCHA;
                    // Priority 2: a confirmation must exist whenever a new password is typed.
                    if (!Util.IsNullOrBlank(s.NewPassword) && Util.IsNullOrBlank(s.ConfirmationPassword))
                    {
                        r.Description = "Senha de confirmação não pode ser nula.";
                        return false;
                    }
                    return true;
                }), new Csla.Validation.RuleArgs(ConfirmationPasswordProperty), 2);
            ValidationRules.AddRule(
                new Csla.Validation.RuleHandler((o, r) => {
                    SCHA s = o as SCHA;
                    // Priority 3: a plain string comparison, so case and whitespace must match
                    // exactly.
                    if (s.ConfirmationPassword != s.NewPassword)
                    {
                        r.Description = "Senha de confirmação diferente da senha.";
                        return false;
                    }
                    return true;
                }), new Csla.Validation.RuleArgs(ConfirmationPasswordProperty), 3);
            ValidationRules.AddRule(
                new Csla.Validation.RuleHandler((o, r) => {
                    SCHA s = o as SCHA;
                    // A recovery question is rejected when neither a stored password nor a new
                    // password exists. Its stop flag halts later PasswordQuestion rules when it
                    // fails.
                    if (!Util.IsNullOrBlank(s.PasswordQuestion) && Util.IsNullOrBlank(s.Password) && Util.IsNullOrBlank(s.NewPassword))
                    {
                        r.Description = "Pergunta de recuperação da senha informada, mas não há senha informada.";
                        return false;
                    }
                    return true;
                }), new Csla.Validation.RuleArgs(PasswordQuestionProperty, Csla.Validation.RuleSeverity.Error, true), 4);
            ValidationRules.AddRule(
                new Csla.Validation.RuleHandler((o, r) => {
                    SCHA s = o as SCHA;
                    // Priorities 5 and 6 on PasswordAnswer enforce both directions: a question
                    // needs an answer, and an answer needs a question.
                    if (!Util.IsNullOrBlank(s.PasswordQuestion) && Util.IsNullOrBlank(s.PasswordAnswer))
                    {
                        r.Description = "Faltando informar a resposta de recuperação da senha.";
                        return false;
                    }
                    return true;
                }), new Csla.Validation.RuleArgs(PasswordAnswerProperty), 5);
            ValidationRules.AddRule(
                new Csla.Validation.RuleHandler((o, r) => {
                    SCHA s = o as SCHA;
                    if (!Util.IsNullOrBlank(s.PasswordAnswer) && Util.IsNullOrBlank(s.PasswordQuestion))
                    {
                        r.Description = "Resposta a pergunta de recuperação da senha informada, mas não há pergunta.";
                        return false;
                    }
                    return true;
                }), new Csla.Validation.RuleArgs(PasswordAnswerProperty), 6);
            ValidationRules.AddRule(
                new Csla.Validation.RuleHandler((o, r) => {
                    SCHA s = o as SCHA;
                    // An exact string comparison between the confirmation and the answer,
                    // rechecked through the dependent link whenever PasswordAnswer changes.
                    if (s.ConfirmationPasswordAnswer != s.PasswordAnswer)
                    {
                        r.Description = "Confirmação de resposta à pergunta de recuperação da senha difere da resposta digitada.";
                        return false;
                    }
                    return true;
                }), new Csla.Validation.RuleArgs(ConfirmationPasswordAnswerProperty), 7);
            ValidationRules.AddRule(
                 new Csla.Validation.RuleHandler((o, r) =>
                 {
                     SCHA s = o as SCHA;
                     // Checked only while RegistrationRequired is true; otherwise any value, even
                     // negative, passes.
                     if (s.RegistrationRequired)
                     {
                         if(s.EvaluationsLimit < 0 || s.EvaluationsLimit > 100)
                         {
                             r.Description = "Limite de avaliações para esquema não registrado não pode ser negativo nem maior que 100.";
                             return false;
                         }
                     }
                     return true;
                 }), new Csla.Validation.RuleArgs(EvaluationsLimitProperty), 7);
            ValidationRules.AddRule(
                 new Csla.Validation.RuleHandler((o, r) =>
                 {
                     SCHA s = o as SCHA;
                     // Same conditional 0..100 bound for participants per evaluation.
                     if (s.RegistrationRequired)
                     {
                         if (s.ParticipationsPerEvaluation < 0 || s.ParticipationsPerEvaluation > 100)
                         {
                             r.Description = "Limite de participantes por avaliação em esquema não registrado não pode ser negativo nem maior que 100.";
                             return false;
                         }
                     }
                     return true;
                 }), new Csla.Validation.RuleArgs(ParticipationsPerEvaluationProperty), 7);

            // Dependent links rerun the target property's rules when the source changes. For
            // example, setting NewPassword rechecks OldPassword, RegistrationRequired,
            // ConfirmationPassword and PasswordQuestion.
            ValidationRules.AddDependentProperty(RegistrationRequiredProperty, EvaluationsLimitProperty);
            ValidationRules.AddDependentProperty(RegistrationRequiredProperty, ParticipationsPerEvaluationProperty);
            ValidationRules.AddDependentProperty(NewPasswordProperty, OldPasswordProperty);
            ValidationRules.AddDependentProperty(NewPasswordProperty, RegistrationRequiredProperty);
            ValidationRules.AddDependentProperty(NewPasswordProperty, ConfirmationPasswordProperty);
            ValidationRules.AddDependentProperty(NewPasswordProperty, PasswordQuestionProperty);
            // Changing the question rechecks the answer, and changing the answer rechecks its
            // confirmation.
            ValidationRules.AddDependentProperty(PasswordQuestionProperty, PasswordAnswerProperty);
            ValidationRules.AddDependentProperty(PasswordAnswerProperty, ConfirmationPasswordAnswerProperty);
        }

        #endregion

        #region Authorization Rules

        /// <summary>
        /// Adds the authorization rules.
        /// </summary>
        protected override void AddAuthorizationRules() {
        }

        /// <summary>
        /// Adds the object authorization rules.
        /// </summary>
        protected static void AddObjectAuthorizationRules()
        {
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Factory method. Creates a new <see cref="SCHA"/> object.
        /// </summary>
        [RunLocal]
        protected override void DataPortal_Create()
        {
            // RunLocal keeps creation on the client. Property checks are bypassed while the
            // defaults are assigned, and rules run once afterwards.
            using (BypassPropertyChecks)
            {
                // Removing the dashes from the Guid's default text leaves exactly 32 hexadecimal
                // characters.
                Id = Guid.NewGuid().ToString().Replace("-", "");
                // Reads the current CSLA user. The identity is cast to MyIdentity, so creation
                // needs that identity type to be logged in.
                CreatorCode = ((MyIdentity)Csla.ApplicationContext.User.Identity).User.CustomerCode;
                CreatorId = ((MyIdentity)Csla.ApplicationContext.User.Identity).User.Id;
                Creator = ((MyIdentity)Csla.ApplicationContext.User.Identity).User.Name;
                this.CreationDate = DateTime.Now;
                this.SCHAType = 1;
            }
            // Evaluates rules so the new object immediately reports what is missing, such as the
            // required SCHAName.
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// Deletes the <see cref="SCHA"/> object.
        /// </summary>
        protected override void DataPortal_DeleteSelf()
        {
            // Deleting an instance reuses the criteria-based delete with this object's own Id.
            DataPortal_Delete(new SingleCriteria<SCHA, string>(Id));
        }

        /// <summary>
        /// Factory method. Deletes a <see cref="SCHA"/> object.
        /// </summary>
        /// <param name="criteria">The delete criteria.</param>
        protected override void DataPortal_Delete(object criteria)
        {
            // The DAL is disposed by the using block. The commit runs only if Delete_SCHA returns
            // without throwing.
            using (var dal = DAL.DALManager.GetDAL())
            {
                var s = criteria as SingleCriteria<SCHA, string>;
                dal.Delete_SCHA(s.Value);
                dal.CommitTransaction();
            }
        }

        /// <summary>
        /// Factory method. Loads a <see cref="SCHA"/> object, based on given parameters.
        /// </summary>
        /// <param name="criteria">The Id parameter of the SCHA to fetch.</param>
        protected override void DataPortal_Fetch(object criteria)
        {
            // Expects the SingleCriteria built by the factory methods, and reads the Id from its
            // Value.
            var s = criteria as SingleCriteria<SCHA, string>;
            DAL.SCHAData data;
            using (var dal = DAL.DALManager.GetDAL())
            {
                data = dal.Fetch_SCHA(s.Value);
                // The commit happens before the null check, so a missing record still closes the
                // transaction before InfoException is thrown.
                dal.CommitTransaction();
                if (data == null) throw new InfoException("Não foi encontrado o esquema de avaliação com identificação '" + s.Value + "'.");
            }
            // Runs outside the DAL scope with AsNew false, so the fetched object is marked old and
            // clean.
            InitializeFromData(data);
        }

        /// <summary>
        /// Factory method. Inserts a <see cref="SCHA"/> object in the database.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (DAL.IDALPA dal = DAL.DALManager.GetDAL())
                using (BypassPropertyChecks)
                {
                    // The row is written first, then the in-memory ConcurrencyId is incremented.
                    // Child updates and any imported related objects go through the same DAL
                    // before the single commit.
                    dal.Insert_SCHA(this);
                    ConcurrencyId++;

                    // update child objects
                    FieldManager.UpdateChildren(this);
                    if (!string.IsNullOrEmpty(this.IdImportedFrom))
                    {
                        // Runs only for objects carrying an import source Id. The source Id is
                        // cleared afterwards so a later save does not insert the related objects
                        // again.
                        dal.InsertSchaRelatedObjects(this);
                        this.IdImportedFrom = string.Empty;
                    }
                    dal.CommitTransaction();
                }
        }
        /// <summary>
        /// Factory method. Updates a <see cref="SCHA"/> object in the database.
        /// </summary>
        protected override void DataPortal_Update()
        {
            using (DAL.IDALPA dal = DAL.DALManager.GetDAL())
                using (BypassPropertyChecks)
                {
                    {
                        // Editor fields are stamped from the current identity before Update_SCHA,
                        // so they are written with this update.
                        LastEditorCode = ((MyIdentity)Csla.ApplicationContext.User.Identity).User.CustomerCode;
                        LastEditor = ((MyIdentity)Csla.ApplicationContext.User.Identity).User.Name;
                        this.LastEditionDate = DateTime.Now;
                        dal.Update_SCHA(this);
                        // The increment gives the saved copy a counter different from stale
                        // copies, for example 4 becoming 5. That difference is what lets
                        // ObjectUpdatedHandler refresh those copies after the Saved broadcast.
                        ConcurrencyId++;

                        // update child objects
                        FieldManager.UpdateChildren(this);

                        // Child updates and the main row share this one commit, and an exception
                        // before it skips the commit.
                        dal.CommitTransaction();
                    }
                }
        }

      private void SCHA_Saved(object sender, Csla.Core.SavedEventArgs e) {
            // Broadcasts the object returned by the save as the sender. Every subscribed instance
            // with the same Id and an older counter then copies its values.
            RaiseObjectUpdated(e.NewObject, null);
        }

        public void MarkMeClean()
        {
            // Exposes the protected MarkClean so code outside the class can clear the dirty state
            // without saving.
            MarkClean();
        }

        public void MarkMeNew()
        {
            // Exposes the protected MarkNew so the next Save routes to DataPortal_Insert instead
            // of DataPortal_Update.
            MarkNew();
        }
		#endregion
    }
}
