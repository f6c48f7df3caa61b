/*
 * A WPF window that helps the user build a formula in the txtFormula text box. Operator buttons,
 * double-clicks on the AVF and function lists, and drag-and-drop all insert text at the caret,
 * then move the caret and return focus to the box. Functions are checked against the Scope of the
 * window's DISCAVFEX model before they are inserted. Binding validation errors are collected into
 * the model's UI validation error list through a handler that Loaded attaches and Unloaded
 * detaches. Closing the window runs the view model's cancel command unless the view model's
 * Closing flag is already set.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Csla.Wpf;
using Csla.Core;
using BusinessPA.BusObjects;
using ClientPA.ViewModels;
using MineRex;
using System.Windows.Data;
using System.ComponentModel;

namespace ClientPA.Views
{
    /// <summary>
    /// Interaction logic for DetDISCAVFEX.xaml
    /// </summary>
    public partial class DetDISCAVFEX : Window
    {
        /// <summary>
        /// Keeps the exact delegate that Loaded attached, so that Unloaded can pass the same
        /// instance to RemoveHandler.
        /// </summary>
        private RoutedEventHandler _objErrorEventRoutedEventHandler;

        public DetDISCAVFEX()
        {
            this.InitializeComponent();

            // Insert code required on object creation below this point.
            this.Unloaded += new RoutedEventHandler(ControlBase_Unloaded);
            this.Loaded += new RoutedEventHandler(ControlBase_Loaded);
        }

        #region Events

        private void lstAVFs_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no AVF item selected inserts nothing.
            AVFListVM avfVM = lstAVFs.SelectedItem as AVFListVM;

            if (avfVM == null)
                return;

            int intIndex = txtFormula.CaretIndex;

            // The description is wrapped as "<-Description->". For a description "Nota" the
            // inserted text is "<-Nota->", which is 8 characters long.
            string avfTxtInsert = "<-" + avfVM.Model.Description + "->";

            // Inserts into Text at the caret position read before the change, so no selected text
            // is replaced.
            txtFormula.Text = txtFormula.Text.Insert(intIndex, avfTxtInsert);
            // For the 8-character "<-Nota->" inserted at index 0, the caret is set to 0 + 8 + 3 =
            // 11, which is three past the end of the inserted text.
            txtFormula.CaretIndex = intIndex + (avfTxtInsert.Length + 3);
            txtFormula.Focus();

            e.Handled = true;
        }

        private void ExceptionValidationErrorHandler(object sender, RoutedEventArgs e)
        {
            // Errors are raised when exceptions are thrown at the UI level - 
            // typically in response to a failed corresponding SelfValidationRule.

            // But it is useful to trap exceptions at this level to use the friendly property name
            // instead of just "Value".

            ValidationErrorEventArgs errorEvent = (ValidationErrorEventArgs)e;

            // The view model is read as the generic base so that GetPropertyFriendlyName and Model
            // can be reached.
            ViewModelBase<DISCAVFEX> viewModelBase = this.DataContext as ViewModelBase<DISCAVFEX>;

            BindingExpression bindingExpression = (BindingExpression)errorEvent.Error.BindingInError;

            // Errors whose binding has no data item are not recorded at all.
            if (bindingExpression.DataItem == null)
                return;

            // The data item's ToString result, together with the friendly property name, is the
            // key used to add and remove the model's UI validation error.
            string instanceName = bindingExpression.DataItem.ToString();
            string propertyName = bindingExpression.ParentBinding.Path.Path;
            propertyName = viewModelBase.GetPropertyFriendlyName(propertyName);

            StringBuilder validateErrorCvs = new StringBuilder(1024);

            // Errors from exception rules build a message and are then added or removed. Errors
            // from any other rule only clear the entry for this key when they are added.
            if (errorEvent.Error.RuleInError is ExceptionValidationRule)
            {
                if (viewModelBase != null)
                {
                    // Every exception-rule error on the source element goes into one message, one
                    // line each, in the form "<friendly name> tem erro <text>".
                    foreach (ValidationError validationError in Validation.GetErrors((DependencyObject)errorEvent.OriginalSource))
                    {
                        // exception for the rule in context
                        if (validationError.RuleInError is ExceptionValidationRule)
                        {
                            validateErrorCvs.AppendFormat("{0} tem erro ", propertyName);

                            // When an inner exception is present, its message is used. Otherwise
                            // the error content is used.
                            if (validationError.Exception == null || validationError.Exception.InnerException == null)
                                validateErrorCvs.AppendLine(validationError.ErrorContent.ToString());
                            else
                                validateErrorCvs.AppendLine(validationError.Exception.InnerException.Message);
                        }
                    }

                    // Added and Removed are the only handled actions. Any other action throws.
                    if (errorEvent.Action == ValidationErrorEventAction.Added)
                    {
                        viewModelBase.Model.AddUIValidationError(
                            new UIValidationError(instanceName, propertyName, validateErrorCvs.ToString()));
                    }
                    else if (errorEvent.Action == ValidationErrorEventAction.Removed)
                    {
                        viewModelBase.Model.RemoveUIValidationError(instanceName, propertyName);
                    }
                    else
                        throw new ArgumentOutOfRangeException("Action", errorEvent.Action, "Action value was not programmed.");
                }
            }
            else
            {
                if (errorEvent.Action == ValidationErrorEventAction.Added)
                {
                    // A non-exception rule error being added removes the UI validation error
                    // stored for the same instance and property.
                    viewModelBase.Model.RemoveUIValidationError(instanceName, propertyName);
                }
            }
        }

        private void ControlBase_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _objErrorEventRoutedEventHandler = new RoutedEventHandler(ExceptionValidationErrorHandler);
                // Passing true for handledEventsToo makes the handler receive validation errors
                // even after inner elements have marked them handled. Validation.ErrorEvent is
                // raised only by bindings that set NotifyOnValidationError.
                this.AddHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler, true);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private void ControlBase_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Detaches the handler that Loaded stored, then clears the field so a later Loaded
                // starts with a new delegate.
                this.RemoveHandler(Validation.ErrorEvent, _objErrorEventRoutedEventHandler);
                _objErrorEventRoutedEventHandler = null;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // When the data context is not a DISCAVFEXVM, closing goes ahead without running the
            // command.
            DISCAVFEXVM viewModelBase = this.DataContext as DISCAVFEXVM;

            //if closing flag == false, executa o comando
            if (viewModelBase != null && !viewModelBase.Closing)
            {
                // The CancelEventArgs of the closing event is passed as the command parameter.
                viewModelBase.CommandCancel.Execute(e);
            }
        }

        private void lstFuctions_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Function function = lstFuctions.SelectedItem as Function;
            
            if (function == null)
                return;

            // Scope rules: a formula with EvaluationGroup scope rejects Evaluated functions. A
            // formula with Organization scope rejects both Evaluated and EvaluationGroup
            // functions. Any other formula scope accepts every function. This assumes the
            // DataContext is a DISCAVFEXVM whose Model is a DISCAVFEX.
            switch (((this.DataContext as DISCAVFEXVM).Model as DISCAVFEX).Scope)
            {
                case FeedbackScope.EvaluationGroup:

                    if (function.Scope == FeedbackScope.Evaluated)
                    {
                        Util.MessageBox("Esta função só pode ser usada em fórmulas com escopo de avaliado.");
                        return;
                    }

                    break;

                case FeedbackScope.Organization:

                    if (function.Scope == FeedbackScope.Evaluated)
                    {
                        Util.MessageBox("Esta função só pode ser usada em fórmulas com escopo de avaliado.");
                        return;
                    }

                    if (function.Scope == FeedbackScope.EvaluationGroup)
                    {
                        Util.MessageBox("Esta função só pode ser usada em fórmulas com escopo de grupo de avaliação ou de avaliado.");
                        return;
                    }

                    break;
            }

            int intIndex = txtFormula.CaretIndex;

            // A function is inserted as "Name( ) ", with one space between the parentheses and one
            // after them.
            string strTxtInsert = function.Name + "( ) ";

            // The text goes through the system clipboard and TextBox.Paste, which inserts at the
            // caret and replaces any selected text. Whatever the clipboard held before is
            // overwritten.
            Clipboard.SetText(strTxtInsert);
            txtFormula.Paste();

            // Example with the name "Media": the inserted text "Media( ) " has 9 characters. When
            // the function takes an AVF, the caret goes to index + 6, which is the space inside
            // the parentheses. Otherwise it goes to index + 9, just after the trailing space.
            if (function.ParameterType == typeof(AVFListVM))
            {
                txtFormula.CaretIndex = intIndex + (strTxtInsert.Length - 3);
            }
            else
            {
                txtFormula.CaretIndex = intIndex + strTxtInsert.Length;
            }

            // One character is selected from the caret, so the next keystroke replaces it. For an
            // AVF-taking function, that character is the space inside the parentheses.
            txtFormula.SelectionStart = txtFormula.CaretIndex;
            txtFormula.SelectionLength = 1;
            txtFormula.Focus();

            e.Handled = true;
        }

        private void btnUndo_Click(object sender, RoutedEventArgs e)
        {
            if (txtFormula.CanUndo)
                txtFormula.Undo();
        }

        private void btnRedo_Click(object sender, RoutedEventArgs e)
        {
            if (txtFormula.CanRedo)
                txtFormula.Redo();
        }

        /// <summary>
        /// Each operator button handler follows the same pattern: paste a fixed token at the caret,
        /// advance the caret by the token length, and refocus the box. Parentheses are inserted
        /// bare, while the other operators carry a trailing space.
        /// </summary>
        private void btnOpenPar_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = "(";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        private void btnClosePar_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = ")";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        /// <summary>
        /// For example, "&amp;&amp; " is 3 characters, so the caret ends at index + 3, after the
        /// space.
        /// </summary>
        private void btnAnd_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = "&& ";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        private void btnInOr_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = "|| ";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        /// <summary>
        /// The token inserted here is "^ ".
        /// </summary>
        private void btnExOr_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = "^ ";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        /// <summary>
        /// The token inserted here is "! ".
        /// </summary>
        private void btnNegation_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = "! ";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        private void btnEqual_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = "== ";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        /// <summary>
        /// The token inserted here is "!= ".
        /// </summary>
        private void btnInEqual_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = "!= ";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        /// <summary>
        /// The token inserted here is "&lt;= ".
        /// </summary>
        private void btnLSOREQ_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = "<= ";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        /// <summary>
        /// The token inserted here is "&gt;= ".
        /// </summary>
        private void btnGTOREQ_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = ">= ";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        /// <summary>
        /// The token inserted here is "&lt; ".
        /// </summary>
        private void btnLSThen_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = "< ";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        /// <summary>
        /// The token inserted here is "&gt; ".
        /// </summary>
        private void btnGTThen_Click(object sender, RoutedEventArgs e)
        {
            int intIndex = txtFormula.CaretIndex;

            string strChar = "> ";

            Clipboard.SetText(strChar);
            txtFormula.Paste();

            txtFormula.CaretIndex = intIndex + strChar.Length;
            txtFormula.Focus();

            e.Handled = true;
        }

        /// <summary>
        /// A drop onto the formula box is recognized by data formats keyed by the full type name of
        /// Function or AVFListVM. The text is inserted at the current CaretIndex, not at the drop
        /// point, using the same text and caret rules as the matching double-click handlers.
        /// </summary>
        private void txtFormula_Drop(object sender, DragEventArgs e)
        {
            try
            {
                DataObject dataObject = e.Data as DataObject;
                
                if (dataObject != null)
                {
                    // A Function format is checked first, so when both formats are present, the
                    // function is what gets inserted.
                    if (dataObject.GetDataPresent(typeof(Function).ToString()))
                    {
                        // retorna o modelo
                        Function function;

                        function = dataObject.GetData(typeof(Function).ToString()) as Function;

                        int intIndex = txtFormula.CaretIndex;

                        string strTxtInsert = function.Name + "( ) ";

                        Clipboard.SetText(strTxtInsert);
                        txtFormula.Paste();

                        if (function.ParameterType == typeof(AVFListVM))
                        {
                            txtFormula.CaretIndex = intIndex + (strTxtInsert.Length - 3);
                        }
                        else
                        {
                            txtFormula.CaretIndex = intIndex + strTxtInsert.Length;
                        }

                        txtFormula.SelectionStart = txtFormula.CaretIndex;
                        txtFormula.SelectionLength = 1;
                        txtFormula.Focus();

                        e.Handled = true;
                    }
                    else if (dataObject.GetDataPresent(typeof(AVFListVM).ToString()))
                    {
                        // retorna o modelo de IAE
                        AVFListVM avfVM;

                        avfVM = dataObject.GetData(typeof(AVFListVM).ToString()) as AVFListVM;

                        // Same insertion as the AVF double-click handler: Text.Insert at the
                        // caret, then the caret is moved to three past the inserted text.
                        int intIndex = txtFormula.CaretIndex; ;

                        string avfTxtInsert = "<-" + avfVM.Model.Description + "->";

                        txtFormula.Text = txtFormula.Text.Insert(intIndex, avfTxtInsert);
                        txtFormula.CaretIndex = intIndex + (avfTxtInsert.Length + 3);
                        txtFormula.Focus();

                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the drop is reported through Util instead of escaping the event
                // handler.
                Util.ShowEventHandlerError(ex);
            }
        }

        /// <summary>
        /// Dropping an AVF onto a function list item inserts a complete call with the AVF as its
        /// argument. This happens only when that item's ParameterType is AVFListVM.
        /// </summary>
        private void lstFuctionsItem_Drop(object sender, DragEventArgs e)
        {
            Function objFunction = null;

            try
            {
                if (e.Data.GetDataPresent(typeof(AVFListVM).ToString()))
                {
                    // retorna o objeto do binding
                    objFunction = ((FrameworkElement)sender).DataContext as Function;

                    // Returning here still runs the finally block, which clears the function's
                    // Parameter.
                    if (objFunction.ParameterType != typeof(AVFListVM))
                        return;

                    // retorna o modelo do drag
                    AVFListVM avfVM = e.Data.GetData(typeof(AVFListVM).ToString()) as AVFListVM;

                    int intIndex = txtFormula.CaretIndex;

                    // Example with "Media" and "Nota": the text is "Media(<-Nota->) ", 16
                    // characters, so the caret is set to index + 19.
                    string avfTxtInsert = objFunction.Name + "(<-" + avfVM.Model.Description + "->) ";

                    txtFormula.Text = txtFormula.Text.Insert(intIndex, avfTxtInsert);
                    txtFormula.CaretIndex = intIndex + (avfTxtInsert.Length + 3);
                    txtFormula.Focus();
                }
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
            finally
            {
                // limpa o parametro e o source
                if (objFunction != null)
                    objFunction.Parameter = null;
            }
        }

        /// <summary>
        /// Each button double-click handler only marks the event handled, which stops the
        /// double-click at the button. The Click handlers are not affected.
        /// </summary>
        private void btnUndo_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnRedo_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnOpenPar_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnClosePar_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnAnd_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnInOr_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnExOr_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnNegation_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnEqual_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnInEqual_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnGTThen_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnLSThen_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void btnGTOREQ_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Same as the other button double-click handlers: the event is marked handled and nothing
        /// else is done.
        /// </summary>
        private void btnLSOREQ_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        #endregion
    }
}
