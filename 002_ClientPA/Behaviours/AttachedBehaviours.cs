/*
 * Attached properties that let XAML connect WPF elements to view-model interfaces without
 * code-behind. Setting a flag or string property subscribes static handlers to the element's
 * events, and clearing it unsubscribes them. Most handlers read a DataContext and pass the event
 * to an interface such as IDragDropViewModel, IDropTarget, IExtendedViewModel, ISetCommandbindings
 * or IFocusedObject. Drag-and-drop keeps its state in static fields that every element shares. A
 * left-button press records a start point; a mouse move past the system drag threshold gets data
 * from the view model and runs a blocking DoDragDrop with an adorner; drop-target handlers then
 * report effects and deliver the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MineRex;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MineRex.ViewModels;
using System.Windows.Media;
using Csla.Core;
using System.Windows.Documents;
using MineRex.Interactions;
using ClientPA.ViewModels;

namespace ClientPA.Behaviours
{
    public class AttachedBehaviours
    {
        #region GenericInteraction dependency property business

        /// <summary>
        /// Stores an Interactions object on an element. No change callback is registered, so inside
        /// this class setting it only stores the value.
        /// </summary>
        public static readonly DependencyProperty GenericInteractionProperty = DependencyProperty.RegisterAttached("GenericInteraction",
                                          typeof(MineRex.Interactions.Interactions), typeof(AttachedBehaviours), new UIPropertyMetadata(null));

        public static MineRex.Interactions.Interactions GetGenericInteraction(FrameworkElement obj)
        {
            return (MineRex.Interactions.Interactions)obj.GetValue(GenericInteractionProperty);
        }

        public static void SetGenericInteraction(FrameworkElement obj, MineRex.Interactions.Interactions value)
        {
            obj.SetValue(GenericInteractionProperty, value);
        }

        #endregion GenericInteraction dependency property business
        #region UpdateOnGotFocus dependency property business

        /// <summary>
        /// Read by SelectionChangedHandler on the selected item, not on the selector. An item with
        /// this set to true gets its view model refreshed each time it becomes selected. No change
        /// callback is registered.
        /// </summary>
        public static readonly DependencyProperty UpdateOnGotFocusProperty = DependencyProperty.RegisterAttached(
                "UpdateOnGotFocus", typeof(bool), typeof(AttachedBehaviours), new PropertyMetadata(false));

        public static bool GetUpdateOnGotFocus(FrameworkElement obj)
        {
            return (bool)obj.GetValue(UpdateOnGotFocusProperty);
        }

        public static void SetUpdateOnGotFocus(FrameworkElement obj, bool value)
        {
            obj.SetValue(UpdateOnGotFocusProperty, value);
        }

        #endregion UpdateOnGotFocus dependency property business
        #region SelectionChanged dependency property business

        /// <summary>
        /// The string both turns the behaviour on and names the selector it applies to: the handler
        /// ignores events unless the source selector's Name equals this value. For example, a
        /// TabControl named MainTabs must set SelectionChanged to "MainTabs".
        /// </summary>
        public static readonly DependencyProperty SelectionChangedProperty =
            DependencyProperty.RegisterAttached("SelectionChanged", typeof(string),
            typeof(AttachedBehaviours), new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnSelectionChangedPropertyChanged)));

        public static string GetSelectionChanged(Selector obj)
        {
            return (string)obj.GetValue(SelectionChangedProperty);
        }

        public static void SetSelectionChanged(Selector obj, string value)
        {
            obj.SetValue(SelectionChangedProperty, value);
        }

        private static void OnSelectionChangedPropertyChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            Selector element = depObj as Selector;
            if (element == null)
                return;

            // A non-empty string subscribes and null or empty unsubscribes. Removing a handler
            // that was never added does nothing, so clearing is harmless on an element that was
            // never turned on.
            if ((e.NewValue is string) && !string.IsNullOrEmpty((string)e.NewValue))
                element.SelectionChanged += SelectionChangedHandler;
            else
                element.SelectionChanged -= SelectionChangedHandler;
        }

        public static void SelectionChangedHandler(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectionChanged bubbles, so selectors nested inside an item also reach this
                // handler. Comparing OriginalSource's Name with that selector's own attached value
                // drops events whose source name does not match.
                Selector eventSource = e.OriginalSource as Selector;

                if ((eventSource == null) || (eventSource.Name != ((string)eventSource.GetValue(SelectionChangedProperty))))
                    return;

                // Acts only when the items are elements themselves, such as TabItems declared in
                // XAML. With a data-bound ItemsSource, SelectedItem is a data object and the
                // method returns.
                FrameworkElement item = eventSource.SelectedItem as FrameworkElement;
                if (item == null)
                    return;

                if ((bool)item.GetValue(UpdateOnGotFocusProperty))
                {
                    IExtendedViewModel vm = item.DataContext as IExtendedViewModel;

                    if (vm != null)
                        vm.RefreshModel();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        #endregion SelectionChanged dependency property business

        #region Drag and Drop dependency property business

        /// <summary>
        /// Screen position in pixels where the current left-button press began, taken from Windows
        /// Forms' Control.MousePosition. PreviewMouseMove measures drag distance against it.
        /// </summary>
        private static System.Drawing.Point _startPoint;

        /// <summary>
        /// True only while StartDragInProcAdorner is inside DoDragDrop. Mouse moves during that
        /// time return at once, so a drag cannot start a nested drag.
        /// </summary>
        public static bool IsDragging { get; set; }

        /// <summary>
        /// Adorner that draws the dragged element during a drag; DragScope_DragOver moves it. It is
        /// null outside a drag.
        /// </summary>
        private static DragAdorner _adorner = null;

        public static readonly DependencyProperty DoDragDropProperty =
            DependencyProperty.RegisterAttached("DoDragDrop", typeof(bool),
            typeof(AttachedBehaviours), new UIPropertyMetadata(false, OnDragDropPropertyChanged));

        /// <summary>
        /// Names the list or tree an element represents; HandleDragOver copies it into an
        /// IDropTarget view model. No default is given, so an unset element reads as
        /// UAFocusedObjectType.None.
        /// </summary>
        public static readonly DependencyProperty TargetTypeProperty =
            DependencyProperty.RegisterAttached("TargetType", typeof(UAFocusedObjectType),
            typeof(AttachedBehaviours), new UIPropertyMetadata());

        public static UAFocusedObjectType GetTargetType(FrameworkElement obj)
        {
            return (UAFocusedObjectType)obj.GetValue(TargetTypeProperty);
        }

        public static void SetTargetType(FrameworkElement obj, UAFocusedObjectType value)
        {
            obj.SetValue(TargetTypeProperty, value);
        }

        public static bool GetDoDragDrop(FrameworkElement obj)
        {
            return (bool)obj.GetValue(DoDragDropProperty);
        }

        public static void SetDoDragDrop(FrameworkElement obj, bool value)
        {
            obj.SetValue(DoDragDropProperty, value);
        }

        /// <summary>
        /// Original source of the last right-button press. While it is set, the next mouse move
        /// with the left button down only resets _startPoint and clears this field, instead of
        /// starting a drag.
        /// </summary>
        private static object SourceMouseRightButtonDown = null;

        private static void OnDragDropPropertyChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = depObj as FrameworkElement;
            if (element == null)
                return;

            if (e.NewValue == null)
                return;

            if (e.NewValue is bool)
            {
                // All six handlers are added and removed together, so an element is either both a
                // drag source and a drop target or neither. WPF calls this callback only when the
                // value actually changes.
                if ((bool)e.NewValue)
                {
                    element.PreviewMouseLeftButtonDown += HandlePreviewMouseLeftButtonDown;
                    element.PreviewMouseRightButtonDown += HandlePreviewMouseRightButtonDown;
                    element.PreviewMouseMove += HandlePreviewMouseMove;
                    element.PreviewDragOver += HandleDragOver;
                    element.PreviewDragEnter += HandleDragEnter;
                    element.Drop += HandleDrop;
                }
                else
                {
                    element.PreviewMouseLeftButtonDown -= HandlePreviewMouseLeftButtonDown;
                    element.PreviewMouseRightButtonDown -= HandlePreviewMouseRightButtonDown;
                    element.PreviewMouseMove -= HandlePreviewMouseMove;
                    element.PreviewDragOver -= HandleDragOver;
                    element.PreviewDragEnter -= HandleDragEnter;
                    element.Drop -= HandleDrop;
                }
            }
        }

        private static void HandleDragEnter(object sender, DragEventArgs e)
        {
            try
            {
                // Set before any check, so the event is consumed here even when the DataContext is
                // not a drag-drop view model.
                e.Handled = true;

                FrameworkElement targetElement = sender as FrameworkElement;
                if (targetElement != null)
                {
                    IDragDropViewModel dragDropSource = targetElement.DataContext as IDragDropViewModel;
                    if (dragDropSource == null)
                        return;

                    DragDropEffectsVM effect;
                    // The view model inspects the dragged data and chooses an effect. Copy and
                    // Move map to WPF's values, and any other result becomes None.
                    dragDropSource.HandleDragEnter(e.Data, out effect);

                    if (effect == DragDropEffectsVM.Copy)
                        e.Effects = DragDropEffects.Copy;
                    else if (effect == DragDropEffectsVM.Move)
                        e.Effects = DragDropEffects.Move;
                    else
                        e.Effects = DragDropEffects.None;
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private static void HandleDrop(object sender, DragEventArgs e)
        {
            try
            {
                e.Handled = true;

                FrameworkElement targetElement = sender as FrameworkElement;
                if (targetElement != null)
                {
                    IDragDropViewModel dragDropSource = targetElement.DataContext as IDragDropViewModel;
                    // When the DataContext is not a drag-drop view model, an ItemsControl whose
                    // ItemsSource implements the interface is used instead. If neither applies,
                    // the drop is ignored.
                    if (dragDropSource == null)
                    {
                        ItemsControl control = targetElement as ItemsControl;

                        if ((control != null) && (control.ItemsSource is IDragDropViewModel))
                            dragDropSource = control.ItemsSource as IDragDropViewModel;
                        else
                            return;
                    }

                    // The Ctrl state is read at drop time and stored on the view model before
                    // HandleDrop runs. This lets HandleDrop tell a Ctrl-drop from a plain one.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        dragDropSource.ControlKeyPressed = true;
                    else
                        dragDropSource.ControlKeyPressed = false;

                    dragDropSource.HandleDrop(e.Data);
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Runs on every PreviewDragOver above the element. It only records which target the
        /// pointer is over and does not change e.Effects.
        /// </summary>
        private static void HandleDragOver(object sender, DragEventArgs e)
        {
            UAFocusedObjectType targetSourceType;
            FrameworkElement targetElement = sender as FrameworkElement;

            if (targetElement != null)
            {
                IDropTarget dropTarget = targetElement.DataContext as IDropTarget;

                if (dropTarget != null)
                {
                    // The IDropTarget is the DataContext, so elements that share one view model
                    // write to the same TargetType. The element the pointer was last dragged over
                    // sets the value.
                    targetSourceType = (UAFocusedObjectType)targetElement.GetValue(AttachedBehaviours.TargetTypeProperty);
                    dropTarget.TargetType = targetSourceType;
                }
            }

            e.Handled = true;
        }

        private static void HandlePreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (IsDragging)
                    return;

                if (Util.FindAncestor<ScrollBar>(e.OriginalSource) != null)
                    return; // Prevents MouseDown to be considered to DragStart when the scrollbar is hit.

                if ((SourceMouseRightButtonDown != null) && (e.LeftButton == MouseButtonState.Pressed))
                { // Prevents the drag to DoDragDrop before the drop is released. It must be only on the second drag event.
                    _startPoint = System.Windows.Forms.Control.MousePosition;
                    SourceMouseRightButtonDown = null;
                    return;
                }

                FrameworkElement senderElement = sender as FrameworkElement;

                if (senderElement != null)
                {
                    System.Drawing.Point endPoint = System.Windows.Forms.Control.MousePosition;
                    // Difference between the press point and the current point, both in screen
                    // pixels. For example, a start of (200,150) and a current point of (203,158)
                    // give (-3,-8); if the minimum vertical distance is 4, then |-8| > 4 and a
                    // drag starts. Either axis alone is enough.
                    Vector diff = new Vector(_startPoint.X - endPoint.X, _startPoint.Y - endPoint.Y);

                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        if ((Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance) ||
                            (Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
                        {
                            object dataObject = null;
                            IDragDropViewModel dragDropSource = senderElement.DataContext as IDragDropViewModel;
                            if (dragDropSource != null)
                            {
                                DragDropEffectsVM effect;
                                // The view model supplies the data to drag and the allowed effect.
                                // A null dataObject means nothing is dragged.
                                dragDropSource.HandleMouseMove(out dataObject, out effect);

                                DragDropEffects dragDropEffect;
                                switch (effect)
                                {
                                    case DragDropEffectsVM.Copy:
                                        dragDropEffect = DragDropEffects.Copy;
                                        break;

                                    case DragDropEffectsVM.Move:
                                        dragDropEffect = DragDropEffects.Move;
                                        break;

                                    default:
                                        dragDropEffect = DragDropEffects.None;
                                        break;
                                }

                                if (dataObject != null)
                                    StartDragInProcAdorner(senderElement, (IDataObject)dataObject, dragDropEffect);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private static void HandlePreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The start point is recorded only when the press is not on a scrollbar, so
                // dragging a scrollbar thumb never counts toward a drag.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    if (Util.FindAncestor<ScrollBar>(e.OriginalSource) != null)
                        return;
                    else
                        _startPoint = System.Windows.Forms.Control.MousePosition;
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private static void HandlePreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Read by the next PreviewMouseMove, which treats the following left-button move
                // as a fresh start point rather than a drag.
                if (e.RightButton == MouseButtonState.Pressed)
                    SourceMouseRightButtonDown = e.OriginalSource;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Attached to the drag source only while StartDragInProcAdorner runs. It turns off WPF's
        /// default drag cursors while the adorner shows the dragged element.
        /// </summary>
        private static void HandleGiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            e.UseDefaultCursors = false;
            e.Handled = true;
        }

        /// <summary>
        /// Set by DragScope_DragLeave when the pointer leaves the window content;
        /// DragScope_QueryContinueDrag then cancels the drag. Reset at the start of each drag.
        /// </summary>
        private static bool _dragHasLeftScope = false;

        public static FrameworkElement DragScope { get; set; }

        /// <summary>
        /// DragDrop.DoDragDrop does not return until the drop completes or is cancelled, so the
        /// code after it is cleanup that undoes the setup. The window's Content becomes the drag
        /// scope and is made a drop target, so drag events fire across the whole window and can
        /// move the adorner.
        /// </summary>
        private static void StartDragInProcAdorner(object sender, IDataObject data, DragDropEffects eff)
        {
            // Requires the source to sit inside a Window whose Content is a FrameworkElement;
            // otherwise DragScope is null and the next line throws.
            DragScope = Util.FindAncestor<Window>(sender).Content as FrameworkElement;

            // The previous AllowDrop value is kept so it can be restored once the drag ends.
            bool previousDrop = DragScope.AllowDrop;
            DragScope.AllowDrop = true;

            (sender as UIElement).GiveFeedback += HandleGiveFeedback;
            DragScope.PreviewDragOver += DragScope_DragOver;
            DragScope.DragLeave += DragScope_DragLeave;
            DragScope.QueryContinueDrag += DragScope_QueryContinueDrag;

            // The adorner is built from the source element and added to the scope's adorner layer,
            // so it draws above the window content.
            _adorner = new DragAdorner(DragScope, sender as FrameworkElement, true, 0.5);
            _layer = AdornerLayer.GetAdornerLayer(DragScope as Visual);
            _layer.Add(_adorner as Adorner);

            IsDragging = true;

            _dragHasLeftScope = false;
            DragDrop.DoDragDrop((DependencyObject)sender, data, eff);

            DragScope.AllowDrop = previousDrop;
            AdornerLayer.GetAdornerLayer(DragScope as Visual).Remove(_adorner);
            // Clearing the reference stops DragScope_DragOver from moving an adorner that is no
            // longer shown.
            _adorner = null;

            (sender as UIElement).GiveFeedback -= HandleGiveFeedback;
            DragScope.DragLeave -= DragScope_DragLeave;
            DragScope.QueryContinueDrag -= DragScope_QueryContinueDrag;
            DragScope.PreviewDragOver -= DragScope_DragOver;

            IsDragging = false;
        }

        /// <summary>
        /// Runs repeatedly during the drag. Once the pointer has left the window content, the drag
        /// is cancelled instead of continuing.
        /// </summary>
        private static void DragScope_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (_dragHasLeftScope)
            {
                e.Action = DragAction.Cancel;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Recebe comando DragLeave de Window.Content
        /// </summary>
        private static void DragScope_DragLeave(object sender, DragEventArgs e)
        {
            FrameworkElement scope = DragScope;

            // DragLeave also fires when the pointer moves between children. The event counts only
            // when the scope itself raised it and the point lies outside its content bounds.
            if (e.OriginalSource == scope)
            {
                Point p = e.GetPosition(scope);
                Rect r = VisualTreeHelper.GetContentBounds(scope);
                if (!r.Contains(p))
                {
                    _dragHasLeftScope = true;
                    e.Handled = true;
                }
            }
        }

        private static void DragScope_DragOver(object sender, DragEventArgs args)
        {
            // Feeds back dragged object place to adorner offset
            if (_adorner != null)
            {
                _adorner.LeftOffset = args.GetPosition(DragScope).X;
                _adorner.TopOffset = args.GetPosition(DragScope).Y;
            }

        }

        /// <summary>
        /// Adorner layer of the current drag scope, assigned when a drag starts.
        /// </summary>
        private static AdornerLayer _layer;

        #endregion Drag and Drop dependency property business
        #region CommandBindings dependency property business

        public static bool GetCommandBindings(UIElement obj)
        {
            return (bool)obj.GetValue(CommandBindingsProperty);
        }

        public static void SetCommandBindings(UIElement obj, bool value)
        {
            obj.SetValue(CommandBindingsProperty, value);
        }

        /// <summary>
        /// A flag. When true, the view model's command and input bindings are copied onto the
        /// element and follow DataContext changes. When false, the element stops following
        /// DataContext.
        /// </summary>
        public static DependencyProperty CommandBindingsProperty =
            DependencyProperty.RegisterAttached("CommandBindings", typeof(bool), typeof(AttachedBehaviours),
            new PropertyMetadata(false, new PropertyChangedCallback(OnCommandBindingsChanged)));

        private static void OnCommandBindingsChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = depObj as FrameworkElement;
            if (element == null)
                return;

            if (!(e.NewValue is bool))
                return;

            if (!((bool)e.NewValue))
            {
                // Turning the flag off with no DataContext runs the handler with empty args whose
                // NewValue is null, so existing bindings are cleared. When a DataContext is
                // present, the bindings stay on the element.
                if (element.DataContext == null)
                    CBOnDataContextChanged(element, new DependencyPropertyChangedEventArgs());
                element.DataContextChanged -= CBOnDataContextChanged;
            }
            else
            {
                // The handler runs once by hand with the current DataContext, because
                // DataContextChanged fires only on a later change.
                if (element.DataContext != null)
                    CBOnDataContextChanged(element, new DependencyPropertyChangedEventArgs(FrameworkElement.DataContextProperty, null, element.DataContext));
                element.DataContextChanged += CBOnDataContextChanged;
            }
        }

        private static void CBOnDataContextChanged(object depObj, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = depObj as FrameworkElement;
            if (element == null)
                return;

            // A null DataContext clears both collections. A DataContext that is not
            // ISetCommandbindings, or that returns null CommandBindings, leaves the existing
            // bindings untouched.
            if (e.NewValue == null)
            {
                element.CommandBindings.Clear();
                element.InputBindings.Clear();
            }
            else
            {
                if (!(element.DataContext is ISetCommandbindings))
                    return;

                CommandBindingCollection cbs = ((element.DataContext as ISetCommandbindings).CommandBindings);

                if (cbs == null)
                    return;

                // Existing bindings are replaced, not merged. The same binding objects held by the
                // view model are added to the element.
                element.CommandBindings.Clear();
                foreach (CommandBinding item in cbs)
                    element.CommandBindings.Add(item);

                InputBindingCollection inputNinfs = (element.DataContext as ISetCommandbindings).InputBindings;

                element.InputBindings.Clear();
                foreach (InputBinding item in inputNinfs)
                    element.InputBindings.Add(item);
            }
        }

        #endregion CommandBindings dependency property business
    }

    /// <summary>
    /// Implemented by view models that need to know which list or tree a drag is over;
    /// HandleDragOver writes the element's TargetType into it.
    /// </summary>
    public interface IDropTarget
    {
        UAFocusedObjectType TargetType { get; set; }
    }

    /// <summary>
    /// Receives the FocusedObjectBehaviour.FocusedObject value of the opted-in element that last
    /// got focus.
    /// </summary>
    public interface IFocusedObject
    {
        object FocusedObject { get; set; }
    }

    /// <summary>
    /// Names the list or tree control an element stands for. None is what elements without a
    /// TargetType read.
    /// </summary>
    public enum UAFocusedObjectType
    {
        None,
        MembersTree,
        MembersList,
        UsersList,
        EvalGroupTree,
        EvalGroupChildrenList,
        NonUserParticipantList,
        ParticipationsList,
        AllEvalGroupList,
        DISCAVFEX_AVFList,
        DISCAVFEX_FunctionList,
        DISCAVFEX_TxtFormula,
        UserGroupList
    }

    /// <summary>
    /// Pairs two attached properties. IFocusedObjectSource names the object to notify, and
    /// FocusedObject both turns on the GotFocus hook and holds the value sent when the element
    /// gains focus.
    /// </summary>
    public class FocusedObjectBehaviour
    {
        #region IFocusedObjectSource dependency property business

        public static readonly DependencyProperty IFocusedObjectSourceProperty = DependencyProperty.RegisterAttached("IFocusedObjectSource",
                                          typeof(IFocusedObject), typeof(FocusedObjectBehaviour), new PropertyMetadata(null));

        public static IFocusedObject GetIFocusedObjectSource(FrameworkElement obj)
        {
            return obj.GetValue(IFocusedObjectSourceProperty) as IFocusedObject;
        }

        public static void SetIFocusedObjectSource(FrameworkElement obj, IFocusedObject value)
        {
            obj.SetValue(IFocusedObjectSourceProperty, value);
        }

        #endregion IFocusedObjectSource dependency property business
        #region FocusedObject dependency property business

        /// <summary>
        /// The default is the boxed integer 0, which the change callback treats like null, meaning
        /// off. Any other value, including false or an empty string, turns the hook on.
        /// </summary>
        public static readonly DependencyProperty FocusedObjectProperty = DependencyProperty.RegisterAttached("FocusedObject", typeof(object),
                typeof(FocusedObjectBehaviour), new PropertyMetadata(0, new PropertyChangedCallback(OnFocusedObjectChangedHandler)));

        public static object GetFocusedObject(FrameworkElement obj)
        {
            return obj.GetValue(FocusedObjectProperty);
        }

        public static void SetFocusedObject(FrameworkElement obj, object value)
        {
            obj.SetValue(FocusedObjectProperty, value);
        }

        private static void OnFocusedObjectChangedHandler(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = depObj as FrameworkElement;
            if (element == null)
                return;

            // GotFocus is a bubbling routed event, so focus moving to any descendant also sends
            // this element's value.
            if (e.NewValue != null && !e.NewValue.Equals(0))
                element.GotFocus += FocusedObject_GotFocus;
            else
                element.GotFocus -= FocusedObject_GotFocus;
        }

        private static void FocusedObject_GotFocus(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null)
                return;

            // The source is read when focus arrives, so it may be set before or after
            // FocusedObject. With no source set, nothing happens.
            IFocusedObject ifSource = element.GetValue(IFocusedObjectSourceProperty) as IFocusedObject;

            if (ifSource != null)
                ifSource.FocusedObject = element.GetValue(FocusedObjectProperty);
        }

        #endregion FocusedObject dependency property business
    }

    public class GrayscaleGenericBehaviour
    {
        #region ApplyGrayscale dependency property business

        public static readonly DependencyProperty ApplyGrayscaleProperty = DependencyProperty.RegisterAttached("ApplyGrayscale",
                  typeof(bool), typeof(GrayscaleGenericBehaviour), new PropertyMetadata(false, new PropertyChangedCallback(OnApplyGrayscalePropertyChanged)));

        public static bool GetApplyGrayscale(UIElement item)
        {
            return (bool)item.GetValue(ApplyGrayscaleProperty);
        }

        public static void SetApplyGrayscale(UIElement item, bool value)
        {
            item.SetValue(ApplyGrayscaleProperty, value);
        }

        private static void OnApplyGrayscalePropertyChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = depObj as UIElement;
            if (element == null)
                return;

            if (!(e.NewValue is bool))
                return;

            // A new effect is created on every change and replaces whatever Effect the element
            // had. Turning grayscale off sets a factor of 0 instead of removing the effect.
            MineRex.Controls.GrayscaleEffect gs = new MineRex.Controls.GrayscaleEffect();

            if ((bool)e.NewValue)
            {
                gs.DesaturationFactor = 1;
                element.Effect = gs;
            }
            else
            {
                gs.DesaturationFactor = 0;
                element.Effect = gs;
            }
        }

        #endregion ApplyGrayscale dependency property business
    }
}
