/*
 * Maintains the list of DISCAVF items for the SCHAEditorVM passed to the constructor. The
 * constructor loads the items with colDISCAVF.GetcolDISCAVF, sorts them by AVF.Description, wraps
 * them in an ObservableCollection and exposes that through a ListCollectionView as Model. The new,
 * edit and delete commands act on that view. New and edit show a modal DetDISCAVF dialog through
 * Parent.GenericInteractionNotification, and each command sets Parent.SCHAUpdateNeeded when it
 * detects a saved change. FindObject and FindNextObject implement IFindReplace. They share three
 * fields: LastFoundItem, LastFoundItemIndex and StartSearchIndex. A subscription to the parent's
 * AVFEditor keeps AVF descriptions and deletions in step with this list.
 */
namespace ClientPA.ViewModels
{
    using MineRex;
    using MineRex.ViewModels;
    using BusinessPA.BusObjects;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MineRex.Commands;
    using System.Collections.ObjectModel;
    using System.Windows.Data;
    using System.ComponentModel;
    using System.Windows;
    using ClientPA.Views;
    using MineRex.Interactions;

    /// <summary>
    /// Model is a ListCollectionView over an ObservableCollection&lt;DISCAVF&gt;. The search and
    /// event-handler code casts Model.SourceCollection back to that type, so Model must keep being
    /// built the way the constructor builds it.
    /// </summary>
    public class DISCAVFEditorVM : MyCSLAViewModel<ListCollectionView>, IFindReplace, IGetItemsControl
    {
        public bool BypassDISCAVFActions;

        #region Properties

        /// <summary>
        /// The four command fields are assigned once, in the constructor, and have no setters.
        /// Bindings therefore see the same RelayCommand instances for the whole life of the view
        /// model.
        /// </summary>
        private RelayCommand commandShowFinder;
        public RelayCommand CommandShowFinder
        {
            get
            {
                return commandShowFinder;
            }
        }

        private RelayCommand commandDeleteDisc;
        public RelayCommand CommandDeleteDisc
        {
            get
            {
                return commandDeleteDisc;
            }
        }

        private RelayCommand commandEditDisc;
        public RelayCommand CommandEditDisc
        {
            get
            {
                return commandEditDisc;
            }
        }


        private RelayCommand commandNewDisc;
        public RelayCommand CommandNewDisc
        {
            get
            {
                return commandNewDisc;
            }
        }

        private SCHAEditorVM m_Parent;
        /// <summary>
        /// Assigned in the constructor from its argument. The constructor dereferences it on the
        /// very next line, so a null parent throws NullReferenceException during construction.
        /// </summary>
        public SCHAEditorVM Parent
        {
            get
            {
                return m_Parent;
            }
            set
            {
                if(m_Parent != value)
                {
                    m_Parent = value;
                    this.OnPropertyChanged("Parent");
                }
            }
        }

        //
        // Implementação da interface IGetItemsControl
        //

        public object ItemsControl { get; set; }

        //
        // Implementação da interface IFindReplace
        //

        private object m_LastFoundItem = null;
        /// <summary>
        /// Holds the DISCAVF most recently matched by a search. Both search methods set it back to
        /// null when nothing matches. The setter raises PropertyChanged only when the reference
        /// changes.
        /// </summary>
        public object LastFoundItem
        {
            get
            {
                return m_LastFoundItem;
            }
            set
            {
                if (m_LastFoundItem != value)
                {
                    m_LastFoundItem = value;
                    this.OnPropertyChanged("LastFoundItem");
                }
            }
        }
        /// <summary>
        /// Position of the last match in the source ObservableCollection, not in the sorted view,
        /// or -1 after a failed search. FindNextObject resumes scanning at this index plus one.
        /// </summary>
        public int LastFoundItemIndex { get; set; }
        /// <summary>
        /// FindObject sets this to the index of its match, or to -1 when the match is the last item
        /// or nothing matched. While it is negative, FindNextObject refuses to search. When a scan
        /// restarts from 0, FindNextObject stops on reaching this index.
        /// </summary>
        public int StartSearchIndex { get; set; }

