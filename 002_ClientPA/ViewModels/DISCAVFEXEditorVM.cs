/*
 * Holds the formula-based feedback items of the SCHA being edited, loaded once into an observable
 * collection, and offers commands to create, edit, delete and search them. It listens to the
 * parent editor's AVF change event. When an AVF is renamed, the <-name-> references in every
 * item's Formula are rewritten. When an AVF is deleted, every item that refers to it is dropped
 * from the list. Search runs in two steps: FindObject scans from the top and records where its
 * match was, and FindNextObject carries on from the last match. New and edited items go through a
 * modal dialog raised on the parent, and the parent is flagged for update when the dialog saved
 * something.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using BusinessPA.BusObjects;
using ClientPA.Views;
using MineRex;
using MineRex.Commands;
using MineRex.Interactions;
using MineRex.ViewModels;

namespace ClientPA.ViewModels
{
	/// <summary>
	/// Implements IFindReplace through FindObject and FindNextObject, and IGetItemsControl through
	/// ItemsControl, which is the control that found items are scrolled into.
	/// </summary>
	public class DISCAVFEXEditorVM : MyCSLAViewModel<ObservableCollection<DISCAVFEX>>, IFindReplace, IGetItemsControl
	{
		public bool BypassDISCAVFEXActions;

		private RelayCommand commandShowFinder;

		private FindReplaceVM m_Finder;

		private RelayCommand commandDeleteDisc;

		private RelayCommand commandEditDisc;

		/// <summary>
		/// The item most recently matched by FindObject or FindNextObject, or null after a search
		/// that found nothing.
		/// </summary>
		private object m_LastFoundItem;

		private RelayCommand commandNewDisc;

		private SCHAEditorVM m_Parent;

		private DISCAVFEX m_SelectedDISC;

		/// <summary>
		/// Set from outside. It is passed to Util.VirtualizedScrollIntoView so a match can be
		/// brought into view even when its row has not been generated yet.
		/// </summary>
		public object ItemsControl
		{
			get;
			set;
		}

		public RelayCommand CommandShowFinder
		{
			get
			{
				return this.commandShowFinder;
			}
		}

		/// <summary>
		/// Created on first read with three searchable fields. Each FieldName must equal a case
		/// label in FindObject and FindNextObject. A field whose name has no matching label never
		/// matches any item.
		/// </summary>
		public FindReplaceVM Finder
		{
			get
			{
				if (this.m_Finder == null)
				{
					this.m_Finder = new FindReplaceVM(this);
					FRFieldInfo fRFieldInfo = new FRFieldInfo("Description", "Descrição", typeof(string));
					this.m_Finder.Fields.Add(fRFieldInfo);
					fRFieldInfo = new FRFieldInfo("FB", "Orientação", typeof(string));
					this.m_Finder.Fields.Add(fRFieldInfo);
					fRFieldInfo = new FRFieldInfo("Formula", "Fórmula", typeof(string));
					this.m_Finder.Fields.Add(fRFieldInfo);
				}
				return this.m_Finder;
			}
			set
			{
				if (this.m_Finder != value)
				{
					this.m_Finder = value;
					base.OnPropertyChanged("Finder");
				}
			}
		}

		public RelayCommand CommandDeleteDisc
		{
			get
			{
				return this.commandDeleteDisc;
			}
		}

		public RelayCommand CommandEditDisc
		{
			get
			{
				return this.commandEditDisc;
			}
		}

		public object LastFoundItem
		{
			get
			{
				return this.m_LastFoundItem;
			}
			set
			{
				if (this.m_LastFoundItem != value)
				{
					this.m_LastFoundItem = value;
					base.OnPropertyChanged("LastFoundItem");
				}
			}
		}

		/// <summary>
		/// Position of LastFoundItem in Model, or -1 when there is none. FindNextObject resumes at
		/// this value plus one.
		/// </summary>
		public int LastFoundItemIndex
		{
			get;
			set;
		}

		public RelayCommand CommandNewDisc
		{
			get
			{
				return this.commandNewDisc;
			}
		}

		public SCHAEditorVM Parent
		{
			get
			{
				return this.m_Parent;
			}
			set
			{
				if (this.m_Parent != value)
				{
					this.m_Parent = value;
					base.OnPropertyChanged("Parent");
				}
			}
		}

		public DISCAVFEX SelectedDISC
		{
			get
			{
				return this.m_SelectedDISC;
			}
			set
			{
				if (this.m_SelectedDISC != value)
				{
					this.m_SelectedDISC = value;
					base.OnPropertyChanged("SelectedDISC");
				}
			}
		}

		/// <summary>
		/// Index of the match found by FindObject. FindNextObject stops when its scan reaches this
		/// index. A value of -1 means no further "find next" is possible until FindObject runs
		/// again.
		/// </summary>
		public int StartSearchIndex
		{
			get;
			set;
		}

		/// <summary>
		/// The AVF change handler is attached before Model is filled. Model is a new
		/// ObservableCollection copied from the fetched colDISCAVFEX, so additions, removals and
		/// moves made here raise collection-change notices to the view.
		/// </summary>
		public DISCAVFEXEditorVM(SCHAEditorVM SchaEdVm)
		{
			this.Parent = SchaEdVm;
			this.Parent.TabAVFsWasSelected = true;
			this.Parent.AVFEditor.AVFEditorChanged += new EventHandler<AVFEditorChangedArgs>(this.AVFEditorChangedHandler);
			// The hourglass is shown only while the list loads and the commands are built. It ends
			// when the using block disposes it.
			using (new WpfHourGlass(null))
			{
				colDISCAVFEX cols = colDISCAVFEX.GetcolDISCAVFEX(((Csla.Wpf.ViewModelBase<SCHA>)SchaEdVm).Model);
				base.Model = new ObservableCollection<DISCAVFEX>(cols);
				// Every CanExecute predicate returns true, so all four commands stay enabled. The
				// delete and edit handlers check SelectedDISC themselves and show a message when
				// nothing is selected.
				this.commandNewDisc = new RelayCommand(new Action<object>(this.CommandNewDisc_Executed), new Predicate<object>(this.CanExecute_CommandNewDisc));
				this.commandEditDisc = new RelayCommand(new Action<object>(this.CommandEditDisc_Executed), new Predicate<object>(this.CanExecute_CommandEditDisc));
				this.commandDeleteDisc = new RelayCommand(new Action<object>(this.CommandDeleteDisc_Executed), new Predicate<object>(this.CanExecute_CommandDeleteDisc));
				this.commandShowFinder = new RelayCommand(new Action<object>(this.CommandShowFinder_Executed), new Predicate<object>(this.CanExecute_CommandShowFinder));
			}
		}

		/// <summary>
		/// Only AVFChanged and AVFDeleted are acted on. Every other change type returns without
		/// touching Model.
		/// </summary>
		private void AVFEditorChangedHandler(object sender, AVFEditorChangedArgs e)
		{
			AVFEditorChangeType changeType = e.ChangeType;
			if (changeType == AVFEditorChangeType.AVFChanged)
			{
				if (e.OldItem.Description != e.NewItem.Description)
				{
					// Regex.Escape makes characters such as "(" in the old name literal. For
					// example, old name "Peso" yields <-\s*Peso\s*->, which matches both
					// "<-Peso->" and "<- Peso ->".
					string str = string.Concat("<-\\s*", Regex.Escape(e.OldItem.Description), "\\s*->");
					foreach (DISCAVFEX item in base.Model)
					{
						// In a Regex.Replace replacement string, "$" begins a substitution, so
						// each "$" in the new name is doubled to keep it literal. Renaming "Peso"
						// to "Massa" turns "x + <- Peso ->" into "x + <-Massa->", dropping the
						// inner spaces.
						item.Formula = Regex.Replace(item.Formula, str, string.Concat("<-", e.NewItem.Description, "->").Replace("$", "$$"));
					}
				}
				return;
			}
			else if (changeType != AVFEditorChangeType.AVFDeleted)
			{
				return;
			}
			// Matching items are gathered with ToList first, because removing from Model while the
			// query is still enumerating it would throw. Items are only dropped from this list;
			// nothing is deleted from storage here.
			List<DISCAVFEX> list = (
				from av in base.Model
				where av.RefAVFs.FirstOrDefault<RefAVF>((RefAVF o) => o.AVFId == e.OldItem.Id) != null
				select av).ToList<DISCAVFEX>();
			for (int i = 0; i < list.Count; i++)
			{
				base.Model.Remove(list[i]);
			}
		}

		/// <summary>
		/// Finder's getter builds the finder on first use, so this is enough to show it.
		/// </summary>
		private void CommandShowFinder_Executed(object args)
		{
			try
			{
				this.Finder.Visible = true;
			}
			catch (Exception exception)
			{
				Util.ShowEventHandlerError(exception);
			}
		}

		private bool CanExecute_CommandShowFinder(object args)
		{
			return true;
		}

		/// <summary>
		/// Scans Model from index 0 and stops at the first match. Equal and the ordering modes
		/// compare without regard to case. Like is a case-sensitive substring test. A valueToFind
		/// that is not a string becomes null through "as". string.Compare orders null before every
		/// string, so an ordering mode then compares each non-null field against null.
		/// </summary>
		public void FindObject(object valueToFind)
		{
			// With an empty list the user is told so, and the earlier search state is left as it
			// was.
			if (base.Model.Count == 0)
			{
				Util.MessageBox("Não há itens a serem pesquisados.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
				return;
			}
			FRFieldInfo selectedField = this.Finder.SelectedField;
			// With no field selected the method returns silently, also leaving the earlier state
			// in place.
			if (selectedField == null)
			{
				return;
			}
			DISCAVFEX item = null;
			int count = 0;
			// The earlier result is cleared before scanning, so a failed search never leaves a
			// stale LastFoundItem.
			this.LastFoundItemIndex = -1;
			this.LastFoundItem = null;
			while (count < base.Model.Count)
			{
				DISCAVFEX discavfex = base.Model[count];
				string fieldName = selectedField.FieldName;
				// A field name with no matching case leaves item null, so the loop simply moves on
				// to the next element.
				switch (fieldName)
				{
					case "Description":
						{
							switch (this.Finder.ComparisonMode)
							{
								case FRComparisonMode.Equal:
								{
									if (string.Compare(discavfex.Description, valueToFind as string, true) == 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.Like:
								{
									if (discavfex.Description.IndexOf(valueToFind as string) > -1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterThan:
								{
									if (string.Compare(discavfex.Description, valueToFind as string, true) == 1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterOrEqual:
								{
									if (string.Compare(discavfex.Description, valueToFind as string, true) >= 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserThan:
								{
									if (string.Compare(discavfex.Description, valueToFind as string, true) < 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserOrEqual:
								{
									if (string.Compare(discavfex.Description, valueToFind as string, true) <= 0)
									{
										item = discavfex;
									}
									break;
								}
							}
							break;
						}
					case "FB":
						{
							switch (this.Finder.ComparisonMode)
							{
								case FRComparisonMode.Equal:
								{
									if (string.Compare(discavfex.FB, valueToFind as string, true) == 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.Like:
								{
									if (discavfex.FB.IndexOf(valueToFind as string) > -1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterThan:
								{
									if (string.Compare(discavfex.FB, valueToFind as string, true) == 1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterOrEqual:
								{
									if (string.Compare(discavfex.FB, valueToFind as string, true) >= 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserThan:
								{
									if (string.Compare(discavfex.FB, valueToFind as string, true) < 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserOrEqual:
								{
									if (string.Compare(discavfex.FB, valueToFind as string, true) <= 0)
									{
										item = discavfex;
									}
									break;
								}
							}
							break;
						}
					case "Formula":
						{
							switch (this.Finder.ComparisonMode)
							{
								case FRComparisonMode.Equal:
								{
									if (string.Compare(discavfex.Formula, valueToFind as string, true) == 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.Like:
								{
									if (discavfex.Formula.IndexOf(valueToFind as string) > -1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterThan:
								{
									if (string.Compare(discavfex.Formula, valueToFind as string, true) == 1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterOrEqual:
								{
									if (string.Compare(discavfex.Formula, valueToFind as string, true) >= 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserThan:
								{
									if (string.Compare(discavfex.Formula, valueToFind as string, true) < 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserOrEqual:
								{
									if (string.Compare(discavfex.Formula, valueToFind as string, true) <= 0)
									{
										item = discavfex;
									}
									break;
								}
							}
							break;
						}
				}
				// On a match, count keeps that element's index for use after the loop.
				if (item != null)
				{
					break;
				}
				count++;
			}
			if (item != null)
			{
				Util.VirtualizedScrollIntoView(this.ItemsControl, item);
				item.IsSelected = true;
				this.LastFoundItem = item;
				this.LastFoundItemIndex = count;
				// With 5 items, a match at index 2 sets StartSearchIndex to 2 so a later "find
				// next" scans indexes 3 and 4. A match at index 4 leaves nothing after it, so
				// StartSearchIndex becomes -1.
				if (count < base.Model.Count - 1)
				{
					this.StartSearchIndex = count;
					return;
				}
				this.StartSearchIndex = -1;
				return;
			}
			// No match resets all three search values, which also blocks FindNextObject until a
			// new FindObject.
			this.LastFoundItem = null;
			this.LastFoundItemIndex = -1;
			this.StartSearchIndex = -1;
			Util.MessageBox("Nenhum item foi encontrado que atenda ao critério da pesquisa.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
		}

		/// <summary>
		/// Continues after LastFoundItemIndex using the same field and comparison rules as
		/// FindObject. For example, with 5 items and a first match at 1, the calls scan 2 to 4. A
		/// match at 3 is returned, the next call scans only index 4, and when that fails all state
		/// is reset and the user is told.
		/// </summary>
		public void FindNextObject(object valueToFind)
		{
			if (base.Model.Count == 0)
			{
				Util.MessageBox("Não há itens a serem pesquisados.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
				return;
			}
			FRFieldInfo selectedField = this.Finder.SelectedField;
			if (selectedField == null)
			{
				return;
			}
			DISCAVFEX item = null;
			// A negative StartSearchIndex means the previous search either ended on the last item
			// or failed, so nothing more is searched.
			if (this.StartSearchIndex < 0)
			{
				this.LastFoundItem = null;
				Util.MessageBox("Nenhum novo item foi encontrado que atenda ao critério da pesquisa.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
				return;
			}
			// LastFoundItemIndex can reach Count only if items were removed after the last match.
			// The scan then restarts at 0 and stops at StartSearchIndex, so the first match is not
			// returned again.
			if (this.LastFoundItemIndex >= this.StartSearchIndex && this.LastFoundItemIndex >= base.Model.Count)
			{
				this.LastFoundItemIndex = -1;
			}
			int lastFoundItemIndex = this.LastFoundItemIndex + 1;
			while (lastFoundItemIndex < base.Model.Count)
			{
				// Reaching the index of FindObject's match ends the scan, so a restarted scan
				// never passes back over the first match.
				if (lastFoundItemIndex == this.StartSearchIndex)
				{
					break;
				}
				DISCAVFEX discavfex = base.Model[lastFoundItemIndex];
				string fieldName = selectedField.FieldName;
				switch (fieldName)
				{
					case "Description":
						{
							switch (this.Finder.ComparisonMode)
							{
								case FRComparisonMode.Equal:
								{
									if (string.Compare(discavfex.Description, valueToFind as string, true) == 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.Like:
								{
									if (discavfex.Description.IndexOf(valueToFind as string) > -1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterThan:
								{
									if (string.Compare(discavfex.Description, valueToFind as string, true) == 1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterOrEqual:
								{
									if (string.Compare(discavfex.Description, valueToFind as string, true) >= 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserThan:
								{
									if (string.Compare(discavfex.Description, valueToFind as string, true) < 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserOrEqual:
								{
									if (string.Compare(discavfex.Description, valueToFind as string, true) <= 0)
									{
										item = discavfex;
									}
									break;
								}
							}
							break;
						}
					case "FB":
						{
							switch (this.Finder.ComparisonMode)
							{
								case FRComparisonMode.Equal:
								{
									if (string.Compare(discavfex.FB, valueToFind as string, true) == 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.Like:
								{
									if (discavfex.FB.IndexOf(valueToFind as string) > -1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterThan:
								{
									if (string.Compare(discavfex.FB, valueToFind as string, true) == 1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterOrEqual:
								{
									if (string.Compare(discavfex.FB, valueToFind as string, true) >= 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserThan:
								{
									if (string.Compare(discavfex.FB, valueToFind as string, true) < 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserOrEqual:
								{
									if (string.Compare(discavfex.FB, valueToFind as string, true) <= 0)
									{
										item = discavfex;
									}
									break;
								}
							}
							break;
						}
					case "Formula":
						{
							switch (this.Finder.ComparisonMode)
							{
								case FRComparisonMode.Equal:
								{
									if (string.Compare(discavfex.Formula, valueToFind as string, true) == 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.Like:
								{
									if (discavfex.Formula.IndexOf(valueToFind as string) > -1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterThan:
								{
									if (string.Compare(discavfex.Formula, valueToFind as string, true) == 1)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.GreaterOrEqual:
								{
									if (string.Compare(discavfex.Formula, valueToFind as string, true) >= 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserThan:
								{
									if (string.Compare(discavfex.Formula, valueToFind as string, true) < 0)
									{
										item = discavfex;
									}
									break;
								}
								case FRComparisonMode.LesserOrEqual:
								{
									if (string.Compare(discavfex.Formula, valueToFind as string, true) <= 0)
									{
										item = discavfex;
									}
									break;
								}
							}
							break;
						}
				}
				if (item != null)
				{
					break;
				}
				lastFoundItemIndex++;
			}
			// StartSearchIndex is left unchanged here, so later calls still stop at the original
			// first match.
			if (item != null)
			{
				Util.VirtualizedScrollIntoView(this.ItemsControl, item);
				item.IsSelected = true;
				this.LastFoundItem = item;
				this.LastFoundItemIndex = lastFoundItemIndex;
				return;
			}
			// Clearing StartSearchIndex makes every later call exit at the negative-index check
			// until FindObject runs again.
			this.LastFoundItem = null;
			this.LastFoundItemIndex = -1;
			this.StartSearchIndex = -1;
			Util.MessageBox("Nenhum novo item foi encontrado que atenda ao critério da pesquisa.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
		}

		/// <summary>
		/// Removes the first item whose Id equals objId and does nothing if none does. The return
		/// right after Remove is needed because going on with the foreach after changing Model
		/// would throw. Only the list changes here.
		/// </summary>
		public void RemoveDISCAVFEX(string objId)
		{
			foreach (DISCAVFEX item in base.Model)
			{
				if (item.Id != objId)
				{
					continue;
				}
				base.Model.Remove(item);
				return;
			}
		}

		/// <summary>
		/// Sorts by Scope, then Description, using Move so the same collection instance stays bound
		/// to the view and each shift is raised as a move. Each pass puts ordered[i] at i, and
		/// earlier slots are already settled. For example, [B,A,C] becomes [A,B,C] with one
		/// Move(1,0).
		/// </summary>
		public void ReorderModel()
		{
			List<DISCAVFEX> ordered = base.Model.OrderBy<DISCAVFEX, FeedbackScope>((DISCAVFEX o) => o.Scope).ThenBy<DISCAVFEX, string>((DISCAVFEX o) => o.Description).ToList<DISCAVFEX>();
			for (int i = 0; i < ordered.Count; i++)
			{
				int oldIndex = base.Model.IndexOf(ordered[i]);
				if (oldIndex != i)
				{
					base.Model.Move(oldIndex, i);
				}
			}
		}

		/// <summary>
		/// Asks first, with No as the default answer. DeleteDISCAVFEX runs before the item is taken
		/// off the list, so if it throws, the item stays listed and the error is shown.
		/// </summary>
		private void CommandDeleteDisc_Executed(object args)
		{
			try
			{
				if (this.SelectedDISC != null)
				{
					if (Util.MessageBox("Tem certeza de que deseja excluir este item da lista?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.None) == MessageBoxResult.No)
					{
						return;
					}
					using (new WpfHourGlass(null))
					{
						DISCAVFEX selectedDisc = this.SelectedDISC;
						DISCAVFEX.DeleteDISCAVFEX(selectedDisc);
						base.Model.Remove(selectedDisc);
						// The parent is flagged for update only after the delete and the removal
						// have both succeeded.
						this.Parent.SCHAUpdateNeeded = true;
					}
					Util.MessageBox("Exclusão realizada com sucesso!", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
				}
				else
				{
					Util.MessageBox("Selecione um item da lista para exclui-lo.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
				}
			}
			catch (Exception exception)
			{
				Util.ShowEventHandlerError(exception);
			}
		}

		private bool CanExecute_CommandDeleteDisc(object args)
		{
			return true;
		}

		/// <summary>
		/// Opens the selected item in a modal editor dialog on the parent.
		/// </summary>
		private void CommandEditDisc_Executed(object args)
		{
			try
			{
				if (this.SelectedDISC != null)
				{
					DISCAVFEX selectedDisc = this.SelectedDISC;
					// CancelEdit restores values captured by earlier BeginEdit calls, which can
					// roll back ConcurrencyId. The current value is saved here and written back
					// after the dialog view model is created.
					int concurrencyId = selectedDisc.ConcurrencyId;
					// Each CancelEdit undoes one BeginEdit level, so the loop repeats until
					// EditLevel is 0 and the item starts the dialog with no pending snapshots.
					while (((Csla.Core.IUndoableObject)selectedDisc).EditLevel > 0)
					{
						selectedDisc.CancelEdit();
					}
					DISCAVFEXVM discVM = new DISCAVFEXVM(this, selectedDisc);
					selectedDisc.ConcurrencyId = concurrencyId;
					selectedDisc.MarkMeClean();
					// The parent's window update is locked before the modal dialog opens. The
					// catch block calls RaiseUnlockWindowUpdate so an exception does not leave it
					// locked.
					this.Parent.RaiseLockWindowUpdate();
					this.Parent.GenericInteractionNotification.Raise(new GenericInteractionRequestEventArgs(discVM, ModalityType.Modal, Util.App.Title + " - Editor de orientação baseada em fórmula", InteractionRequestType.Notification, typeof(DetDISCAVFEX), this.Parent));
					// A different Model object after the dialog closes is taken to mean the item
					// was saved, since a CSLA Save returns a new instance. That saved change is
					// what marks the parent for update.
					if (discVM.Model != selectedDisc)
					{
						this.Parent.SCHAUpdateNeeded = true;
					}
				}
				else
				{
					Util.MessageBox("Selecione um item da lista para editá-lo.", Util.App.Title, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
				}
			}
			catch (Exception exception)
			{
				Util.ShowEventHandlerError(exception);
				this.Parent.RaiseUnlockWindowUpdate();
			}
		}

		private bool CanExecute_CommandEditDisc(object args)
		{
			return true;
		}

		/// <summary>
		/// Creates an unsaved item for the parent's SCHA and opens it in the same modal editor.
		/// This method does not add the item to Model itself.
		/// </summary>
		private void CommandNewDisc_Executed(object args)
		{
			try
			{
				DISCAVFEX newDisc = DISCAVFEX.NewDISCAVFEX(((Csla.Wpf.ViewModelBase<SCHA>)this.Parent).Model);
				DISCAVFEXVM discVM = new DISCAVFEXVM(this, newDisc);
				this.Parent.RaiseLockWindowUpdate();
				GenericInteractionRequestEventArgs genericInteractionRequestEventArg = new GenericInteractionRequestEventArgs(discVM, ModalityType.Modal, Util.App.Title + " - Nova orientação baseada em fórmula", InteractionRequestType.Notification, typeof(DetDISCAVFEX), this.Parent);
				this.Parent.GenericInteractionNotification.Raise(genericInteractionRequestEventArg);
				// IsNew being false once the dialog closes means the item was saved, so the parent
				// is flagged for update. A cancelled dialog leaves the flag as it was.
				if (!discVM.Model.IsNew)
				{
					this.Parent.SCHAUpdateNeeded = true;
				}
			}
			catch (Exception exception)
			{
				Util.ShowEventHandlerError(exception);
				this.Parent.RaiseUnlockWindowUpdate();
			}
		}

		private bool CanExecute_CommandNewDisc(object args)
		{
			return true;
		}
	}
}
