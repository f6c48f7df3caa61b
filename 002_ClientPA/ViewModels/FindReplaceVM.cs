/*
 * Holds the state of a find panel and turns the user's text into a typed search value before
 * handing it to an IFindReplace parent. The view binds the chosen field, the entered text, the
 * comparison mode and the value position. Find and Find Next both run GetValueToFind, which
 * validates the entry and shows a message box on failure. On failure it returns null, so the
 * handlers simply stop. Hiding the panel clears the parent's last hit and start index, and every
 * command reaches into Parent as shared state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MineRex.Commands;
using System.Windows;
using MineRex.ViewModels;
using MineRex;
using BusinessPA.BusObjects;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// Describes one searchable field: its property name, the label shown to the user, and the type
    /// the entered text must convert to.
    /// </summary>
    public class FRFieldInfo 
    {
        public string FieldName { get; set; }
        public string FieldDisplayName { get; set; }
        public Type FieldType { get; set; }

        public FRFieldInfo(string fieldName, string fieldDisplayName, Type fieldType)
        {
            FieldName = fieldName;
            FieldDisplayName = fieldDisplayName;
            FieldType = fieldType;
        }
    }

    /// <summary>
    /// View model behind the find panel. Its property setters raise change notifications only when
    /// the assigned value differs from the stored one.
    /// </summary>
    public class FindReplaceVM : ViewModelBase
    {
        #region Fields

        RelayCommand commandFindNext;
        RelayCommand commandFind;
        RelayCommand commandHideFinder;

        bool m_Visible;
        object m_Value;
        IFindReplace m_Parent;
        FRFieldInfo m_SelectedField;
        FRComparisonMode m_CompareMode;
        FRValuePosition m_ValuePosition;
        List<FRFieldInfo> m_Fields = new List<FRFieldInfo>();

        #endregion


        #region Constructors

        /// <summary>
        /// The parent should be non-null, because the find and hide commands dereference it. A null
        /// there ends up in ShowEventHandlerError.
        /// </summary>
        public FindReplaceVM(IFindReplace parent)
            : base()
        {
            Parent = parent as IFindReplace;

            commandHideFinder = new RelayCommand(CommandHideFinder_Executed, CanExecute_CommandHideFinder);
            commandFind = new RelayCommand(CommandFind_Executed, CanExecute_CommandFind);
            commandFindNext = new RelayCommand(CommandFindNext_Executed, CanExecute_CommandFindNext);     
        }

        #endregion


        #region Properties

        public RelayCommand CommandFindNext
        {
            get { return commandFindNext; }
        }

        public RelayCommand CommandFind
        {
            get { return commandFind; }
        }
    
        public RelayCommand CommandHideFinder
        {
            get { return commandHideFinder; }
        }

        public bool Visible
        {
            get
            {
                return m_Visible;
            }
            set
            {
                if (m_Visible != value)
                {
                    m_Visible = value;
                    OnPropertyChanged("Visible");
                }
            }
        }

        public object Value
        {
            get
            {
                return m_Value;
            }
            set
            {
                // Object inequality compares references, so assigning a different string instance
                // with the same text still raises Value.
                if (m_Value != value)
                {
                    m_Value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        public IFindReplace Parent
        {
            get
            {
                return m_Parent;
            }
            set
            {
                if (m_Parent != value)
                {
                    m_Parent = value;
                    OnPropertyChanged("Parent");
                }
            }
        }

        public FRFieldInfo SelectedField
        {
            get
            {
                return m_SelectedField;
            }
            set
            {
                if (m_SelectedField != value)
                {
                    m_SelectedField = value;
                    OnPropertyChanged("SelectedField");
                }
            }
        }

        public FRComparisonMode ComparisonMode
        {
            get
            {
                return m_CompareMode;
            }
            set
            {
                if (m_CompareMode != value)
                {
                    m_CompareMode = value;
                    OnPropertyChanged("ComparisonMode");
                }
            }
        }

        public FRValuePosition ValuePosition
        {
            get
            {
                return m_ValuePosition;
            }
            set
            {
                if (m_ValuePosition != value)
                {
                    m_ValuePosition = value;
                    OnPropertyChanged("ValuePosition");
                }
            }
        }

        /// <summary>
        /// Replacing the list notifies the view, but adding to the existing list does not, since a
        /// plain List raises no change events.
        /// </summary>
        public List<FRFieldInfo> Fields
        {
            get
            {
                return m_Fields;
            }
            set
            {
                if (m_Fields != value)
                {
                    m_Fields = value;
                    OnPropertyChanged("Fields");
                }
            }
        }

        #endregion


        #region Command handlers

        void CommandFindNext_Executed(object args)
        {
            try
            {
                // process against the rules and get the value
                var valueOk = GetValueToFind();
                // Null means validation failed and a message was already shown, or the field type
                // has no conversion branch; either way nothing is searched.
                if(valueOk == null)                
                    return;

                Parent.FindNextObject(valueOk);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        
        /// <summary>
        /// Always enabled, because missing or bad input is caught when the command runs, by
        /// GetValueToFind.
        /// </summary>
        bool CanExecute_CommandFindNext(object args)
        {
            return (true);
        }

        void CommandFind_Executed(object args)
        {
            try
            {
                // process against the rules and get the value
                var valueOk = GetValueToFind();
                if (valueOk == null)
                    return;

                // Find calls FindObject while Find Next calls FindNextObject; both receive the
                // same converted value.
                Parent.FindObject(valueOk);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        bool CanExecute_CommandFind(object args)
        {
            return true;
        }

        /// <summary>
        /// Checks in order that a field is chosen and the text is non-empty, then converts the text
        /// by field type. Enums match by description, value types go through a TypeDescriptor
        /// converter, and strings pass through unchanged. A Value that is not a string counts as
        /// empty. Reference types other than string fall through and return null without any
        /// message.
        /// </summary>
        object GetValueToFind()
        {
            object result = null;

            // field info is required
            if (SelectedField == null)
            {
                Util.MessageBox("Selecione um campo da lista para a pesquisa.",
                                Util.App.Title,
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk,
                                MessageBoxResult.Cancel,
                                MessageBoxOptions.None);

                return null;
            }

            // value is required, because the verification is against ONE value
            if (string.IsNullOrEmpty(Value as string))
            {
                Util.MessageBox("Informe um valor a ser pesquisado.",
                                Util.App.Title,
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk,
                                MessageBoxResult.Cancel,
                                MessageBoxOptions.None);

                return null;
            }

            // only enumerated constants must be in the value list
            if (SelectedField.FieldType.IsEnum)
            {
                // search for the desired enumerated constant
                var matches =
                    (from
                         ev in Enum.GetValues(SelectedField.FieldType).Cast<int>().ToList()
                     where
                         Util.GetEnumDescription(SelectedField.FieldType, ev) == (Value as string)
                     select
                         ev);

                // check if not found
                if (matches.Count() == 0)
                {
                    // Reached when no description equals the text exactly. An enum not backed by
                    // int has already thrown at Cast<int> and gone to the calling handler's catch
                    // instead.
                    Util.MessageBox("O valor informado não pode ser convertido para o tipo de informação do campo selecionado.\r\n" +
                                    "Observe a exata grafia para o valor informado levando em conta maiúsculas, minúsculas e espaços.",
                                    Util.App.Title,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Asterisk,
                                    MessageBoxResult.Cancel,
                                    MessageBoxOptions.None);

                    return null;
                }

                // The result is the constant's integer value, not an enum instance. For example,
                // text equal to the description of a constant whose value is 2 yields a boxed int
                // 2. If several constants share that description, the first in Enum.GetValues
                // order wins.
                result = matches.First();
            }
            else if (SelectedField.FieldType.IsValueType)
            {
                // Numeric types get their own branch so that a failed parse shows a message about
                // range or fractional input.
                if (Util.IsNumericType(SelectedField.FieldType))
                {
                    try
                    {
                        // hack para corrigir formato para os tipos REAL
                        if (SelectedField.FieldType == typeof(double) ||
                            SelectedField.FieldType == typeof(float) ||
                            SelectedField.FieldType == typeof(decimal))
                        {
                            // Value is known to be a string here, and a string ignores the d6
                            // specifier, so the entered text goes on unchanged as the search
                            // value.
                            result = String.Format("{0:d6}", Value);
                        }
                        else
                        {
                            // The converter parses the text into the field type. For example,
                            // "12.5" for int or "300" for byte throws, which lands in the catch
                            // below.
                            result = TypeDescriptor.GetConverter(SelectedField.FieldType).ConvertFromString(Value as string);
                        }
                    }
                    catch
                    {
                        Util.MessageBox("O valor informado não pode ser convertido para o tipo de informação do campo selecionado por ser maior do que o tipo suporta ou por ser fracionário quando o tipo de número deve ser inteiro.",
                                        Util.App.Title,
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Asterisk,
                                        MessageBoxResult.Cancel,
                                        MessageBoxOptions.None);

                        return null;
                    }
                }
                else
                {
                    try
                    {
                        // Covers other value types such as DateTime, bool or Guid, each parsed by
                        // the converter registered for its type.
                        result = TypeDescriptor.GetConverter(SelectedField.FieldType).ConvertFromString(Value as string);
                    }
                    catch
                    {
                        Util.MessageBox("O valor informado não pode ser convertido para o tipo de informação do campo selecionado.",
                                        Util.App.Title,
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Asterisk,
                                        MessageBoxResult.Cancel,
                                        MessageBoxOptions.None);
                        return null;
                    }
                }
            }
            else if (SelectedField.FieldType == typeof(string))
            {
                result = Value as string;
            }
            
            return result;
        }

        /// <summary>
        /// Hiding clears the parent's last found item and resets its start index to 0, so the
        /// search position from this session is not kept.
        /// </summary>
        void CommandHideFinder_Executed(object args)
        {
            try
            {
                this.Visible = false;
                Parent.LastFoundItem = null;
                Parent.StartSearchIndex = 0;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }

        bool CanExecute_CommandHideFinder(object args)
        {
            return (true);
        }

        #endregion
    }
}
