using System;
using System.ComponentModel;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// Sentido da discordância da avaliação, considerando os procedimentos para resolução de discrepância e definição do resultado
    /// </summary>
    public enum SentidoDeDiscordancia
    {
        /// <summary>
        /// No member is 0, so an unset SentidoDeDiscordancia field holds an unnamed value.
        /// </summary>
        [Description("Avaliação maior que autoavaliação")]
        EvalGreaterThanAutoeval = 1,
        [Description("Autoavaliação maior que avaliação")]
        AutoevalGreaterThanEval = 2
    }

    /// <summary>
    /// Values are distinct powers of two, so types can be OR-ed into one value; None (0) means no
    /// type.
    /// </summary>
    public enum EntityTypes
    {
        None = 0,
        Sheet = 1,
        Report = 2,
        Query = 4,
        Transaction = 8,
        Method = 16,
        Property = 32,
        Field = 64,
Instance = 128


    }

    public enum PersonType
    {
        [Description("Jurídica")]
        Legal = 1,
        [Description("Física")]
        Natural = 2
    }

    /// <summary>
    /// Each value is a separate bit, so permissions combine with |. Test them with &amp;, since a
    /// combined value never equals a single member.
    /// </summary>
    public enum PermissionTypes
    {
        None = 0,
        Create = 1,
        Fetch = 2,
        Update = 4,
        Delete = 8,
		Deactivate = 16,
        Print = 32,
        Save = 64,
        Open = 128,
        Send=256,
        Read = 512,//Define o nível de acesso a uma aplicação. Se a aplicação tem o nível de acesso Write, não é necessário constar também o nível de acesso Read.
        DenyRead = 1024,
        Write = 2048,//Define o nível de acesso a uma aplicação. Se a aplicação tem o nível de acesso Write, não é necessário constar também o nível de acesso Read.
        DenyWrite = 4096,
        Execute = 8192,
        /// <summary>
        /// All is 2^14 - 1 = 16383: every bit from Create (1) through Execute (8192), DenyRead and
        /// DenyWrite included.
        /// </summary>
        All = 16383
    }


    /// <summary>
    /// Sequential values, not bits: Evaluator | AuxiliaryEvaluator gives 3, which is Evaluated, so
    /// roles must not be OR-ed.
    /// </summary>
    public enum ParticipantRole
    {
        None = 0,
        Evaluator = 1,
        AuxiliaryEvaluator = 2,
        Evaluated = 3
    }
    public interface IEvalGroupMember
    {
        string MemberTitle { get; }
    }
    public enum EvalGroupMemberType
    {
        EvalGroup = 1,
        Participation = 2
    }

    /// <summary>
    /// Avaliable scopes to the feedback publish
    /// </summary>
    public enum FeedbackScope
    {
        /// <summary>
        /// The members after Evaluated take implicit values: EvaluationGroup = 2, Organization = 3.
        /// </summary>
        Empty = 0,
        [Description("Avaliado")]
        Evaluated = 1,
        [Description("Grupo de avaliação")]
        EvaluationGroup,
        [Description("Organização")]
        Organization
    }

    public interface ISchema
    {
        String Id { get; }
        #region Metodos de Controle
        string ConfirmationPassword { get; set; }
        string ConfirmationPasswordAnswer { get; set; }
        DateTime? CreationDate { get; set; }
        string CreatorId { get; set; }
        string Creator { get; set; }
        string CreatorCode { get; set; }
        string Description { get; set; }
        DateTime? LastEditionDate { get; set; }
        string LastEditor { get; set; }
        string LastEditorCode { get; set; }
        string NewPassword { get; set; }
        string OldPassword { get; set; }
        string Password { get; set; }
        string PasswordAnswer { get; set; }
        string PasswordQuestion { get; set; }
        
        SCHARegistration Registration { get; set; }
        Boolean RegistrationRequired { get; set; }


        int EvaluationsLimit { get; set; }
        int ParticipationsPerEvaluation { get; set; }
        String SCHAName { get; set; }

        colAVF AVFs { get; set; }
        int SCHAType { get; }
        #endregion
    }

    public interface IUAMember
    {
        String MemberTitle { get; }
    }
    public interface IUGMember
    {
        String MemberTitle { get; }
    }
}
