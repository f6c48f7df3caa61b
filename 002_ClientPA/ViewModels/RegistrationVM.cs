/*
 * Registers the application from a key file the user picks. Register reads the file, decrypts and
 * deserializes it into the Registration model, and checks the model with VerifyRegistrationInfo.
 * It then refuses a key whose Id matches the current application registration when that
 * registration has RegisteredApp false. Otherwise it saves the model under an hourglass cursor and
 * makes it the application's registration. The class attribute requires Execute permission on a
 * transaction before this view model can be used.
 */
using System;
using System.Windows;

using MineRex;
using MineRex.Commands;
using MineRex.ViewModels;
using Csla;
using BusinessPA.BusObjects;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// A serializable pair of a member id and its UAMemberType, set once by the constructor and
    /// exposed as public fields.
    /// </summary>
    [Serializable]
    public class UAMemberData
    {
        public string Id;
        public UAMemberType MemberType;

        public UAMemberData(string id, UAMemberType mtype)
        {
            this.Id = id;
            this.MemberType = mtype;
        }
    }
    #region Attributes
    [NeedsAuthorizationAttribute("Registrar o sistema", EntityTypes.Transaction, PermissionTypes.Execute)]
    #endregion Attributes
    /// <summary>
    /// Viewmodel para o objeto de negocio <see cref="BusinessPA.BusObjects.Registration"/>.
    /// </summary>
    public class RegistrationVM : MyCSLAViewModel<Registration>
    {
        #region constructor
        public RegistrationVM()
            : base()
        {
        }
        #endregion Constructors & destructor

        #region Metodos
        public void Register()
        {
            string[] fileNames;

            bool okFile = Util.ShowOpenFileDialog("Informe o arquivo com a informação de registro.", "Chave de registro (*.irg) | *.irg", out fileNames);

            // If the user cancels the dialog, neither the model nor the application registration
            // changes.
            if (!okFile) return;

            // Only the first selected file is read.
            byte[] data = Util.GetFileBytes(fileNames[0]);

            Model = Util.DesserializeObject<Registration>(Util.DecryptBytes(data, (byte[])null));
            
            // Model already holds the decoded key at this point, but an invalid key throws before
            // anything is saved or published.
            if (!Model.VerifyRegistrationInfo()) throw new InfoException("Chave de registro inválida.");

            // If the Id matches the current registration and RegisteredApp is false, the key was
            // cancelled by an unregister operation, so the user is told and nothing is saved.
            if ((Util.App.Registration as Registration).Id == Model.Id && !(Util.App.Registration as Registration).RegisteredApp)
            {
                Util.MessageBox("Estas informações de registro foram canceladas por uma operação de desregistro.",
                Util.App.Title,
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk,
                MessageBoxResult.Cancel,
                MessageBoxOptions.None);
                return;
            }

            using (new WpfHourGlass())
            {
                DoSave();
            }

            // The application switches to the new registration only after DoSave returns without
            // throwing.
            Util.App.Registration = Model;

            Util.MessageBox("Parabéns, registro completado com sucesso!",
                "",
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk,
                MessageBoxResult.Cancel,
                MessageBoxOptions.None);
            
        }
        #endregion Metodos
    }
}
