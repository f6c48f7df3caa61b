/*
 * A flat serializable record of a factor's basic columns without phrases; Active may be null.
 */
using System;

namespace BusinessPA.DAL
{
    [Serializable]
    public class AVFInfoData
    {
        public string Id;
        public string Description;
        public string Meaning;
        public System.Nullable<bool> Active;
        public int ConcurrencyId;
    }
}
