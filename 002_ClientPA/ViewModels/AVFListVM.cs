/*
 * Wraps one AVF for display in the AVF list and hands every drag-and-drop call to the parent
 * DISCAVFEXVM, which does the real work. TargetType has no storage of its own and reads and writes
 * the parent's value, so the parent always holds the current drop target. A mouse move on this
 * list stamps that target before the parent handles it.
 */
using BusinessPA.BusObjects;
using BusinessPA.DAL;
using ClientPA.Behaviours;
using MineRex.ViewModels;
using MineRex.Commands;
using static MineRex.Util;
using System.Windows;
using MineRex;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Sets the view model for the AVF selected on DISCAVF external grid
    /// </summary>
    public class AVFListVM : MyCSLAViewModel<AVF>, IDragDropViewModel, IDropTarget
    {
        #region Declarations

        /// <summary>
        /// Parent view model that receives every drag-and-drop call; it is set by the constructor.
        /// </summary>
        private DISCAVFEXVM m_Parent;

        #endregion

        public AVFListVM(AVF model, DISCAVFEXVM parent)
        {
            Model = model;
            // Assigned through the property so a change notification is raised.
            Parent = parent;
        }

        /// <summary>
        /// Set Parent view model
        /// </summary>
        public DISCAVFEXVM Parent
        {
            get { return m_Parent; }
            set
            {
                // Reference comparison, so reassigning the same parent raises no notification.
                if (m_Parent != value)
                {
                    m_Parent = value;
                    OnPropertyChanged("Parent");
                }
            }
        }

        /// <summary>
        /// controls whether bottom area is allowed or not 
        /// </summary>
        public bool ControlKeyPressed { get; set; }

        #region IDragDropViewModel Members

        public void HandleDrop(object data)
        {
            // The drop is handled entirely by the parent.
            Parent.HandleDrop(data);
        }

        public void HandleDragEnter(object data, out MineRex.ViewModels.DragDropEffectsVM effect)
        {
            Parent.HandleDragEnter(data, out effect);
        }

        public void HandleMouseMove(out object data, out MineRex.ViewModels.DragDropEffectsVM effect)
        {
            // Must come before the delegation, so the parent's mouse-move handling sees the drag
            // as starting in the AVF list.
            Parent.TargetType = UAFocusedObjectType.DISCAVFEX_AVFList;
            Parent.HandleMouseMove(out data, out effect);
        }

        public UAFocusedObjectType TargetType
        {
            // Passes straight through to the parent, so every child view model sharing this parent
            // shares one value.
            get { return Parent.TargetType; }
            set { Parent.TargetType = value; }
        }

        #endregion
    }
}
