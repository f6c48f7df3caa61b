/*
 * Backs a pick-one dialog over a list of EVALData that the caller supplies. The list is copied
 * into an ObservableCollection and shown through a ListCollectionView. The view's current item is
 * mirrored into SelectedEVAL by the CurrentChanged handler and also decides whether Select is
 * enabled. Select copies the current item into Result and raises CloseNotification. Close raises
 * it without touching Result, so the caller reads Result after the dialog ends and gets null when
 * nothing was chosen.
 */
using System;
using System.Collections.Generic;
using MineRex.ViewModels;
using BusinessPA.BusObjects;
using MineRex.Commands;
using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Data;
using MineRex;
using Microsoft.Win32;
using MineRex.Interactions;
using BusinessPA.DAL;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Sets the view model for the ChooseEVAL Control
    /// </summary>
    public class ChooseEVALVM : MyCSLAViewModel<ListCollectionView>
    {
        #region Properties

        /// <summary>
        /// Mode passed in by the caller; this class only stores it and raises notifications.
        /// </summary>
        private ChooseOpMode m_OpMode;

        private string m_Caption = string.Empty;
       
        private RelayCommand commandClose;

        private RelayCommand commandSelect;

        /// <summary>
        /// Stays null unless Select runs, which lets the caller tell a choice from a plain close.
        /// </summary>
        private EVALData m_Result;

        /// <summary>
        /// Mirror of the view's current item, kept in step by OnCurrentChanged.
        /// </summary>
        private EVALData m_SelectedEVAL;

        #endregion

        #region ViewModel Constructor

        /// <summary>
        /// col must not be null, because the ObservableCollection constructor throws
        /// ArgumentNullException on a null list.
        /// </summary>
        public ChooseEVALVM(string caption, ChooseOpMode opm, List<EVALData> col)
        {
            m_Caption = caption;

            OpMode = opm;

            // Copies the item references into a new collection, so later adds or removes on the
            // caller's list do not reach this view.
            var col_eval = new ObservableCollection<EVALData>(col);

            this.Model = new ListCollectionView(col_eval);
            // Hooked after the view is built, so every later currency move updates SelectedEVAL.
            this.Model.CurrentChanged += new EventHandler(OnCurrentChanged);

            // Select's availability depends on the current item, see CanExecute_CommandSelect.
            commandSelect = new RelayCommand(this.CommandSelect_Executed, this.CanExecute_CommandSelect);
            commandClose = new RelayCommand(CommandClose_Executed, CanExecute_CommandClose);
        }
        #endregion

        #region ViewModel Properties

        /// <summary>
        /// Caption for this Collection Scale
        /// </summary>
        public string Caption
        {
            get { return m_Caption; }
            set
            {
                // String comparison is by value, so setting an equal caption raises no
                // notification.
                if (m_Caption != value)
                {
                    m_Caption = value;
                    OnPropertyChanged("Caption");
                }
            }
        }

        public ChooseOpMode OpMode
        {
            get { return m_OpMode; }
            set
            {
                if (m_OpMode != value)
                {
                    m_OpMode = value;
                    OnPropertyChanged("OpMode");
                }
            }
        }

        /// <summary>
        /// Close control
        /// </summary>
        public RelayCommand CommandClose
        {
            get { return commandClose; }
        }

        /// <summary>
        /// Select EVAL selected
        /// </summary>
        public RelayCommand CommandSelect
        {
            get { return commandSelect; }
        }

        /// <summary>
        /// Selected item
        /// </summary>
        public EVALData Result
        {
            get { return m_Result; }
            set 
            {
                // Reference comparison on EVALData.
                if (m_Result != value)
                {
                    m_Result = value;
                    OnPropertyChanged("Result");
                } 
            }
        }

        /// <summary>
        /// Currently selected EVAL
        /// </summary>
        public EVALData SelectedEVAL
        {
            get { return m_SelectedEVAL; }
            set 
            {
                if (m_SelectedEVAL != value)
                {
                    m_SelectedEVAL = value;
                    OnPropertyChanged("SelectedEVAL");
                }
            }
        }
        #endregion

        #region Commands

        void CommandClose_Executed(object args)
        {
            try
            {
                // Closes without setting Result, so it stays at its previous value (null if Select
                // never ran).
                CloseNotification.Raise(null);
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);                
            }
        }
        bool CanExecute_CommandClose(object args)
        {
            return true;
        }

        void CommandSelect_Executed(object args)
        {
            try
            {
                // The as cast gives null if the current item is not an EVALData.
                this.Result = this.Model.CurrentItem as EVALData;
                CloseNotification.Raise(null);
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);                
            }
        }
        bool CanExecute_CommandSelect(object args)
        {
            // Disabled on an empty list or when currency sits before the first or after the last
            // item, since CurrentItem is then null.
            return (Model.CurrentItem != null);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Keeps SelectedEVAL equal to the view's current item, and clears it when there is no
        /// current item.
        /// </summary>
        private void OnCurrentChanged(object sender, EventArgs e)
        {
            if (Model.CurrentItem != null)
            {
                EVALData eval = Model.CurrentItem as EVALData;                   
                SelectedEVAL = eval;                
            }
            else
            {
                SelectedEVAL = null;
            }
        }
        #endregion          
    }
}
