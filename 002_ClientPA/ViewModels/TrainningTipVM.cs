/*
 * Backs a dialog that shows a training tip with a caption, tip text and a link, plus a
 * DontShowAgain choice. The constructor builds two commands. One opens Link through the operating
 * system shell. The other asks the view to close by raising CloseNotification. Only Caption raises
 * PropertyChanged; Tip, Link and DontShowAgain are plain auto-properties, so changes made after
 * the view binds are not pushed to it.
 */
using System;
using System.Diagnostics;

using BusinessPA.BusObjects;
using MineRex.ViewModels;
using MineRex.Commands;
using MineRex;
using Csla.Core;
using System.Net.Mail;
using System.Windows;
using MineRex.Interactions;


namespace ClientPA.ViewModels
{
    /// <summary>
    /// Viewmodel para sugestão de treinamento.
    /// </summary>
    public class TrainningTipVM : ViewModelBase
    {
        #region Private instace variables
        private string m_Caption;
        #endregion

        #region Constructor & destructor
        public TrainningTipVM()
            : base()
        {
            commandClose = new RelayCommand(CommandClose_Executed, CanExecute_CommandClose);
            commandGoToLink = new RelayCommand(CommandGoToLink_Executed, CanExecute_CommandGoToLink);
        }
        #endregion Constructor & destructor

        #region Properties
        public String Caption
        {
            get { return m_Caption; }
            set
            {
                // The notification is raised only when the caption really changes.
                if (m_Caption != value)
                {
                    m_Caption = value;
                    OnPropertyChanged("Caption");
                }
            }
        }


        private RelayCommand commandGoToLink;
        public RelayCommand CommandGoToLink { get { return commandGoToLink; } }

        private RelayCommand commandClose;
        public RelayCommand CommandClose { get { return commandClose; } }
        #endregion Properties

        #region Fields
        /// <summary>
        /// These auto-properties raise no change notification, so set them before the view reads
        /// them.
        /// </summary>
        public string Tip { get; set; }
        public string Link { get; set; }
        public bool DontShowAgain { get; set; }
        #endregion Fields

        #region Commands
        private void CommandGoToLink_Executed(object args)
        {
            try
            {
                // UseShellExecute true lets the operating system open Link with its registered
                // handler, for example a web address in the default browser. A null or empty Link
                // makes the call throw, and the catch reports that.
                Process.Start(new ProcessStartInfo(Link) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        /// <summary>
        /// The link command is always enabled, even when Link is empty. The failure then shows up
        /// as an error message when the command runs.
        /// </summary>
        private bool CanExecute_CommandGoToLink(object args)
        {
            return true;
        }
        #endregion Commands

        #region Commands
        private void CommandClose_Executed(object args)
        {
            try
            {
                // Closing is only requested here; DontShowAgain is not read or stored by this
                // method.
                CloseNotification.Raise(null);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        private bool CanExecute_CommandClose(object args)
        {
            return true;
        }
        #endregion Commands
    }
}
