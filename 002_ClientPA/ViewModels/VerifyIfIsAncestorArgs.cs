/*
 * Event arguments holding a writable flag and an object, which start as false and null.
 */
using System;

namespace ClientPA.ViewModels
{
    public class VerifyIfIsAncestorArgs : EventArgs
    {
        #region Properties
        public bool IsAncestor { get; set; }
        public object Ancestor { get; set; }
        #endregion
        #region Constructors
        public VerifyIfIsAncestorArgs()
        {

        }
        #endregion

    }
}
