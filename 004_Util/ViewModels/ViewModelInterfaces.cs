namespace MineRex.ViewModels
{
  /// <summary>A view model whose model is read again when its item is selected.</summary>
  public interface IExtendedViewModel
  {
    void RefreshModel();
  }

  /// <summary>A view model that asks its window to stop and resume redrawing around long changes.</summary>
  public interface ILockWindowUpdate
  {
    void RaiseLockWindowUpdate();
    void RaiseUnlockWindowUpdate();
  }

  /// <summary>A view model that holds the items control of its view (to scroll a found item into view).</summary>
  public interface IGetItemsControl
  {
    /// <summary>
    /// Typed object, as VirtualizedScrollIntoView takes it. Anything but an ItemsControl makes that
    /// call do nothing.
    /// </summary>
    object ItemsControl { get; set; }
  }

  /// <summary>A view model whose selected item is reached without knowing its type.</summary>
  public interface IGetReadOnlySelectedItem
  {
    object SelectedItem { get; set; }
  }
}
