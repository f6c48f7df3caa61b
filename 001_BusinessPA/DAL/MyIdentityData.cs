/*
 * A serializable snapshot of an identity: an authentication flag, its type, the user record and
 * role names as plain fields.
 */
using System;

namespace BusinessPA.DAL
{
    [Serializable]
    public class MyIdentityData
    {
        public bool IsAuthenticated;
        public string AuthenticationType;
        public UserData User;
        public string[] Roles;
    }
}
