namespace MineRex.ViewModels
{
  /// <summary>Drag and drop between the views and their view models: the effect a view model asks for; below, the handlers
  /// it gives to a DragDropListCollectionView and the interface the attached drag-and-drop behaviour calls.</summary>
  public enum DragDropEffectsVM
  {
    None,
    Move,
    Copy
  }

  public delegate void HandleDropHandler(object data);
  /// <summary>
  /// The handler sets effect, and callers start it at None. HandleMouseMove also gives the data to
  /// drag.
  /// </summary>
  public delegate void HandleDragEnterHandler(object data, out DragDropEffectsVM effect);
  public delegate void HandleMouseMoveHandler(out object data, out DragDropEffectsVM effect);

  public interface IDragDropViewModel
  {
    bool ControlKeyPressed { get; set; }
    void HandleDrop(object data);
    void HandleDragEnter(object data, out DragDropEffectsVM effect);
    void HandleMouseMove(out object data, out DragDropEffectsVM effect);
  }
}