        private DISCAVF m_SelectedDISC;
        /// <summary>
        /// Raises PropertyChanged on change. The commands in this class read Model.CurrentItem, not
        /// this property.
        /// </summary>
        public DISCAVF SelectedDISC
        {
            get
            {
                return m_SelectedDISC;
            }
            set
            {
                if (m_SelectedDISC != value)
                {
                    m_SelectedDISC = value;
                    this.OnPropertyChanged("SelectedDISC");
                }
            }
        }

        FindReplaceVM m_Finder = null;
        /// <summary>
        /// Built lazily on the first get, which registers four searchable fields with a key, a
        /// caption and a value type. The key, the first FRFieldInfo argument, is the string
        /// FindObject and FindNextObject switch on. A key with no matching case label finds
        /// nothing.
        /// </summary>
        public FindReplaceVM Finder
        {
            get
            {
                if (m_Finder == null)
                {
                    m_Finder = new FindReplaceVM(this);

                    FRFieldInfo fi = new FRFieldInfo("AVF", "Fator de avaliação", typeof(string));
                    m_Finder.Fields.Add(fi);

                    fi = new FRFieldInfo("FB", "Orientação", typeof(string));
                    m_Finder.Fields.Add(fi);

                    fi = new FRFieldInfo("MaxPerc", "Limite superior da faixa", typeof(float));
                    m_Finder.Fields.Add(fi);

                    fi = new FRFieldInfo("MinPerc", "Limite inferior da faixa", typeof(float));
                    m_Finder.Fields.Add(fi);
                }
                return m_Finder;
            }
            set
            {
                if (m_Finder != value)
                {
                    m_Finder = value;
                    this.OnPropertyChanged("Finder");
                }
            }
        }

        #endregion

        #region Construction/Initialization

        /// <summary>
        /// Sets TabAVFsWasSelected and subscribes to Parent.AVFEditor before loading any data, so
        /// the parent and its AVFEditor must already exist. The subscription is set up before Model
        /// exists, so AVFEditorChanged must not fire until construction completes.
        /// </summary>
        public DISCAVFEditorVM(SCHAEditorVM SchaEdVm)
        {
            Parent = SchaEdVm;
            Parent.TabAVFsWasSelected = true;
            Parent.AVFEditor.AVFEditorChanged += AVFEditorChangedHandler;

            // Scopes a WpfHourGlass around the load and the command setup. Disposal at the end of
            // the block runs even if loading throws.
            using (new WpfHourGlass())
            {
                // cria o ObservableCollection a partir do SCHAAVF
                var colDA = colDISCAVF.GetcolDISCAVF(SchaEdVm.Model);

                // ordena por AVF.Description e transfere para a ListCollectionView
                Model = new ListCollectionView(new ObservableCollection<DISCAVF>(colDA.OrderBy<DISCAVF, string>(d => d.AVF.Description)));

                // The commands are created after Model is assigned. Every CanExecute method
                // returns true, so the Executed methods check Model.CurrentItem themselves.
                commandNewDisc = new RelayCommand(CommandNewDisc_Executed, CanExecute_CommandNewDisc);
                commandEditDisc = new RelayCommand(CommandEditDisc_Executed, CanExecute_CommandEditDisc);
                commandDeleteDisc = new RelayCommand(CommandDeleteDisc_Executed, CanExecute_CommandDeleteDisc);
                commandShowFinder = new RelayCommand(CommandShowFinder_Executed, CanExecute_CommandShowFinder);
            }
        }

        #endregion

        #region Commands methods

