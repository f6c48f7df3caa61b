/*
 * Draws the dragged element over the drag scope in that scope's adorner layer and moves it by the
 * offsets the caller sets. The child is either a rectangle painted with a VisualBrush of the
 * element or the element itself. Setting LeftOffset or TopOffset asks the layer to update, and the
 * layer then calls GetDesiredTransform, which adds a translation by the offsets to the layer's own
 * transform.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MineRex.ViewModels
{
  /// <summary>The picture of the dragged element that follows the mouse over the drag scope while dragging.</summary>
  public class DragAdorner : Adorner
  {
    private readonly UIElement m_Child;
    private double m_LeftOffset;
    private double m_TopOffset;

    /// <param name="owner">The element adorned (the drag scope).</param>
    /// <param name="adornElement">The dragged element.</param>
    /// <param name="useVisualBrush">Show a picture of the dragged element; otherwise show the element itself.</param>
    public DragAdorner(FrameworkElement owner, FrameworkElement adornElement, bool useVisualBrush, double opacity)
      : base(owner)
    {
      if (useVisualBrush)
        m_Child = new Rectangle
        {
          Width = adornElement.RenderSize.Width,
          Height = adornElement.RenderSize.Height,
          Fill = new VisualBrush(adornElement) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }
        };
      else
        m_Child = adornElement;
      // The opacity goes on the child, so it fades only the picture and not the adorner.
      m_Child.Opacity = opacity;
      // With hit testing off, mouse and drop events pass through the picture to the elements under
      // the mouse.
      IsHitTestVisible = false;
      // The child becomes this adorner's only visual child; VisualChildrenCount and GetVisualChild
      // report it.
      AddVisualChild(m_Child);
    }

    #region Position
    public double LeftOffset
    {
      get { return m_LeftOffset; }
      set { m_LeftOffset = value; UpdatePosition(); }
    }

    public double TopOffset
    {
      get { return m_TopOffset; }
      set { m_TopOffset = value; UpdatePosition(); }
    }

    private void UpdatePosition()
    {
      // Before the adorner is added to a layer, Parent is null and a new offset is only stored
      // until the layer next asks for the transform.
      AdornerLayer layer = Parent as AdornerLayer;
      if (layer != null)
        layer.Update(AdornedElement);
    }

    public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
    {
      GeneralTransformGroup result = new GeneralTransformGroup();
      result.Children.Add(base.GetDesiredTransform(transform));
      // Example: offsets 10 and 20 draw the picture 10 right of and 20 below where the layer alone
      // would place it.
      result.Children.Add(new TranslateTransform(m_LeftOffset, m_TopOffset));
      return result;
    }
    #endregion

    #region Visual child
    protected override int VisualChildrenCount
    {
      get { return 1; }
    }

    protected override Visual GetVisualChild(int index)
    {
      return m_Child;
    }

    protected override Size MeasureOverride(Size constraint)
    {
      m_Child.Measure(constraint);
      return m_Child.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      // The child is placed at the origin at its own measured size, so it is not stretched to the
      // adorned element's size.
      m_Child.Arrange(new Rect(m_Child.DesiredSize));
      return finalSize;
    }
    #endregion
  }
}
