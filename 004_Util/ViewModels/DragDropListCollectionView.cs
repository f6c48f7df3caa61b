using System.Collections;
using System.Windows.Data;

namespace MineRex.ViewModels
{
  /// <summary>A ListCollectionView that is also the drag-and-drop view model of the items control it feeds: the
  /// attached behaviour's drops, drag-enters and drag starts go to the handlers given to it.</summary>
  public class DragDropListCollectionView : ListCollectionView, IDragDropViewModel
  {
    private readonly HandleDropHandler m_Drop;
    private readonly HandleDragEnterHandler m_DragEnter;
    private readonly HandleMouseMoveHandler m_MouseMove;
    private bool m_ControlKeyPressed;

    /// <summary>
    /// Every handler may be null. A drop is then ignored, and drag-enter and drag start give None
    /// and no data.
    /// </summary>
    public DragDropListCollectionView(IList list, HandleDropHandler drop = null, HandleDragEnterHandler dragEnter = null,
      HandleMouseMoveHandler mouseMove = null)
      : base(list)
    {
      m_Drop = drop;
      m_DragEnter = dragEnter;
      m_MouseMove = mouseMove;
    }

    #region IDragDropViewModel
    /// <summary>Also given to the view model that handles the drop, which reads its own.</summary>
    public bool ControlKeyPressed
    {
      get { return m_ControlKeyPressed; }
      set
      {
        m_ControlKeyPressed = value;
        // Target is the object whose method was given as the drop handler. A static method, or a
        // method of an object that is not an IDragDropViewModel, gets no copy.
        IDragDropViewModel target = m_Drop == null ? null : m_Drop.Target as IDragDropViewModel;
        if (target != null)
          target.ControlKeyPressed = value;
      }
    }

    public void HandleDrop(object data)
    {
      if (m_Drop != null)
        m_Drop(data);
    }

    public void HandleDragEnter(object data, out DragDropEffectsVM effect)
    {
      effect = DragDropEffectsVM.None;
      if (m_DragEnter != null)
        m_DragEnter(data, out effect);
    }

    public void HandleMouseMove(out object data, out DragDropEffectsVM effect)
    {
      data = null;
      effect = DragDropEffectsVM.None;
      if (m_MouseMove != null)
        m_MouseMove(out data, out effect);
    }
    #endregion
  }
}
