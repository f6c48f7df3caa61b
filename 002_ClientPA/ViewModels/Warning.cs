/*
 * Holds one validation message tied to an EvalGroup, along with a list-selection flag, and builds
 * the full warning list from the evaluation-group view models. GetAllWarnings scans the groups
 * once and adds a warning for each group that has no evaluators.
 */
using System;
using BusinessPA.BusObjects;
using MineRex.ViewModels;

namespace ClientPA.ViewModels
{
    public class Warning : ViewModelBase
    {
        #region Private Fields
        private EVALGroupsEditorVM m_EvalGroups;
        private bool m_IsSelectedOnList;
        #endregion

        #region Constructor
        public Warning(EVALGroupsEditorVM evalGroups, EvalGroup evalGroup, string message)
        {
            EvalGroups = evalGroups;
            // Object and Message are set only here, because their setters are private.
            Object = evalGroup;
            Message = message;
        }
        #endregion

        #region Public Properties
        public EVALGroupsEditorVM EvalGroups
        {
            get { return m_EvalGroups; }
            set
            {
                if (m_EvalGroups != value)
                {
                    m_EvalGroups = value;
                    OnPropertyChanged("EvalGroups");
                }
            }
        }
        public bool IsSelectedOnList
        {
            get { return m_IsSelectedOnList; }
            set
            {
                if (m_IsSelectedOnList != value)
                {
                    m_IsSelectedOnList = value;
                    OnPropertyChanged("IsSelectedOnList");
                }
            }
        }
        #endregion

        public EvalGroup Object { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// Produces one warning per group whose EvaluatorCount is 0, in source order. For example,
        /// groups with counts 2, 0 and 1 yield a single warning for the second group. With no
        /// groups, the view is empty.
        /// </summary>
        public static System.Windows.Data.ListCollectionView GetAllWarnings(EVALGroupsEditorVM evalGroups, DragDropListCollectionView AllEvalGroups)
        {
            System.Collections.ObjectModel.ObservableCollection<Warning> ret = new System.Collections.ObjectModel.ObservableCollection<Warning>();

            // AllEvalGroups must wrap an ObservableCollection of EvalGroupMemberVM, or this cast
            // throws InvalidCastException.
            System.Collections.ObjectModel.ObservableCollection<ViewModels.EvalGroupMemberVM> tmpAreas = (System.Collections.ObjectModel.ObservableCollection<ViewModels.EvalGroupMemberVM>)AllEvalGroups.SourceCollection;
            for (int i = 0; i < tmpAreas.Count; i++)
            {
                var children = tmpAreas[i].Children;
                int evaluatorcount = tmpAreas[i].EvaluatorCount;

                // A model that is not an EvalGroup gives null here, and the warning then carries a
                // null Object.
                EvalGroup evalgroup = tmpAreas[i].Model as EvalGroup;
                if (evaluatorcount == 0)
                    ret.Add(new Warning(evalGroups, evalgroup, "Faltando informar avaliador principal para o grupo."));
            }

            // Returned through its ListCollectionView base type, with no drag or drop handlers
            // attached.
            return new DragDropListCollectionView(ret, null, null, null);
        }
    }
}
