/*
 * Shared contracts for the client's view models: interfaces for child-to-parent coordination,
 * participant sources, command-binding hosts and find operations, plus enums for member kinds,
 * database locations and comparison options, and fixed warning texts. ISetCommandbindings is the
 * interface the CommandBindings attached behaviour copies bindings from. Most enums start at 1, so
 * their default value of 0 matches no named member. FRComparisonMode and FRValuePosition start at
 * 0 and carry Description attributes with Portuguese labels.
 */
using MineRex.ViewModels;
using BusinessPA;
using Csla.Core.FieldManager;
using Csla.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Interface para a interação e GUI entre a classe ParticipantsCollectionView 
    /// principal e a classe filha UsersCollectionView das participations do grupo 
    /// de avaliação para controlar a Model específica do filho. Pode ser a uma 
    /// Participation ou NonUserParticipation.
    /// </summary>
    public interface IUserVMParent
    {
        DragDropListCollectionView Model { get; set; }
        bool BypassUserActions { get; set; }
        void ReorderModel();
        void RaiseLockWindowUpdate();
        void RaiseUnlockWindowUpdate();

    }

    public enum DBLocation
    {
        WebDB = 1,
        LocalDB = 2
    }

    public enum UAMemberType
    {
        UA = 1,
        User = 2,
        NonUser = 3
    }

    public enum EvalGroupMemberType
    {
        EvalGroup = 1,
        Participation = 2,
        NonUser = 3
    }

    public enum ApplyEvalMemberType
    {
        EvalGroupData = 1,
        UserParticipationData = 2,
        NonUserParticipationData = 3
    }

    public enum UGMemberType
    {
        Group = 1,
        UserXGroup = 2,
        User = 3
    }

    public enum ChooseOpMode
    {
        Delete = 1,
        Select = 2
    }

    public enum FRComparisonMode 
    {
        /// <summary>
        /// Each Description holds the label for its option, readable through DescriptionAttribute.
        /// Values run from 0 for Equal to 5 for LesserOrEqual.
        /// </summary>
        [System.ComponentModel.Description("Igual")]
        Equal = 0,

        [System.ComponentModel.Description("Semelhante")]
        Like = 1,

        [System.ComponentModel.Description("Maior que")]
        GreaterThan = 2,

        [System.ComponentModel.Description("Maior ou igual")]
        GreaterOrEqual = 3,

        [System.ComponentModel.Description("Menor que")]
        LesserThan = 4,

        [System.ComponentModel.Description("Menor ou igual")]
        LesserOrEqual = 5

    }

    public enum FRValuePosition
    {
        /// <summary>
        /// AnyPlace is 0, so an unset FRValuePosition reads as AnyPlace.
        /// </summary>
        [System.ComponentModel.Description("Em qualquer parte")]
        AnyPlace = 0,

        [System.ComponentModel.Description("No início")]
        Begin = 1,

        [System.ComponentModel.Description("No meio")]
        Middle = 2,

        [System.ComponentModel.Description("No final")]
        End = 3,

    }


    #region Usados atualmente

    public interface IParticipantSource
    {
        DragDropListCollectionView Users { get; }
        DragDropListCollectionView NonUsers { get; }
    }
    #endregion Usados atualmente



    public enum AVFEditorChangeType
    {
        AVFAdded = 1,
        AVFChanged = 2,
        AVFDeleted = 3
    }


    /// <summary>
    /// Consumed by the CommandBindings attached behaviour. It copies both collections onto the
    /// element whose DataContext implements this.
    /// </summary>
    public interface ISetCommandbindings
    {
        System.Windows.Input.CommandBindingCollection CommandBindings { get; }
        System.Windows.Input.InputBindingCollection InputBindings { get; }
    }

    public interface IFindReplace
    {
        void FindObject(object valueToFind);
        void FindNextObject(object valueToFind);
        object LastFoundItem { get; set; }
        int StartSearchIndex { get; set; }

    }

    /// <summary>
    /// These are constants, so their text is compiled into every place that uses them.
    /// </summary>
    public static class WarningMessages
    {
        public const string msgTooMuchEvaluators = "Número de avaliadores principais no grupo supera o limite máximo determinado pelo esquema.";
        public const string msgNoEvaluator = "Faltando informar avaliador principal para o grupo.";
    }
}
