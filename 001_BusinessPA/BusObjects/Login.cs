using System;
using Csla;
using Csla.Validation;
using BusinessPA.DAL;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// Dados de login digitados pelo usuário. Faz a autenticação através de <see cref="MyIdentity"/>.
    /// </summary>
    [Serializable]
    public class Login : BusinessBase<Login>
    {
        #region Properties

        public static readonly PropertyInfo<string> LoginIdProperty = RegisterProperty<string>(new PropertyInfo<string>("LoginId", "Login"));
        public string LoginId
        {
            get { return GetProperty(LoginIdProperty); }
            set { SetProperty(LoginIdProperty, value); }
        }

        public static readonly PropertyInfo<string> PasswordProperty = RegisterProperty<string>(new PropertyInfo<string>("Password", "Senha"));
        public string Password
        {
            get { return GetProperty(PasswordProperty); }
            set { SetProperty(PasswordProperty, value); }
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Private, so instances are built through NewLogin and the data portal, which runs
        /// DataPortal_Create.
        /// </summary>
        private Login()
        { }

        public static Login NewLogin()
        {
            return DataPortal.Create<Login>();
        }

        /// <summary>
        /// Autentica o usuário e retorna o principal com a sua identidade.
        /// </summary>
        public MyPrincipal DoLogin()
        {
            return new MyPrincipal(MyIdentity.GetIdentity(LoginId, Password));
        }

        #endregion

        #region Validation Rules

        protected override void AddBusinessRules()
        {
            // StringRequired fails on null or empty text, so a login with either field blank is
            // invalid.
            ValidationRules.AddRule(CommonRules.StringRequired, LoginIdProperty);
            ValidationRules.AddRule(CommonRules.StringRequired, PasswordProperty);
        }

        #endregion

        #region Data Access

        /// <summary>
        /// Enquanto o usuário padrão é o único, o login vem preenchido com ele.
        /// </summary>
        [RunLocal]
        protected override void DataPortal_Create()
        {
            // Property checks are bypassed while the defaults are loaded, so the rules are run
            // explicitly below once the values are set.
            using (BypassPropertyChecks)
            {
                // When the command returns null, both fields stay empty and the StringRequired
                // rules mark the object invalid.
                UserData defaultUser = cmdGetDefaultUserIfNeeded.Execute("ADMIN");
                if (defaultUser != null)
                {
                    LoginId = defaultUser.LoginId;
                    Password = defaultUser.Password;
                }
            }
            ValidationRules.CheckRules();
        }

        #endregion
    }
}
