/*
 * Pairs a string identifier with a member type in a serializable data record.
 */
using System;

namespace ClientPA.ViewModels
{
    [Serializable]
    public class EvalGroupMemberData
    {

        public string Id;
        public EvalGroupMemberType MemberType;
        // Constructor 
        public EvalGroupMemberData(string id, EvalGroupMemberType mtype)
        {
            // Arguments are stored as given, so a null id is accepted.
            Id = id;
            MemberType = mtype;
        }
    }
}
