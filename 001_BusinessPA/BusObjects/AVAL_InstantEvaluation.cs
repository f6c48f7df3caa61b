/*
 * Bundles a new evaluation, its schema, one evaluation group and the person being evaluated into
 * one CSLA editable object, so they can be created and saved in a single step. DataPortal_Create
 * fills it with a new evaluation dated today, a group whose only participant is the current
 * identity acting as evaluator, and an empty non-user participant, then runs the validation rules.
 * Setting Schema fires PropertyChangedHandler, which loads the full schema data onto Evaluation.
 * DataPortal_Insert writes the evaluation, copies its unselected denied AVFs onto the group, saves
 * the group and commits.
 */
using System;
using Csla;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    [Serializable]
    public class InstantEvaluation : BusinessBase<InstantEvaluation>
    {

        #region Constructors

        /// <summary>
        /// The constructor is private, so instances come from the data portal factory path. It
        /// subscribes to the object's own PropertyChanged so that a schema chosen through the
        /// Schema setter is mirrored onto Evaluation.
        /// </summary>
        private InstantEvaluation()
        {
            PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(PropertyChangedHandler);
        }

        #endregion

        #region Business methods

        public static readonly PropertyInfo<EVAL> EvaluationProperty = RegisterProperty<EVAL>(new PropertyInfo<EVAL>("Evaluation", "Processo de avaliação"));
        public EVAL Evaluation
        {
            get { return GetProperty<EVAL>(EvaluationProperty); }
            set { SetProperty<EVAL>(EvaluationProperty, value); }
        }

        public static readonly PropertyInfo<SCHA> SchemaProperty = RegisterProperty<SCHA>(new PropertyInfo<SCHA>("Schema", "Esquema de avaliação"));
        public SCHA Schema
        {
            get { return GetProperty<SCHA>(SchemaProperty); }
            set { SetProperty<SCHA>(SchemaProperty, value); }
        }

        public static readonly PropertyInfo<EvalGroup> GroupProperty = RegisterProperty<EvalGroup>(new PropertyInfo<EvalGroup>("Group", "Grupo de avaliação"));
        public EvalGroup Group
        {
            get { return GetProperty<EvalGroup>(GroupProperty); }
            set { SetProperty<EvalGroup>(GroupProperty, value); }
        }

        public static readonly PropertyInfo<User> UserProperty = RegisterProperty<User>(new PropertyInfo<User>("User", "Usuário avaliado"));
        public User User
        {
            get { return GetProperty<User>(UserProperty); }
            set { SetProperty<User>(UserProperty, value); }
        }

        public static readonly PropertyInfo<NonUserParticipant> NonUserProperty = RegisterProperty<NonUserParticipant>(new PropertyInfo<NonUserParticipant>("NonUser", "Avaliado não-usuário"));
        public NonUserParticipant NonUser
        {
            get { return GetProperty<NonUserParticipant>(NonUserProperty); }
            set { SetProperty<NonUserParticipant>(NonUserProperty, value); }
        }

        /// <summary>
        /// The default is null, so the evaluated-type rule stays broken until a type is chosen. The
        /// enum has no member for 0, so null is how "not chosen yet" is stored.
        /// </summary>
        public static readonly PropertyInfo<EvaluatedType?> TypeOfEvaluatedProperty = RegisterProperty<EvaluatedType?>(new PropertyInfo<EvaluatedType?>("TypeOfEvaluated", "Tipo de avaliado", null));
        public EvaluatedType? TypeOfEvaluated
        {
            get { return GetProperty<EvaluatedType?>(TypeOfEvaluatedProperty); }
            set { SetProperty<EvaluatedType?>(TypeOfEvaluatedProperty, value); }
        }

        /// <summary>
        /// Only "Schema" changes are handled, and Evaluation must already be set, as
        /// DataPortal_Create ensures. Setting a schema copies its Id, fetches the full schema data
        /// and builds an ISchema from it. Clearing the schema nulls all three values.
        /// </summary>
        private void PropertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Schema")
            {
                if (Schema != null)
                {
                    Evaluation.SCHAId = Schema.Id;

                    SCHAData schaData = cmdGetFullSCHAForEVAL.Execute(Schema.Id);
                    ISchema newSchema = SCHA.NewSCHA(schaData, false);
                    Evaluation.Schema = newSchema;
                    Evaluation.SchemaData = schaData;
                }
                else
                {
                    Evaluation.SCHAId = null;
                    Evaluation.Schema = null;
                    Evaluation.SchemaData = null;
                }

                // DeniedAVFs is dropped whether the schema is set or cleared.
                // CopyDeniedAFVsToGroup later clones Evaluation.DeniedAVFs, so the list must be
                // filled again after any schema change before insert.
                Evaluation.DeniedAVFs = null;
            }
        }

        protected override void AddBusinessRules()
        {
            // Both a missing Evaluation and a blank title produce the same title message, so one
            // rule covers both cases.
            Csla.Validation.RuleHandler rh = delegate(object o, Csla.Validation.RuleArgs r)
            {
                EVAL eval = (o as InstantEvaluation).Evaluation;
                if (eval == null)
                {
                    r.Description = "Faltando informar o título da avaliação.";
                    return false;
                }

                if (MineRex.Util.IsNullOrBlank(eval.Title))
                {
                    r.Description = "Faltando informar o título da avaliação.";
                    return false;
                }
                else
                {
                    return true;
                }
            };
            ValidationRules.AddRule(rh, new Csla.Validation.RuleArgs(EvaluationProperty));

            rh = delegate(object o, Csla.Validation.RuleArgs r)
            {
                if ((o as InstantEvaluation).Schema == null)
                {
                    r.Description = "Faltando informar o esquema para a avaliação.";
                    return false;
                }
                else
                {
                    return true;
                }
            };
            ValidationRules.AddRule(rh, new Csla.Validation.RuleArgs(SchemaProperty));

            // This check runs only when both Evaluation and Schema are present. It is registered
            // on SchemaProperty, so it is rechecked whenever a schema is set. It catches a schema
            // whose data did not load onto Evaluation.
            ValidationRules.AddRule(delegate(object o, Csla.Validation.RuleArgs r)
            {
                EVAL eval = (o as InstantEvaluation).Evaluation;
                SCHA schema = (o as InstantEvaluation).Schema;
                if ((eval != null) && (schema != null))
                {
                    if (eval.SchemaData == null)
                    {
                        r.Description = "Dados do esquema não podem ser nulos.";
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                return true;
            }, SchemaProperty);

            rh = delegate(object o, Csla.Validation.RuleArgs r)
            {
                if ((o as InstantEvaluation).TypeOfEvaluated == null)
                {
                    r.Description = "Faltando informar o tipo de avaliado.";
                    return false;
                }
                else
                {
                    return true;
                }
            };
            ValidationRules.AddRule(rh, new Csla.Validation.RuleArgs(TypeOfEvaluatedProperty));

            // This rule only applies when the type is User. For example, with TypeOfEvaluated =
            // NonUser and User = null, it returns true.
            rh = delegate(object o, Csla.Validation.RuleArgs r)
            {
                EvaluatedType? evaluatedType = (o as InstantEvaluation).TypeOfEvaluated;
                if ((evaluatedType != null) && (evaluatedType == EvaluatedType.User))
                {
                    if ((o as InstantEvaluation).User == null)
                    {
                        r.Description = "Faltando informar o usuário a ser avaliado.";
                        return false;
                    }
                }
                return true;
            };
            ValidationRules.AddRule(rh, new Csla.Validation.RuleArgs(UserProperty));

            // This reads ie.NonUser.Name directly, so it relies on NonUser being assigned, as
            // DataPortal_Create does. Name and customer code are separate rules so that each one
            // reports its own message.
            rh = delegate(object o, Csla.Validation.RuleArgs r)
            {
                InstantEvaluation ie = (o as InstantEvaluation);
                EvaluatedType? evaluatedType = ie.TypeOfEvaluated;
                if ((evaluatedType != null) && (evaluatedType == EvaluatedType.NonUser))
                {
                    if (MineRex.Util.IsNullOrBlank(ie.NonUser.Name))
                    {
                        r.Description = "Faltando informar o nome do avaliado não-usuário.";
                        return false;
                    }
                }
                return true;
            };
            ValidationRules.AddRule(rh, new Csla.Validation.RuleArgs(NonUserProperty));

            rh = delegate(object o, Csla.Validation.RuleArgs r)
            {
                InstantEvaluation ie = (o as InstantEvaluation);
                EvaluatedType? evaluatedType = ie.TypeOfEvaluated;
                if ((evaluatedType != null) && (evaluatedType == EvaluatedType.NonUser))
                {
                    if (MineRex.Util.IsNullOrBlank(ie.NonUser.CustomerCode))
                    {
                        r.Description = "Faltando informar o código do avaliado não-usuário.";
                        return false;
                    }
                }
                return true;
            };
            ValidationRules.AddRule(rh, new Csla.Validation.RuleArgs(NonUserProperty));
        }
        #endregion

        #region Factory Methods

        /// <summary>
        /// RunLocal makes creation run on the client without a server round trip.
        /// BypassPropertyChecks skips rule checking during the setup, which is why CheckRules is
        /// called explicitly at the end.
        /// </summary>
        [RunLocal()]
        protected override void DataPortal_Create()
        {
            using (BypassPropertyChecks)
            {
                Evaluation = EVAL.NewEVAL();
                Evaluation.RefStartDate = DateTime.Now.Date;
                // Start and end are both today's date, giving a one-day reference period by
                // default.
                Evaluation.RefEndDate = Evaluation.RefStartDate;

                // The group is built from Evaluation, so Evaluation has to exist first.
                Group = EvalGroup.NewEvalGroup(Evaluation);
                Group.Title = "Grupo de avaliação";

                // The participation is tied to Group.Id. The current identity must be a
                // MyIdentity, otherwise the casts below yield null and the property access fails.
                Participation p = Participation.NewParticipation(Group.Id);
                p.Name = (Csla.ApplicationContext.User.Identity as MyIdentity).User.Name;
                p.UserParticipantId = (Csla.ApplicationContext.User.Identity as MyIdentity).User.Id;
                p.IsEvaluator = true;
                p.ImageBytes = (Csla.ApplicationContext.User.Identity as MyIdentity).User.ImageBytes;
                Group.Participations.Add(p);

                // NonUser is linked to Evaluation.Id up front, so the NonUser rules can read Name
                // and CustomerCode even while the type is User.
                NonUser = NonUserParticipant.NewNonUserParticipant(Evaluation.Id);
            }
            // Running every rule now makes the initial broken rules visible right away: the blank
            // title, the missing schema and the unset evaluated type.
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// The order matters. The evaluation is inserted first. The denied AVFs are then copied,
        /// which needs Group.Id. The group is saved, and the transaction is committed only after
        /// all of these steps succeed; an exception before commit skips CommitTransaction.
        /// </summary>
        protected override void DataPortal_Insert()
        {
            using (IDALPA dal = DALManager.GetDAL())
            {
                using (BypassPropertyChecks)
                {
                    dal.Insert_EVAL(Evaluation);

                    // Passando AVFs negados (global) para grupo de avaliação
                    CopyDeniedAFVsToGroup();

                    // Save returns a new instance, so Group is replaced with it and later reads
                    // see the saved state.
                    EvalGroup taskResult = Group.Save(); // salva grupo de avaliação
                    Group = taskResult;

                    // ConcurrencyId is increased by one in memory, for example from 0 to 1.
                    Evaluation.ConcurrencyId = Evaluation.ConcurrencyId + 1;
                    dal.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// Builds a fresh collection rather than editing the group's existing one. For example,
        /// three global denied AVFs with one selected give the group two clones. Each clone gets a
        /// 32-character hex id, points its ObjectId at the group and is flagged as group-level.
        /// </summary>
        private void CopyDeniedAFVsToGroup()
        {
            colDeniedAVF deniedAVFs = Evaluation.DeniedAVFs.Clone(); // copia os itens negados globais
            colDeniedAVF deniedAVFsGroup = colDeniedAVF.NewcolDeniedAVF();
            foreach (DeniedAVF deniedAVF in deniedAVFs)
            {
                if (!deniedAVF.IsSelected)
                {
                    DeniedAVF clone = deniedAVF.Clone();
                    clone.Id = Guid.NewGuid().ToString().Replace("-", ""); // novo ID para o clone
                    clone.ObjectId = Group.Id;
                    clone.EvalGroupDenied = true;
                    deniedAVFsGroup.Add(clone); // adicionar AVF negado em grupo de avaliação
                }
            }
            // Assigning the collection replaces whatever DeniedAVFs the group held before.
            Group.DeniedAVFs = deniedAVFsGroup;
        }
        #endregion

        #region Overrides

        /// <summary>
        /// CSLA uses this value as the object's identity. It reads Evaluation.Id, so Evaluation
        /// must be non-null, which DataPortal_Create guarantees.
        /// </summary>
        public override object GetIdValue()
        {
            return Evaluation.Id;
        }
        #endregion
    }

    /// <summary>
    /// The Description attributes hold the Portuguese display text for each member. Numbering
    /// starts at 1, so the default value 0 is not a named member.
    /// </summary>
    public enum EvaluatedType
    {
        [System.ComponentModel.Description("Usuário")] User = 1,
        [System.ComponentModel.Description("Não-usuário")] NonUser = 2,
    }

}
