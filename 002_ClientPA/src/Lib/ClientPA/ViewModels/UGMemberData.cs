using System;
using Lorsavan.Library;
using Lorsavan.Library.Interface;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using C1.WPF;
using C1.WPF.Grid.DetailVisuals;
using C1.WPF.Grid;
using BusinessPA;
using ClientPA.ViewModels;
using ClientPA.View.Misc;
using System.Windows;

namespace ClientPA.ViewModels
{
    [Serializable]
    public class UGMemberData {
        public String Id;
        public String ParentId;
        public UGMemberType MemberType;

        public UGMemberData(String id, String parentId, UGMemberType mtype) {
            Id = id;
            ParentId = parentId;
            MemberType = mtype;
        }
    }
}