        /// <summary>
        /// Only makes the lazily created Finder visible. Any exception is routed to
        /// Util.ShowEventHandlerError instead of escaping the command.
        /// </summary>
        private void CommandShowFinder_Executed(object args)
        {
            try
            {
                Finder.Visible = true;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        private bool CanExecute_CommandShowFinder(object args)
        {
            return true;
        }
        /// <summary>
        /// Scans the source collection linearly from index 0 for the first item whose selected
        /// field satisfies Finder.ComparisonMode against valueToFind. Text fields use
        /// case-insensitive string.Compare. Example: with descriptions Alpha, Beta, Gamma and
        /// GreaterThan "b", Alpha compares below "b" and Beta above it, so Beta at index 1 is the
        /// match.
        /// </summary>
        public void FindObject(object valueToFind)
        {
            // Model.Count is the view's count. An empty list shows a message and returns before
            // the Finder or the search state is touched.
            if (Model.Count == 0)
            {
                Util.MessageBox("Não há itens a serem pesquisados.",
                    Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                return;
            }

            // With no field chosen the method returns silently, without a message and without
            // resetting the search state.
            FRFieldInfo field = Finder.SelectedField;
            if (field == null)
                return;

            // The `as` cast yields null if SourceCollection is any other type, and the loop below
            // would then throw.
            ObservableCollection<DISCAVF> colData = Model.SourceCollection as ObservableCollection<DISCAVF>;

            DISCAVF foundItem = null;
            int i;

            // State is cleared before scanning, so a search that fails, or returns early on a
            // DiscDir conversion error, leaves no stale match.
            LastFoundItemIndex = -1;
            LastFoundItem = null;

            // i is declared outside the loop so that, after the break, it still holds the index of
            // the match.
            for (i = 0; i < colData.Count; i++)
            {
                DISCAVF av = colData[i];

                switch (field.FieldName)
                {
                    // valueToFind as string gives null for non-string input. string.Compare orders
                    // null before any non-null string, so with a null value GreaterThan matches
                    // the first non-null description.
                    case "AVF":
                        switch (Finder.ComparisonMode)
                        {
                            case FRComparisonMode.Equal:
                                if (string.Compare(av.AVF.Description, valueToFind as string, true) == 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterOrEqual:
                                if (string.Compare(av.AVF.Description, valueToFind as string, true) >= 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterThan:
                                if (string.Compare(av.AVF.Description, valueToFind as string, true) > 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserOrEqual:
                                if (string.Compare(av.AVF.Description, valueToFind as string, true) <= 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserThan:
                                if (string.Compare(av.AVF.Description, valueToFind as string, true) < 0)
                                    foundItem = av;
                                break;
                            // Like is a plain IndexOf substring test. Unlike the other text modes
                            // it is case-sensitive: "eta" matches "Beta" but "ETA" does not.
                            case FRComparisonMode.Like:
                                if (av.AVF.Description.IndexOf(valueToFind as string) > -1)
                                    foundItem = av;
                                break;
                        }
                        break;
                    case "FB":
                        switch (Finder.ComparisonMode)
                        {
                            case FRComparisonMode.Equal:
                                if (string.Compare(av.FB, valueToFind as string, true) == 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterOrEqual:
                                if (string.Compare(av.FB, valueToFind as string, true) >= 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterThan:
                                if (string.Compare(av.FB, valueToFind as string, true) > 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserOrEqual:
                                if (string.Compare(av.FB, valueToFind as string, true) <= 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserThan:
                                if (string.Compare(av.FB, valueToFind as string, true) < 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.Like:
                                if (av.FB.IndexOf(valueToFind as string) > -1)
                                    foundItem = av;
                                break;
                        }
                        break;
                    // float.TryParse uses the current culture, so the decimal separator must
                    // follow it. Text that fails to parse throws an Exception, which leaves
                    // FindObject and reaches its caller. Parsing repeats for every item but always
                    // gives the same value.
                    case "MinPerc":
                        float result;
                        if (!float.TryParse(valueToFind as string, out result))
                            throw new Exception("Não foi possível converter o valor informado no tipo da informação pesquisada.");

                        switch (Finder.ComparisonMode)
                        {
                            case FRComparisonMode.Equal:
                                if (av.MinPerc == result)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterOrEqual:
                                if (av.MinPerc >= result)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterThan:
                                if (av.MinPerc > result)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserOrEqual:
                                if (av.MinPerc <= result)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserThan:
                                if (av.MinPerc < result)
                                    foundItem = av;
                                break;
                            // For numbers, Like falls back to exact float equality, the same test
                            // as Equal.
                            case FRComparisonMode.Like:
                                if (av.MinPerc == result)
                                    foundItem = av;
                                break;
                        }
                        break;
                    case "MaxPerc":
                        float result2;
                        if (!float.TryParse(valueToFind as string, out result2))
                            throw new Exception("Não foi possível converter o valor informado no tipo da informação pesquisada.");

                        switch (Finder.ComparisonMode)
                        {
                            case FRComparisonMode.Equal:
                                if (av.MaxPerc == result2)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterOrEqual:
                                if (av.MaxPerc >= result2)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterThan:
                                if (av.MaxPerc > result2)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserOrEqual:
                                if (av.MaxPerc <= result2)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserThan:
                                if (av.MaxPerc < result2)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.Like:
                                if (av.MaxPerc == result2)
                                    foundItem = av;
                                break;
                        }
                        break;
                    // valueToFind must already be a boxed SentidoDeDiscordancia. Any other type
                    // makes the unboxing cast throw, which shows a message and returns. The
                    // ordered modes compare by the enum's underlying numeric values.
                    case "DiscDir":
                        SentidoDeDiscordancia valDisc;
                        try
                        {
                            valDisc = (SentidoDeDiscordancia)valueToFind;
                        }
                        catch
                        {
                            Util.MessageBox("O valor informado não pode ser convertido para o tipo de informação do campo selecionado." + Environment.NewLine +
                                "Observer a grafia exata levando em conta maiúsculas, minúsculas e espaços",
                                Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                            return;
                        }
                        switch (Finder.ComparisonMode)
                        {
                            case FRComparisonMode.Equal:
                                if (av.DiscDir.Equals(valDisc))
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterOrEqual:
                                if (av.DiscDir >= valDisc)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterThan:
                                if (av.DiscDir > valDisc)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserOrEqual:
                                if (av.DiscDir <= valDisc)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserThan:
                                if (av.DiscDir < valDisc)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.Like:
                                if (av.DiscDir == valDisc)
                                    foundItem = av;
                                break;
                        }
                        break;
                }

                // Stops at the first match. foundItem is never reset inside the loop, so once it
                // is set the loop ends.
                if (foundItem != null)
                    break;
            }

            if (foundItem != null)
            {
                // ItemsControl is supplied by the view through IGetItemsControl and passed to the
                // helper together with the found item. The item's own IsSelected flag is then set
                // to mark it in the list.
                Util.VirtualizedScrollIntoView(ItemsControl, foundItem);
                foundItem.IsSelected = true;

                LastFoundItem = foundItem;
                LastFoundItemIndex = i;

                // A match on the last item leaves nothing after it, so -1 makes FindNextObject
                // report no further matches at once. Example: with 5 items, a match at 4 gives -1;
                // a match at 2 gives 2, and the next search scans indexes 3 and 4.
                if (i < (colData.Count) - 1)
                    StartSearchIndex = i;
                else
                    StartSearchIndex = -1;
            }
            else
            {
                // A failed search clears all three markers, so FindNextObject stops at its
                // StartSearchIndex check until FindObject succeeds again.
                LastFoundItem = null;
                LastFoundItemIndex = -1;
                StartSearchIndex = -1;
                Util.MessageBox("Nenhum item foi encontrado que atenda ao critério da pesquisa.",
                    Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
            }
        }
        /// <summary>
        /// Continues scanning after LastFoundItemIndex with the same comparisons as FindObject. It
        /// does not wrap past the end of the list. Numeric values are converted with the decimal
        /// TypeConverter and then cast to float, instead of using float.TryParse. Reaching the end
        /// without a match sets all markers to -1 and reports that no new item was found.
        /// </summary>
        public void FindNextObject(object valueToFind)
        {
            if (Model.Count == 0)
            {
                Util.MessageBox("Não há itens a serem pesquisados.",
                    Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                return;
            }

            FRFieldInfo field = Finder.SelectedField;
            if (field == null)
                return;

            DISCAVF foundItem = null;

            // A negative StartSearchIndex means FindObject found nothing or matched the last item,
            // or an earlier FindNext call already ran off the end.
            if (StartSearchIndex < 0)
            {
                LastFoundItem = null;
                Util.MessageBox("Nenhum novo item foi encontrado que atenda ao critério da pesquisa.",
                    Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                return;
            }

            ObservableCollection<DISCAVF> colData = Model.SourceCollection as ObservableCollection<DISCAVF>;

            // caso a lista algum item tenha sido removido, o LastFoundItemIndex pode ser igual ou maior que o
            // Count, mas como quem está chamando a busca já garantiu que existe pelo menos 1 item, podemos
            // iniciar a próxima busca em 0
            if (LastFoundItemIndex >= StartSearchIndex && LastFoundItemIndex >= colData.Count)
                LastFoundItemIndex = -1;

            int i;
            // Starts one past the last match: a match at index 2 resumes the scan at index 3.
            for (i = LastFoundItemIndex + 1; i < colData.Count; i++)
            {
                // evita um loop infinito caso só exista 1 item na lista e o LastFoundItemIndex seja -1
                if (i == StartSearchIndex)
                    break;

                DISCAVF av = colData[i];

                // Declared on each iteration and filled only by the MinPerc and MaxPerc cases.
                decimal? numberToFind = null;

                switch (field.FieldName)
                {
                    case "AVF":
                        switch (Finder.ComparisonMode)
                        {
                            case FRComparisonMode.Equal:
                                if (string.Compare(av.AVF.Description, valueToFind as string, true) == 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterOrEqual:
                                if (string.Compare(av.AVF.Description, valueToFind as string, true) >= 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterThan:
                                if (string.Compare(av.AVF.Description, valueToFind as string, true) > 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserOrEqual:
                                if (string.Compare(av.AVF.Description, valueToFind as string, true) <= 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserThan:
                                if (string.Compare(av.AVF.Description, valueToFind as string, true) < 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.Like:
                                if (av.AVF.Description.IndexOf(valueToFind as string) > -1)
                                    foundItem = av;
                                break;
                        }
                        break;
                    case "FB":
                        switch (Finder.ComparisonMode)
                        {
                            case FRComparisonMode.Equal:
                                if (string.Compare(av.FB, valueToFind as string, true) == 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterOrEqual:
                                if (string.Compare(av.FB, valueToFind as string, true) >= 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterThan:
                                if (string.Compare(av.FB, valueToFind as string, true) > 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserOrEqual:
                                if (string.Compare(av.FB, valueToFind as string, true) <= 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserThan:
                                if (string.Compare(av.FB, valueToFind as string, true) < 0)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.Like:
                                if (av.FB.IndexOf(valueToFind as string) > -1)
                                    foundItem = av;
                                break;
                        }
                        break;
                    case "MinPerc":
                        // DecimalConverter.ConvertFromString parses with the current culture and
                        // throws on text it cannot convert. The exception leaves FindNextObject
                        // without resetting the markers. The decimal is cast to float before
                        // comparing, so 12.5 is compared as 12.5f.
                        numberToFind = System.ComponentModel.TypeDescriptor.GetConverter(typeof(decimal)).
                            ConvertFromString(valueToFind as string) as decimal?;
                        switch (Finder.ComparisonMode)
                        {
                            case FRComparisonMode.Equal:
                                if (av.MinPerc == (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterOrEqual:
                                if (av.MinPerc >= (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterThan:
                                if (av.MinPerc > (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserOrEqual:
                                if (av.MinPerc <= (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserThan:
                                if (av.MinPerc < (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.Like:
                                if (av.MinPerc == (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                        }
                        break;
                    case "MaxPerc":
                        numberToFind = System.ComponentModel.TypeDescriptor.GetConverter(typeof(decimal)).
                            ConvertFromString(valueToFind as string) as decimal?;
                        switch (Finder.ComparisonMode)
                        {
                            case FRComparisonMode.Equal:
                                if (av.MaxPerc == (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterOrEqual:
                                if (av.MaxPerc >= (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterThan:
                                if (av.MaxPerc > (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserOrEqual:
                                if (av.MaxPerc <= (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserThan:
                                if (av.MaxPerc < (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.Like:
                                if (av.MaxPerc == (float)numberToFind.Value)
                                    foundItem = av;
                                break;
                        }
                        break;
                    // Same conversion rule as in FindObject. Here, though, a failed cast returns
                    // with LastFoundItem and the indexes unchanged, because this method does not
                    // clear them first.
                    case "DiscDir":
                        SentidoDeDiscordancia valDisc;
                        try
                        {
                            valDisc = (SentidoDeDiscordancia)valueToFind;
                        }
                        catch
                        {
                            Util.MessageBox("O valor informado não pode ser convertido para o tipo de informação do campo selecionado." + Environment.NewLine +
                                "Observer a grafia exata levando em conta maiúsculas, minúsculas e espaços",
                                Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                            return;
                        }
                        switch (Finder.ComparisonMode)
                        {
                            case FRComparisonMode.Equal:
                                if (av.DiscDir.Equals(valDisc))
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterOrEqual:
                                if (av.DiscDir >= valDisc)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.GreaterThan:
                                if (av.DiscDir > valDisc)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserOrEqual:
                                if (av.DiscDir <= valDisc)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.LesserThan:
                                if (av.DiscDir < valDisc)
                                    foundItem = av;
                                break;
                            case FRComparisonMode.Like:
                                if (av.DiscDir == valDisc)
                                    foundItem = av;
                                break;
                        }
                        break;
                }

                if (foundItem != null)
                    break;
            }

            // On success only LastFoundItem and LastFoundItemIndex move. StartSearchIndex keeps
            // the index from FindObject, so a scan restarted from 0 still stops there.
            if (foundItem != null)
            {
                Util.VirtualizedScrollIntoView(ItemsControl, foundItem);
                foundItem.IsSelected = true;

                LastFoundItem = foundItem;
                LastFoundItemIndex = i;
            }
            else
            {
                // Running off the end clears every marker. Later FindNext calls then stop at the
                // StartSearchIndex check until FindObject runs again.
                LastFoundItem = null;
                LastFoundItemIndex = -1;
                StartSearchIndex = -1;
                Util.MessageBox("Nenhum novo item foi encontrado que atenda ao critério da pesquisa.",
                    Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
            }
        }

        #endregion

        #region Métodos

        /// <summary>
        /// Removes the first item in the view whose Id equals objId. The method returns right after
        /// Remove, so the foreach never advances over the changed collection. If nothing matches,
        /// Model is left unchanged.
        /// </summary>
        public void RemoveDISCAVF(string objId)
        {
            foreach (DISCAVF av in Model)
            {
                if (av.Id == objId)
                {
                    Model.Remove(av);
                    return;
                }
            }
        }

        /// <summary>
        /// Replaces any sort on the view with ascending AVF.Description. The underlying
        /// ObservableCollection keeps its order, and the search indexes refer to that order, not to
        /// what the user sees.
        /// </summary>
        public void ReorderModel()
        {
            Model.SortDescriptions.Clear();
            Model.SortDescriptions.Add(new SortDescription("AVF.Description", ListSortDirection.Ascending));
        }

        #endregion

        #region Commands

        /// <summary>
        /// Acts on Model.CurrentItem after a Yes/No confirmation whose default is No. It deletes
        /// through DISCAVF.DeleteDISCAVF, then removes the item from the view and flags the parent.
        /// If DeleteDISCAVF throws, the item stays in the list and the error is shown.
        /// </summary>
        private void CommandDeleteDisc_Executed(object args)
        {
            try
            {
                if (Model.CurrentItem != null)
                {
                    if (Util.MessageBox("Tem certeza de que deseja excluir este item da lista?", Util.App.Title,
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) == MessageBoxResult.No)
                        return;
                    using (new WpfHourGlass())
                    {
                        DISCAVF av = Model.CurrentItem as DISCAVF;
                        DISCAVF.DeleteDISCAVF(av);
                        Model.Remove(av);
                        Parent.SCHAUpdateNeeded = true;
                    }
                    Util.MessageBox("Exclusão realizada com sucesso!", Util.App.Title,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                }
                else
                    Util.MessageBox("Selecione um item da lista para exclui-lo.", Util.App.Title,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
            }
        }
        private bool CanExecute_CommandDeleteDisc(object args)
        {
            return true;
        }

        /// <summary>
        /// Before the dialog opens, the current item is rolled back with CancelEdit until its CSLA
        /// edit level is 0. Its ConcurrencyId is saved first and restored afterwards, and the item
        /// is marked clean. The dialog therefore starts from an unmodified object with no pending
        /// undo levels.
        /// </summary>
        private void CommandEditDisc_Executed(object args)
        {
            try
            {
                if (Model.CurrentItem != null)
                {
                    DISCAVF av = Model.CurrentItem as DISCAVF;
                    int oldId = av.ConcurrencyId;
                    while (((Csla.Core.IUndoableObject)av).EditLevel > 0)
                        av.CancelEdit();
                    DISCAVFVM avVM = new DISCAVFVM();
                    avVM.Model = av;                     // para evitar o registro de alterações no EditLevel
                    av.ConcurrencyId = oldId;
                    av.MarkMeClean();
                    avVM.Parent = this;

                    // Locks the parent window before the modal request. Only the catch block below
                    // unlocks it in this method.
                    Parent.RaiseLockWindowUpdate();
                    Parent.GenericInteractionNotification.Raise(
                        new GenericInteractionRequestEventArgs(avVM, ModalityType.Modal,
                            Util.App.Title + " - Orientação baseada em % de discordância",
                            InteractionRequestType.OkCancel, typeof(DetDISCAVF), Parent));

                    // Runs after Raise returns. If avVM.Model now holds a different instance from
                    // the one passed in, as CSLA returns from a save, the edit is treated as saved
                    // and the parent is flagged.
                    if (avVM.Model != av)
                        Parent.SCHAUpdateNeeded = true;
                }
                else
                    Util.MessageBox("Selecione um item da lista para editá-lo.", Util.App.Title,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                Parent.RaiseUnlockWindowUpdate();
            }
        }
        private bool CanExecute_CommandEditDisc(object args)
        {
            return true;
        }

        /// <summary>
        /// Creates a DISCAVF for the parent's Model and shows it in the same DetDISCAVF dialog.
        /// After Raise returns, a model that is no longer IsNew is treated as saved and the parent
        /// is flagged. As with editing, the catch block unlocks the parent window on failure.
        /// </summary>
        private void CommandNewDisc_Executed(object args)
        {
            try
            {
                DISCAVF av = DISCAVF.NewDISCAVF(Parent.Model);
                DISCAVFVM avVM = new DISCAVFVM() { Model = av, Parent = this };

                Parent.RaiseLockWindowUpdate();

                GenericInteractionRequestEventArgs e = new GenericInteractionRequestEventArgs(avVM, ModalityType.Modal,
                        Util.App.Title + " - Nova orientação baseada em % de discordância",
                        InteractionRequestType.OkCancel, typeof(DetDISCAVF), Parent);
                Parent.GenericInteractionNotification.Raise(e);

                if (!avVM.Model.IsNew)
                    Parent.SCHAUpdateNeeded = true;
            }
            catch (Exception ex)
            {
                Util.ShowEventHandlerError(ex);
                Parent.RaiseUnlockWindowUpdate();
            }
        }
        private bool CanExecute_CommandNewDisc(object args)
        {
            return true;
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Mirrors changes made in the parent's AVF editor. A renamed AVF has its new description
        /// copied onto every DISCAVF whose AVF.Id matches. A deleted AVF removes every DISCAVF that
        /// references it. Matches are first copied into a List, so removing items from Model does
        /// not disturb the query over the source collection.
        /// </summary>
        private void AVFEditorChangedHandler(object sender, AVFEditorChangedArgs e)
        {
            switch (e.ChangeType)
            {
                case AVFEditorChangeType.AVFChanged:
                    // Only description changes are propagated; any other change to an AVF leaves
                    // this list untouched.
                    if (e.OldItem.Description != e.NewItem.Description)
                    {
                        List<DISCAVF> colC = (Model.SourceCollection as IEnumerable<DISCAVF>).Where(av => av.AVF.Id == e.NewItem.Id).ToList();
                        for (int i = 0; i < colC.Count; i++)
                            colC[i].AVF.Description = e.NewItem.Description;
                    }
                    break;
                case AVFEditorChangeType.AVFDeleted:
                    // Example: if two items reference the deleted AVF's Id, both are collected and
                    // then removed from Model one by one.
                    List<DISCAVF> colD = (Model.SourceCollection as IEnumerable<DISCAVF>).Where(av => av.AVF.Id == e.OldItem.Id).ToList();
                    for (int i = 0; i < colD.Count; i++)
                        Model.Remove(colD[i]);
                    break;
                default:
                    break;
            }
        }

        #endregion
    }
}
