/*
 * Lets the user pick evaluation processes for a report. The loaded list sits in Model, and picked
 * items are copied into SelectedEvals, which can be trimmed again. Generate Report requires at
 * least one pick, clears Canceled and closes the window. Close only closes, so Canceled stays
 * true, and a caller reading it afterwards can tell the two outcomes apart.
 */
using System;
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using MineRex.Commands;
using MineRex.Interactions;
using MineRex;
using MineRex.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.ComponentModel;


namespace ClientPA.ViewModels
{
    public class MultiEvalSelectionVM : ViewModelBase
    {
        #region Fields

        bool m_Canceled;

        ListCollectionView m_SelectedEvals;

        RelayCommand commandGenerateReport;
        RelayCommand commandClose;
        RelayCommand commandAddSelected;
        RelayCommand commandRemoveSelected;

        #endregion


        #region Constructors

        public MultiEvalSelectionVM()
            : base()
        {
            // Starts as canceled, so any close other than a successful Generate Report counts as a
            // cancel.
            Canceled = true;
            // The loaded evaluations become Model, which the add handler reads back as an EVALData
            // array.
            this.Model = BusinessPA.BusObjects.cmdGetMultiEvalInfo.Execute();
            commandClose = new RelayCommand(CommandClose_Executed, CanExecute_CommandClose);
            commandGenerateReport = new RelayCommand(CommandGenerateReport_Executed, CanExecute_CommandGenerateReport);
            commandAddSelected = new RelayCommand(CommandAddSelected_Executed, CanExecute_CommandAddSelected);
            commandRemoveSelected = new RelayCommand(CommandRemoveSelected_Executed,CanExecute_CommandRemoveSelected);
        }

        #endregion


        #region Properties

        public bool Canceled
        {
            get
            {
                return m_Canceled;
            }
            set
            {
                m_Canceled = value;
            }
        }

        public ListCollectionView SelectedEvals
        {
            get
            {
                // Created on first read over an empty list and sorted by RefStartDate ascending.
                // The handlers below rely on the source staying a List<EVALData>.
                if (m_SelectedEvals == null)
                {
                    m_SelectedEvals = new ListCollectionView(new List<EVALData>());
                    m_SelectedEvals.SortDescriptions.Add(new SortDescription("RefStartDate", ListSortDirection.Ascending));
                }

                return m_SelectedEvals;
            }
            set
            {
                if (m_SelectedEvals != value)
                {
                    m_SelectedEvals = value;
                    OnPropertyChanged("SelectedEvals");
                }
            }
        }

        public RelayCommand CommandGenerateReport
        {
            get { return commandGenerateReport; }
        }

        public RelayCommand CommandClose
        {
            get { return commandClose; }
        }

        public RelayCommand CommandAddSelected
        {
            get { return commandAddSelected; }
        }

        public RelayCommand CommandRemoveSelected
        {
            get { return commandRemoveSelected; }
        }

        #endregion


        #region Command handlers

        void CommandRemoveSelected_Executed(object args)
        {
            try
            {
                // remove the selected evals one by one through the view
                for (int i = 0; i < SelectedEvals.Count; i++)
                {
                    // This indexes the source list, whose order differs from the sorted view, and
                    // removes by item. After a removal, i is stepped back so that the item shifted
                    // into that slot is checked. For example, with [a*, b, c*], a goes at i=0, b
                    // is kept, and c goes at i=1, leaving [b].
                    EVALData ev = (SelectedEvals.SourceCollection as List<EVALData>)[i];

                    if (ev.IsSelected)
                    {
                        // Removing through the view also takes the item out of its source list.
                        SelectedEvals.Remove(ev);
                        i--;
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        bool CanExecute_CommandRemoveSelected(object args)
        {
            return true;
        }

        /// <summary>
        /// Copies selected items from Model into SelectedEvals. If Model is not an EVALData array,
        /// the cast gives null and the loop throws into the catch.
        /// </summary>
        void CommandAddSelected_Executed(object args)
        {
            try
            {
                // retrieve the evals from the left
                var evals = Model as EVALData[];

                // iterate over the selected
                for (int i = 0; i < evals.Length; i++)
                {
                    EVALData ev = evals[i];

                    // Only selected items whose Id is not already on the right are added, so
                    // picking the same process twice adds it once. The copy from Util.DeepCopy is
                    // stored rather than ev itself. Because it goes straight into the source list,
                    // the view is not notified, hence the Refresh after the loop.
                    if (ev.IsSelected &&
                        (from eval in (SelectedEvals.SourceCollection as List<EVALData>)
                         where eval.Id == ev.Id
                         select eval).FirstOrDefault() == null)
                    {
                        (SelectedEvals.SourceCollection as List<EVALData>).Add(Util.DeepCopy<EVALData>(ev));
                    }
                }

                // refresh the lists
                SelectedEvals.Refresh();
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        bool CanExecute_CommandAddSelected(object args)
        {
            return true;
        }

        void CommandGenerateReport_Executed(object args)
        {
            try
            {
                // check if there is any eval to report about
                if (SelectedEvals.Count == 0)
                {
                    Util.MessageBox("Faltando selecionar os processos de avaliação " +
                                    "a serem usados na geração do relatório.",
                                    "",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Asterisk,
                                    MessageBoxResult.Cancel,
                                    MessageBoxOptions.None);
                    return;
                }

                // Canceled is cleared before the close is raised, so it is already false when the
                // window closes.
                Canceled = false;
                CloseNotification.Raise(null);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        bool CanExecute_CommandGenerateReport(object args)
        {
            return true;
        }

        void CommandClose_Executed(object e)
        {
            try
            {
                CloseNotification.Raise(null);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        bool CanExecute_CommandClose(object args)
        {
            return (true);
        }

        #endregion
    }
}
