using System;
using System.Security.Principal;
using Csla.Security;

namespace BusinessPA.BusObjects
{
    /// <summary>
    /// Principal do usuário. Esta implementação customizada não faz nada especial, apenas herda BusinessPrincipalBase.
    /// </summary>
    [Serializable]
    public class MyPrincipal : BusinessPrincipalBase
    {
        /// <summary>
        /// Construtor.
        /// </summary>
        /// <param name="identity"></param>
        internal MyPrincipal(IIdentity identity)
            : base(identity)
        { }
    }
}
