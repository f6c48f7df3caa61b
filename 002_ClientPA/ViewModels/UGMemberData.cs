/*
 * Holds one member's id, parent id and member type as a serializable record whose public fields
 * the constructor fills.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BusinessPA;
using ClientPA.ViewModels;
using System.Windows;

namespace ClientPA.ViewModels
{
    [Serializable]
    public class UGMemberData {
        public String Id;
        public String ParentId;
        public UGMemberType MemberType;

        /// <summary>
        /// Each argument is stored without checks, so null or empty ids pass through unchanged.
        /// </summary>
        public UGMemberData(String id, String parentId, UGMemberType mtype) {
            Id = id;
            ParentId = parentId;
            MemberType = mtype;
        }
    }
}
