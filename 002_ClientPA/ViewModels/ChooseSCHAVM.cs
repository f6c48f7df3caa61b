/*
 * Backs a pick-one dialog over the SCHA items returned by colSCHA.GetcolSCHA(), which is called
 * once when the view model is built. The items sit in an ObservableCollection shown through a
 * ListCollectionView. The view's current item drives SelectedSCHA and the enabled state of Select.
 * Select stores the current item in Result and raises CloseNotification, while Close only raises
 * it. The caller inspects Result afterwards, and null means the dialog was closed without a
 * choice.
 */
using System;
using MineRex.ViewModels;
using BusinessPA.BusObjects;
using MineRex.Commands;
using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Data;
using MineRex;
using Microsoft.Win32;
using MineRex.Interactions;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Sets the view model for the ChooseSCHA Control
    /// </summary>
    public class ChooseSCHAVM : MyCSLAViewModel<ListCollectionView>
    {
        #region Properties
        
        /// <summary>
        /// Mode chosen by the caller; stored and announced here with no other use.
        /// </summary>
        private ChooseOpMode m_OpMode;

        private string m_Caption = string.Empty;
       
        private RelayCommand commandClose;

        private RelayCommand commandSelect;

        /// <summary>
        /// Null until Select runs; the caller's way of knowing what was picked.
        /// </summary>
        private SCHA m_Result;

        /// <summary>
        /// Follows the collection view's current item through OnCurrentChanged.
        /// </summary>
        private SCHA m_SelectedSCHA;

        #endregion

        #region ViewModel Constructor

        /// <summary>
        /// Unlike the EVAL chooser, the items are loaded here rather than passed in.
        /// </summary>
        public ChooseSCHAVM(string caption, ChooseOpMode opm)
        {
            m_Caption = caption;

            OpMode = opm;

            // The list is fetched once, so changes made elsewhere afterwards do not appear until a
            // new view model is created.
            var col_scha = new ObservableCollection<SCHA>(colSCHA.GetcolSCHA());

            this.Model = new ListCollectionView(col_scha);
            // Currency changes from the bound grid arrive through this handler.
            this.Model.CurrentChanged += new EventHandler(OnCurrentChanged);

            // Select is enabled only while the view has a current item.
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
        /// Select SCHA selected
        /// </summary>
        public RelayCommand CommandSelect
        {
            get { return commandSelect; }
        }

        /// <summary>
        /// Selected item
        /// </summary>
        public SCHA Result
        {
            get { return m_Result; }
            set 
            {
                // Reference comparison on SCHA.
                if (m_Result != value)
                {
                    m_Result = value;
                    OnPropertyChanged("Result");
                } 
            }
        }

        /// <summary>
        /// Currently selected SCHA
        /// </summary>
        public SCHA SelectedSCHA
        {
            get { return m_SelectedSCHA; }
            set 
            { 
                // Raises a notification only when a different instance is assigned.
                if (m_SelectedSCHA != value)
                {
                    m_SelectedSCHA = value;                    
                    OnPropertyChanged("SelectedSCHA");
                }
            }
        }
        #endregion

        #region Commands

        void CommandClose_Executed(object args)
        {
            try
            {
                // Leaves Result as it was, so a close without selection reports null.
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
                // Result is set before the close notification, so it is already filled when the
                // dialog ends; the as cast yields null for a non-SCHA item.
                this.Result = this.Model.CurrentItem as SCHA;
                CloseNotification.Raise(null);
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);                
            }
        }
        bool CanExecute_CommandSelect(object args)
        {
            // For example, with zero items CurrentItem is null and Select is disabled.
            return (Model.CurrentItem != null);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Copies the view's current item into SelectedSCHA, or null when currency is off the list.
        /// </summary>
        private void OnCurrentChanged(object sender, EventArgs e)
        {
            if (Model.CurrentItem != null)
            {
                SCHA scha = (Model.CurrentItem as SCHA);                   
                    SelectedSCHA = scha;
            }
            else
            {
                SelectedSCHA = null;
            }
        }
        #endregion          
    }
}
