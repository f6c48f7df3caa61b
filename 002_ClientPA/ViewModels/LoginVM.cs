/*
 * Drives the modal login dialog. Show builds the view and this view model, waits on ShowDialog,
 * and returns the view model so the caller can inspect the outcome. The login command asks the
 * Login model for a principal and rejects unauthenticated or inactive users. When the user is
 * flagged for it, the command also forces a password change. Only after all of that does it set
 * Csla.ApplicationContext.User and raise the close notification. Password recovery looks up the
 * stored question for the typed login id, compares the typed answer without regard to case or
 * surrounding spaces, and shows the result, while the import command hands off to a temporary
 * ServerCfgVM.
 */
using System;
using System.Security.Principal;
using System.Windows;
using Csla;
using Csla.Wpf;
using MineRex;
using MineRex.Commands;
using MineRex.Interactions;
using MineRex.ViewModels;
using BusinessPA;
using BusinessPA.DAL;
using BusinessPA.BusObjects;
using ClientPA.Views;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// View model over a Login business object; every command handler catches its own exceptions
    /// and shows them through Util.ShowEventHandlerError, so failures end as messages rather than
    /// escaping the command.
    /// </summary>
    public class LoginVM:
        MyCSLAViewModel<Login>
    {
        #region Members

        #region Commands

        /// <summary>
        /// Set once in the constructor; the property has no setter and raises no change
        /// notification, so the view only ever sees the initial value.
        /// </summary>
        private Boolean m_DefaultUserVisible;
        public Boolean DefaultUserVisible
        {
            get { return this.m_DefaultUserVisible; } 
        }
        private RelayCommand commandImport;
        public RelayCommand CommandImport
        {
            get
            {
                return this.commandImport;
            }
        }

        /// <summary>
        /// Assigned by the login command before any of its checks, so after a rejected attempt
        /// (unauthenticated, inactive, or password left unchanged) it can still hold that rejected
        /// principal.
        /// </summary>
        private MyPrincipal m_Principal;
        public MyPrincipal Principal
        {
            get
            {
                #region  Condições de Acesso

                #endregion  Condições de Acesso

                return this.m_Principal;
            }
            set
            {
                #region  Condições de Acesso

                if (this.m_Principal != value)
                {
                    this.m_Principal = value;
                }

                #endregion  Condições de Acesso
            }
        }

        private RelayCommand commandRecoverPassword;
        public RelayCommand CommandRecoverPassword
        {
            get
            {
                return this.commandRecoverPassword;
            }
        }

        private RelayCommand commandClose;
        public RelayCommand CommandClose
        {
            get
            {
                return this.commandClose;
            }
        }

        private RelayCommand commandLogin;
        public RelayCommand CommandLogin
        {
            get
            {
                return this.commandLogin;
            }
        }

        #endregion Commands

        #region Properties

        /// <summary>
        /// Window title derived from the application title, e.g. an application titled "PA" gives
        /// "PA - Login".
        /// </summary>
        public string Caption
        {
            get { return Util.App.Title + " - Login"; }
        }

        #endregion Properties
        #endregion Members

        #region Constructor(s)
        /// <summary>
        /// Private, so instances are created only by Show. A new Login model may already carry
        /// credentials; only when both LoginId and Password equal the literal ADMIN is the
        /// default-user hint made visible.
        /// </summary>
        private LoginVM()
        {
            this.Model = Login.NewLogin();
            if (this.Model.LoginId == "ADMIN" && this.Model.Password == "ADMIN")
            {
                this.m_DefaultUserVisible = true;
            }
            else
            {
                this.m_DefaultUserVisible = false;
            }

            // Commands are built after Model is assigned because CanExecute_CommandLogin reads
            // Model.IsValid.
            this.commandImport = new RelayCommand(this.CommandImport_Executed, this.CanExecute_CommandImport);

            this.commandLogin = new RelayCommand(this.CommandLogin_Executed, this.CanExecute_CommandLogin);
            this.commandClose = new RelayCommand(this.CommandClose_Executed, this.CanExecute_CommandClose);
            this.commandRecoverPassword = new RelayCommand(this.CommandRecoverPassword_Executed, this.CanExecute_CommandRecoverPassword);
        }
        #endregion Constructor(s)

        #region Methods
        #region Command Members

        /// <summary>
        /// A throwaway ServerCfgVM is created only to run its import command; nothing from it is
        /// kept afterwards.
        /// </summary>
        private void CommandImport_Executed(object args)
        {
            try
            {
                ServerCfgVM cfg = new ServerCfgVM();
                cfg.CommandImport.Execute(null);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private Boolean CanExecute_CommandImport(Object args)
        {
            return true;
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, so the returned view model already reflects
        /// whatever the dialog did, including Principal.
        /// </summary>
        public static LoginVM Show()
        {
            LoginVM LoginVMResult = null;
            LoginVw win = new LoginVw();
            LoginVMResult = new LoginVM();
            win.DataContext = LoginVMResult;
            win.ShowDialog();
            return LoginVMResult;
        }

        /// <summary>
        /// Signals failures by throwing: WarningException when no recovery data exists for the
        /// login id, InfoException when no question is stored. CommandRecoverPassword_Executed
        /// catches and displays both.
        /// </summary>
        public void AskPasswordRecoveryQuestion()
        {
            PSWRecoveryInfoData pswinfo = cmdGetPSWRecoveryInfo.Execute(this.Model.LoginId);
            if (pswinfo == null)
            {
                throw new WarningException(
                    "Não foram encontradas informações para o login: '" +
                    this.Model.LoginId + "'." + Environment.NewLine +
                    "Verifique se digitou o login corretamente.");
            }
            if (String.IsNullOrEmpty(pswinfo.PasswordRecoveryQuestion))
            {
                throw new InfoException(
                    "Não há pergunta de recuperação da senha cadastrada.");
            }
            InteractionInputBox interaction = Util.ShowInputBox(
                this.GenericInteractionNotification,
                pswinfo.PasswordRecoveryQuestion,
                "", Util.App.Title,
                true, ModalityType.ApplicationModal);

            // Cancel ends without a message. Otherwise both answers are trimmed and upper-cased
            // before comparing, so a typed " blue " matches a stored "Blue".
            if (interaction.Result == InteractionMsgboxButton.Cancel)
            {
                return;
            }
            else if (interaction.Response.Trim().ToUpper() ==
                pswinfo.PasswordRecoveryAnswer.Trim().ToUpper())
            {
                // On a correct answer the stored password itself is displayed in an information
                // box.
                Util.ShowMsgBox(
                    this.GenericInteractionNotification,
                    "A senha de login é: " +
                    pswinfo.Password, Util.App.Title,
                    InteractionMsgboxButton.OK,
                    MessageBoxImage.Information,
                    InteractionMsgboxButton.OK,
                    ModalityType.ApplicationModal);
            }
            else
            {
                Util.ShowMsgBox(
                    this.GenericInteractionNotification,
                    "Resposta incorreta à pergunta " +
                    "para recuperação da senha de proteção.",
                    Util.App.Title,
                    InteractionMsgboxButton.OK,
                    MessageBoxImage.Information,
                    InteractionMsgboxButton.OK,
                    ModalityType.ApplicationModal);
            }
        }

        /// <summary>
        /// A null, empty or whitespace-only login id is rejected with a WarningException that the
        /// catch below displays, exactly like errors thrown by the recovery lookup.
        /// </summary>
        private void CommandRecoverPassword_Executed(Object args)
        {
            try
            {
                if (this.Model.LoginId != null &&
                    this.Model.LoginId.Trim().Length > 0)
                {
                    this.AskPasswordRecoveryQuestion();
                }
                else
                {
                    throw new WarningException(
                        "Digite a identificação de login para a pesquisa da senha.");
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private Boolean CanExecute_CommandRecoverPassword(Object args)
        {
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order: authenticated, active, then forced password change.
        /// ApplicationContext.User is set and the dialog closed only when every check passes; each
        /// early return leaves the dialog open for another try.
        /// </summary>
        private void CommandLogin_Executed(Object args)
        {
            try
            {
                Principal = this.Model.DoLogin();

                // Bad credentials come back as an unauthenticated identity rather than an
                // exception, so they are turned into an InfoException here for the catch to show.
                if (!Principal.Identity.IsAuthenticated)
                {
                    throw new InfoException("Erro no login. A informação de login ou senha é inválida ou o usuário foi desativado ou excluído.");
                }

                // Relies on the identity produced by DoLogin being a MyIdentity that carries the
                // User record.
                User user = ((MyIdentity)(Principal.Identity)).User;

                if (!user.Active)
                {
                    Util.MessageBox(
                        "O usuário está desativado e não pode fazer login."
                        + Environment.NewLine
                        + "Em caso de dúvida, procure um usuário administrador.",
                        Util.App.Title,
                        MessageBoxButton.OK, MessageBoxImage.Information,
                        MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }

                // A user flagged to change the password must do it before getting in; leaving it
                // unchanged or a failed save returns before the application user is set.
                if (user.MustChangePassword)
                {
                    Util.MessageBox(
                        "Foi definido que o usuário deve alterar a senha no primeiro login."
                        + " Altere sua senha na janela que será mostrada a seguir.",
                        Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Information,
                        MessageBoxResult.Cancel, MessageBoxOptions.None);
                    UserPasswordVM vm = new UserPasswordVM(false);

                    // Unwinds the user's pending edit levels down to zero before handing it to the
                    // password panel; the body runs at least once, even when EditLevel is already
                    // zero.
                    do
                        user.CancelEdit();
                    while (user.EditLevel > 0);
                    vm.Model = user;
                    GenericInteractionRequestEventArgs evt = new GenericInteractionRequestEventArgs(
                        vm, ModalityType.ApplicationModal,
                        Util.App.Title + " - Altere a senha",
                        InteractionRequestType.Panel,
                        typeof(UserPasswordVw), this);
                    // Shows the password panel application-modal; the comparison below reads what
                    // the panel left in NewPassword.
                    GenericInteractionNotification.Raise(evt);
                    // A NewPassword equal to the current Password counts as no change and blocks
                    // the login.
                    if (user.NewPassword != user.Password)
                    {
                        // OldPassword is captured before ApplyEdit and the UserVM constructor and
                        // written back after them, so Save sees the value held before those two
                        // steps.
                        string text = user.OldPassword;
                        user.MustChangePassword = false;
                        user.ApplyEdit();

                        UserVM userVM = new UserVM(user);
                        user.OldPassword = text;
                        userVM.Save(true);

                        // A save error leaves Error set; returning here keeps the application user
                        // unset and the dialog open.
                        if (userVM.Error != null)
                            return;
                    }
                    else
                    {
                        Util.MessageBox(
                            "A senha não foi alterada. O login não pode ser feito.",
                            Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Information,
                            MessageBoxResult.Cancel, MessageBoxOptions.None);
                        return;
                    }
                }

                // Reached only after all checks passed; from here the principal is the current
                // CSLA user for the rest of the application.
                Csla.ApplicationContext.User = Principal;

                this.CloseNotification.Raise(null);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Login stays disabled until the Login model reports itself valid.
        /// </summary>
        private Boolean CanExecute_CommandLogin(Object args)
        {
            return this.Model.IsValid;
        }

        /// <summary>
        /// Closing this way never touches ApplicationContext.User, so a caller of Show can tell it
        /// apart from a successful login.
        /// </summary>
        private void CommandClose_Executed(Object args)
        {
            try
            {
                this.CloseNotification.Raise(null);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private Boolean CanExecute_CommandClose(Object args)
        {
            return true;
        }
        #endregion Command Members
        #endregion Methods

    }
}
