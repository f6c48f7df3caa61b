/*
 * Models one entry of a function list: a name, tooltip text, a feedback scope, an optional typed
 * parameter, and a command that closes a tooltip. For drag and drop it forwards to the owning
 * DISCAVFEXVM. Before a drag move it marks the function list as the source type, and drops onto an
 * entry do nothing. None of its setters raise change notifications.
 */
using System;
using MineRex.Commands;
using System.Windows;
using MineRex;
using MineRex.Interactions;
using BusinessPA.DAL;
using BusinessPA.BusObjects;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using MineRex.ViewModels;


namespace ClientPA.ViewModels
{
     /// <summary>
     /// Parent must be set before any drag handling or any TargetType access, since those members
     /// call it directly and a null Parent throws.
     /// </summary>
     public class Function : IDragDropViewModel, ClientPA.Behaviours.IDropTarget
     {
        RelayCommand commandCloseToolTip;

        string m_Name;
        string m_ToolTip;
        FeedbackScope m_Scope;
        System.Type m_ParameterType;
        object m_Parameter;
        DISCAVFEXVM m_Parent;

        public Function(string name, string toolTip, FeedbackScope scope)
         {
             m_Name = name;
             m_ToolTip = toolTip;
             m_Scope = scope;
             commandCloseToolTip = new RelayCommand(CommandCloseToolTip_Executed);
         }

         public RelayCommand CommandCloseToolTip
         {
             get { return commandCloseToolTip; }
         }

         /// <summary>
         /// The command parameter is expected to be the ToolTip itself. Any other argument makes
         /// the cast yield null, and the resulting exception is shown through
         /// ShowEventHandlerError.
         /// </summary>
         void CommandCloseToolTip_Executed(object args)
         {
             try
             {
                 (args as ToolTip).IsOpen = false;
             }
             catch (Exception ex)
             {
                 Util.ShowEventHandlerError(ex);
             }
         }

         public string Name
         {
             get
             {
                 return m_Name;
             }
             set
             {
                 if (m_Name != value)
                     m_Name = value;
             }
         }

         public string ToolTip
         {
             get
             {
                 return m_ToolTip;
             }
             set
             {
                 if (m_ToolTip != value)
                     m_ToolTip = value;
             }
         }

         public FeedbackScope Scope
         {
             get
             {
                 return m_Scope;
             }
             set
             {
                 if (m_Scope != value)
                     m_Scope = value;
             }
         }

         public System.Type ParameterType
         {
             get
             {
                 return m_ParameterType;
             }
             set
             {
                 m_ParameterType = value;
             }
         }

         public object Parameter
         {
             get
             {
                 return m_Parameter;
             }
             set
             {
                 m_Parameter = value;
             }
         }

         public DISCAVFEXVM Parent
         {
             get
             {
                 return m_Parent;
             }
             set
             {
                 if (m_Parent != value)
                     m_Parent = value;
             }
         }

        public bool ControlKeyPressed { get; set; }

        /// <summary>
        /// Dropping onto an entry has no effect; only drag enter and mouse move are forwarded to
        /// the parent.
        /// </summary>
        public void HandleDrop(object data)
        { }

        public void HandleDragEnter(object data, out MineRex.ViewModels.DragDropEffectsVM effect)
        {
            Parent.HandleDragEnter(data, out effect);
        }

        public void HandleMouseMove(out Object data, out MineRex.ViewModels.DragDropEffectsVM effect)
        {
            // The source type is stored on the parent before the parent handles the move, so the
            // parent sees the function list as the origin.
            Parent.TargetType = ClientPA.Behaviours.UAFocusedObjectType.DISCAVFEX_FunctionList;
            Parent.HandleMouseMove(out data, out effect);
        }

        /// <summary>
        /// Nothing is stored locally: reads and writes go straight to the parent's TargetType.
        /// </summary>
        public ClientPA.Behaviours.UAFocusedObjectType TargetType
        {
            get { return Parent.TargetType; }
            set { Parent.TargetType = value; }
        }
     }
}
