using System;
using System.Security.Principal;
using BusinessPA.DAL;
using Csla;
using Csla.Core;
using Csla.Security;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// Identidade do usuário para uso na "cabine" (banco de dados local). Esta cabine é uma implementação customizada
    /// do padrão CSLA.NET de autenticação de usuários.
    /// </summary>
    [Serializable]
    public class MyIdentity : CslaIdentity, ICloneable
    {
        /// <summary>
        /// Identificação do usuário.
        /// </summary>
        public string LoginId { get; private set; }

        /// <summary>
        /// Dados do usuário.
        /// </summary>
        public User User { get; private set; }

        /// <summary>
        /// Construtor.
        /// </summary>
        private MyIdentity()
        {
        }

        /// <summary>
        /// Retorna uma identidade autenticada.
        /// </summary>
        /// <param name="loginId">identificação do usuário.</param>
        /// <param name="psw">senha do usuário.</param>
        public static IIdentity GetIdentity(string loginId, string psw)
        {
            // A wrong login or password does not throw. It returns an identity whose
            // IsAuthenticated is false.
            return DataPortal.Fetch<MyIdentity>(new UsernameCriteria(loginId, psw));
        }

        /// <summary>
        /// Popula a identidade com os dados do usuário pesquisando no banco de dados e autentica o usuário.
        /// </summary>
        /// <param name="criteria">Critério de busca.</param>
        protected override void DataPortal_Fetch(object criteria)
        {
            bool isAuthenticated = false;
            var userCriteria = criteria as UsernameCriteria;
            MyIdentityData identityData = null;

            using (IDALPA dal = DALManager.GetDAL())
            {
                identityData = dal.GetIdentityByLoginId(userCriteria.Username);
                dal.CommitTransaction();

                // A missing user or an empty stored password leaves the identity unauthenticated.
                // Such a login falls to the else branch below.
                if (identityData.User != null && !string.IsNullOrEmpty(identityData.User.Password))
                {
                    // Ordinal comparison makes the password match exact and case-sensitive. A user
                    // with an empty Name is never authenticated, even when the password matches.
                    identityData.IsAuthenticated = (string.Equals(userCriteria.Password, identityData.User.Password, StringComparison.Ordinal)
                        && !string.IsNullOrEmpty(identityData.User.Name));

                    if (identityData.IsAuthenticated)
                    {
                        isAuthenticated = true;
                        this.LoginId = userCriteria.Username;
                        this.User = User.NewUser(identityData.User);
                    }
                }
            }

            if (isAuthenticated)
            {
                Name = identityData.User.Name;
                IsAuthenticated = true;
                AuthenticationType = identityData.AuthenticationType;
                // Roles are copied into a MobileList so they serialize with the identity.
                Roles = new MobileList<string>(identityData.Roles);
            }
            else //nao autenticou
            {
                Name = string.Empty;
                IsAuthenticated = false;
                // AuthenticationType is read on both paths, so GetIdentityByLoginId must return an
                // object even for an unknown login.
                AuthenticationType = identityData.AuthenticationType;
                Roles = null;
            }
        }
    }
}
