using System;
using BusinessPA.BusObjects;

namespace ClientPA.ViewModels
{
    /// <summary>What changed in the factor editor (AVFEditorVM.AVFEditorChanged): the feedback editors follow it.</summary>
    public class AVFEditorChangedArgs : EventArgs
    {
        /// <summary>
        /// ChangeType decides which of OldItem and NewItem is null.
        /// </summary>
        public AVFEditorChangedArgs(AVFEditorChangeType changeType, AVF oldItem, AVF newItem)
        {
            ChangeType = changeType;
            OldItem = oldItem;
            NewItem = newItem;
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public AVFEditorChangeType ChangeType { get; private set; }
        /// <summary>The factor before the change (null when added).</summary>
        public AVF OldItem { get; private set; }
        /// <summary>The factor after the change (null when deleted).</summary>
        public AVF NewItem { get; private set; }
    }
}
