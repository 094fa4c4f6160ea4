/*
 * Drives an ingredient recount screen that loads count rows from the server, filters and groups
 * them for display, and lets the user enter counted quantities digit by digit. Rows are kept in
 * three forms: a cached raw list from the last server load, a flat list of row items, and a list
 * of named groups. Quantity edits go both to the selected item and to its raw row, and are stored
 * through App.Database when the selection moves on. StartInspection and CompleteInspection open
 * and close a recount on the server. While a recount is open, a timer uploads stored rows every 30
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using MvvmHelpers;
using MvvmHelpers.Commands;
using Xamarin.Forms;

namespace ProductionApp.ViewModel
{
    public class IngredientsInspectionDocumentViewModel : BaseViewModel
    {
        private bool _inspectionStarted;
        private Timer _timerBackgroundTask;
        private bool _showStartButton;
        /// <summary>
        /// Row filter used by LoadDocuments: 0 shows every row, 1 only rows without a counted
        /// quantity, 2 only counted rows.
        /// </summary>
        private short _showAllItems;
        /// <summary>
        /// True until the first keypad digit after a selection, so that digit replaces the quantity
        /// instead of being appended to it.
        /// </summary>
        private bool _firstEdit = true;
        /// <summary>
        /// Set when the current row has been written to the database, so moving to another row does
        /// not write it a second time.
        /// </summary>
        private bool _itemSaved;
        private bool _needUpdateDocs = true;
        private bool _updateInProgress;
        private ObservableRangeCollection<IngredientsInspectionRowItem> _ingredientsInspectionRows;
        private ObservableRangeCollection<IngredientGroupItem> _ingredientsInspectionGroups;
        /// <summary>
        /// Rows from the last server load. Local reloads are rebuilt from this list, and quantity
        /// edits are mirrored into it so they survive a local reload.
        /// </summary>
        private List<IngredientsInspectionRow> ingredientsInspectionRowsRaw;
        private IngredientsInspectionRowItem _selectedItem;
        private string _lastSyncInfo;
        private Color _syncStatusColor;


        public bool InspectionStarted
        {
            get => _inspectionStarted;
            set
            {
                if (_inspectionStarted == value)
                {
                    return;
                }

                _inspectionStarted = value;
                // The button caption and colour are derived from this flag, so they are re-raised
                // with it.
                OnPropertyChanged(nameof(InspectionButtonText));
                OnPropertyChanged(nameof(InspectionButtonColor));
                OnPropertyChanged(nameof(InspectionStarted));
            }
        }

        public string InspectionButtonText => !InspectionStarted ? "Начать пересчет" : "Завершить пересчет";

        public Color InspectionButtonColor => !InspectionStarted ? Color.Green : Color.OrangeRed;


        public Timer TimerBackgroundTask
        {
            get => _timerBackgroundTask;
            set
            {
                if (Equals(_timerBackgroundTask, value))
                {
                    return;
                }

                _timerBackgroundTask = value;
                OnPropertyChanged(nameof(TimerBackgroundTask));
            }
        }


        public bool ShowStartButton
        {
            get => _showStartButton;
            set
            {
                if (_showStartButton == value)
                {
                    return;
                }

                _showStartButton = value;
                OnPropertyChanged(nameof(ShowStartButton));
            }
        }


        public short ShowAllItems
        {
            get => _showAllItems;
            set
            {
                if (_showAllItems == value)
                {
                    return;
                }

                _showAllItems = value;
                // Each caption brackets itself when its filter is the active one, so all three are
                // re-raised whenever the filter changes.
                OnPropertyChanged(nameof(AllItemsText));
                OnPropertyChanged(nameof(EmptyItemsText));
                OnPropertyChanged(nameof(CompleteItemsText));
                OnPropertyChanged(nameof(ShowAllItems));
            }
        }

        public string AllItemsText => ShowAllItems == 0 ? "[Все]" : "Все";

        public string EmptyItemsText => ShowAllItems == 1 ? "[К пересчету]" : "К пересчету";

        public string CompleteItemsText => ShowAllItems == 2 ? "[Завершенные]" : "Завершенные";


        public bool FirstEdit
        {
            get => _firstEdit;
            set
            {
                if (_firstEdit == value)
                {
                    return;
                }

                _firstEdit = value;
                OnPropertyChanged(nameof(FirstEdit));
            }
        }

        public bool ItemSaved
        {
            get => _itemSaved;
            set
            {
                if (_itemSaved == value)
                {
                    return;
                }

                _itemSaved = value;
                OnPropertyChanged(nameof(ItemSaved));
            }
        }


        public bool NeedUpdateDocs
        {
            get => _needUpdateDocs;
            set
            {
                if (_needUpdateDocs == value)
                {
                    return;
                }

                _needUpdateDocs = value;
                OnPropertyChanged(nameof(NeedUpdateDocs));
            }
        }

        public bool UpdateInProgress
        {
            get => _updateInProgress;
            set
            {
                if (_updateInProgress == value)
                {
                    return;
                }

                _updateInProgress = value;
                // While an update runs, the page is disabled and keypad text turns grey, so both
                // derived values are re-raised.
                OnPropertyChanged(nameof(IsPageEnabled));
                OnPropertyChanged(nameof(KeyboardTextColor));
                OnPropertyChanged(nameof(UpdateInProgress));
            }
        }

        /// <summary>
        /// Disables the page during server calls, so the user cannot edit or reselect rows
        /// mid-upload.
        /// </summary>
        public bool IsPageEnabled => !UpdateInProgress;

        public Color KeyboardTextColor => !UpdateInProgress ? Color.Black : Color.Gray;

        public ObservableRangeCollection<IngredientsInspectionRowItem> IngredientsInspectionRows
        {
            get => _ingredientsInspectionRows;
            set
            {
                if (Equals(IngredientsInspectionRows, value))
                {
                    return;
                }

                _ingredientsInspectionRows = value;
                OnPropertyChanged(nameof(IngredientsInspectionRows));
            }
        }

        public ObservableRangeCollection<IngredientGroupItem> IngredientsInspectionGroups
        {
            get => _ingredientsInspectionGroups;
            set
            {
                if (Equals(IngredientsInspectionGroups, value))
                {
                    return;
                }

                _ingredientsInspectionGroups = value;
                OnPropertyChanged(nameof(IngredientsInspectionGroups));
            }
        }


        public IngredientsInspectionRowItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (Equals(_selectedItem, value))
                {
                    return;
                }

                _selectedItem = value;
                OnPropertyChanged(nameof(HasSelectedItem));
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        public bool HasSelectedItem => SelectedItem != null;

        public string LastSyncInfo
        {
            get => _lastSyncInfo;
            set
            {
                if (string.Equals(_lastSyncInfo, value, StringComparison.Ordinal))
                {
                    return;
                }

                _lastSyncInfo = value;
                OnPropertyChanged(nameof(LastSyncInfo));
            }
        }

        public Color SyncStatusColor
        {
            get => _syncStatusColor;
            set
            {
                if (_syncStatusColor == value)
                {
                    return;
                }

                _syncStatusColor = value;
                OnPropertyChanged(nameof(SyncStatusColor));
            }
        }

        public DateTime CurrentDate
        {
            // Backed by the static App.CurrentDate rather than a field, so the value is shared
            // across the app. Only this property raises the change notification.
            get => App.CurrentDate;
            set
            {
                if (DateTime.Equals(CurrentDate, value))
                {
                    return;
                }

                App.CurrentDate = value;
                OnPropertyChanged(nameof(CurrentDate));
            }
        }


        public ICommand GroupTapCommand { get; }


        public IngredientsInspectionDocumentViewModel()
        {
            IngredientsInspectionRows = new ObservableRangeCollection<IngredientsInspectionRowItem>();
            IngredientsInspectionGroups = new ObservableRangeCollection<IngredientGroupItem>();
            ingredientsInspectionRowsRaw = new List<IngredientsInspectionRow>();
            GroupTapCommand = new MvvmHelpers.Commands.Command(OnGroupTapped);
            // Clears the locally stored inspection rows each time the view model is created.
            App.Database.ClearInspections();
        }

        public void OnGroupTapped(object s)
        {
        }


        public async Task LoadDocuments(bool local)
        {
            // A call made while another load is running returns at once without loading anything.
            if (IsBusy)
            {
                return;
            }

            try
            {
                IsBusy = true;
                // The visible list and selection are cleared before the server is awaited, so the
                // list stays empty while the fetch runs. If the fetch throws, the finally block
                // resets IsBusy and the exception reaches the caller.
                IngredientsInspectionRows.Clear();
                SelectedItem = null;
                var result = new List<IngredientsInspectionRow>();
                if (local)
                {
                    // A copy is taken because filtered rows are later removed from result. The row
                    // objects are still shared with the cache, so setting IsCompleted below also
                    // changes the cached rows.
                    result = ingredientsInspectionRowsRaw.ToList();
                }
                else
                {
                    result = await SyncData.GetIngredientsInspectionRows();
                    ingredientsInspectionRowsRaw = result.ToList();
                }

                var itemsForRemove = new List<IngredientsInspectionRow>();
                foreach (var p in result)
                {
                    // A row counts as completed only when its counted quantity is non-null and not
                    // negative. A null quantity fails the pattern, so that row is still to be
                    // counted.
                    p.IsCompleted = p.QuantityFact is >= decimal.Zero;

                    switch (ShowAllItems)
                    {
                        case 1 when p.IsCompleted:
                            itemsForRemove.Add(p);
                            break;
                        case 2 when !p.IsCompleted:
                            itemsForRemove.Add(p);
                            break;
                    }
                }

                // Filtered rows are removed after the loop because a List cannot be changed while
                // it is being enumerated.
                result.RemoveAll(t => itemsForRemove.Contains(t));

                IngredientsInspectionGroups.Clear();
                // Sorting by ingredient name before grouping keeps each group's rows in name
                // order, because GroupBy preserves source order. Groups whose name contains the
                // "П/Ф" text sort first (false orders before true), and the rest follow
                // alphabetically by name.
                var grouped = result.OrderBy(t => t.IngredientName)
                    .GroupBy(x => x.IngredientGroupName)
                    .OrderBy(t => !t.Key.Contains("П/Ф")).ThenBy(t => t.Key).ToDictionary(x => x.Key, y => y.ToList());

                foreach (var groupName in grouped.Keys)
                {
                    var groupItem = new IngredientGroupItem { Name = groupName };
                    foreach (var ingredientsInspectionRow in grouped[groupName])
                    {
                        groupItem.Add(new IngredientsInspectionRowItem(ingredientsInspectionRow));
                    }

                    IngredientsInspectionGroups.Add(groupItem);
                }

                // The flat list gets its own wrapper objects, separate from the ones placed in the
                // groups.
                result.ForEach(x => IngredientsInspectionRows.Add(new IngredientsInspectionRowItem(x)));

                // A recount is treated as started when any loaded row has a non-zero stock
                // quantity, positive or negative.
                InspectionStarted = IngredientsInspectionRows.Any(t => Math.Abs(t.QuantityStock) > decimal.Zero);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void StartBackgroundTaskTimer()
        {
            // Only one timer is created at a time, and none is created unless a recount is in
            // progress.
            if (TimerBackgroundTask != null || !InspectionStarted)
            {
                return;
            }

            TimerBackgroundTask = new Timer(async o =>
            {
                // A tick that fires after FinishBackgroundTaskTimer has cleared the property skips
                // its upload.
                if (TimerBackgroundTask == null)
                {
                    return;
                }

                // An exception must not leave this callback; a failed upload is kept as an error
                // log and its rows wait in the local database for the next upload.
                try
                {
                    await SyncData.UploadIngredientsInspectionRows();
                }
                catch (Exception e)
                {
                    App.Database.AddLog(e.Message, e.StackTrace, true);
                }
            }, null, 0, 30000);
        }

        public void FinishBackgroundTaskTimer()
        {
            // Change(-1, -1) stops any further ticks before the timer is disposed. Clearing the
            // property lets StartBackgroundTaskTimer create a new timer later.
            TimerBackgroundTask?.Change(-1, -1);
            TimerBackgroundTask?.Dispose();
            TimerBackgroundTask = null;
        }


        internal async Task StartInspection()
        {
            UpdateInProgress = true;
            try
            {
                // If the server refuses to start the recount, nothing is reloaded and the timer is
                // not started.
                if (!await SyncData.StartIngredientInspection())
                {
                    UpdateInProgress = false;
                    return;
                }

                // The filter is reset before loading, so the list shows all rows as its caption
                // says. LoadDocuments sets InspectionStarted from the stock quantities. It is then
                // set to true explicitly, and must be true before StartBackgroundTaskTimer, which
                // returns early otherwise.
                ShowAllItems = 0;
                await LoadDocuments(false);
                InspectionStarted = true;
                StartBackgroundTaskTimer();
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
            }
            finally
            {
                UpdateInProgress = false;
            }
        }

        /// <summary>
        /// The item must be a non-null IngredientsInspectionRowItem, because it is cast and then
        /// dereferenced. The previous item is written to the database only if it was not already
        /// saved and its quantity differs from the value recorded when it was selected.
        /// </summary>
        internal void ChangeSelectedItem(object item)
        {
            FirstEdit = true;
            if (HasSelectedItem)
            {
                SelectedItem.Selected = false;
                if (ItemSaved)
                {
                    ItemSaved = false;
                }
                else
                {
                    if (SelectedItem.QuantityFact != SelectedItem.PreviousQuantityFact)
                    {
                        SaveRow();
                    }
                }
            }

            SelectedItem = (IngredientsInspectionRowItem)item;
            SelectedItem.Selected = true;
            ItemSaved = false;
            // Records the quantity at selection time, so the next change of selection can tell
            // whether the row was edited.
            SetSelectedItemPrevQuantity(SelectedItem.QuantityFact);
        }

        public async Task CompleteInspection()
        {
            UpdateInProgress = true;
            try
            {
                // Pending local rows are uploaded before closing, so the server holds the final
                // counts. If the upload throws, the close is not attempted.
                await SyncData.UploadIngredientsInspectionRows();
                await SyncData.CloseIngredientInspection();
                ShowAllItems = 0;
                await LoadDocuments(false);
                InspectionStarted = false;
                // The timer is stopped after closing, so uploads keep running if the close throws.
                // The user is then shown the exception's message.
                FinishBackgroundTaskTimer();
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e);
                UserDialogs.Instance.Toast(e.Message);
            }
            finally
            {
                UpdateInProgress = false;
            }
        }


        public void SaveRow()
        {
            App.Database.AddIngredientsInspectionRow(SelectedItem);
            ItemSaved = true;
        }

        /// <summary>
        /// Builds the quantity from keypad digits. The first digit after a selection replaces the
        /// value, and later digits are appended by shifting the current value one decimal place
        /// left. Example: 12, then 3, gives 12 * 10 + 3 = 123. A value of zero or null is replaced
        /// instead, so 0, then 5, gives 5.
        /// </summary>
        public void ChangeSelectedItemQuantity(int value)
        {
            const int multiplier = 10;
            if (HasSelectedItem)
            {
                if (FirstEdit)
                {
                    FirstEdit = false;
                    SetSelectedItemQuantity(value);
                }
                else
                {
                    if (SelectedItem.QuantityFact == decimal.Zero || SelectedItem.QuantityFact == null)
                    {
                        SetSelectedItemQuantity(value);
                    }
                    else
                    {
                        // For a value with a fractional part, the fraction is shifted too: 1.5,
                        // then 3, gives 18.
                        SetSelectedItemQuantity(SelectedItem.QuantityFact * multiplier + value);
                    }
                }
            }
        }

        public void SetSelectedItemQuantity(decimal? value)
        {
            SelectedItem.QuantityFact = value;
            // The edit is also written to the first cached raw row with the same IngredientID, so
            // a local reload keeps the entered value.
            var row = ingredientsInspectionRowsRaw.FirstOrDefault(t => t.IngredientID == SelectedItem.IngredientID);
            if (row != null)
            {
                row.QuantityFact = value;
            }

            // Any edit marks the row as unsaved again, so ChangeSelectedItem will consider saving
            // it.
            if (ItemSaved)
            {
                ItemSaved = false;
            }
        }

        /// <summary>
        /// Stores the baseline on the selected item and on its cached raw row. ChangeSelectedItem
        /// compares the current quantity against this baseline.
        /// </summary>
        public void SetSelectedItemPrevQuantity(decimal? value)
        {
            SelectedItem.PreviousQuantityFact = value;
            var row = ingredientsInspectionRowsRaw.FirstOrDefault(t => t.IngredientID == SelectedItem.IngredientID);
            if (row != null)
            {
                row.PreviousQuantityFact = value;
            }
        }

        public async Task RefreshInspections()
        {
            UpdateInProgress = true;
            try
            {
                // Stored local edits are uploaded before the reload, so the rows fetched from the
                // server include them.
                await SyncData.UploadIngredientsInspectionRows();
                await LoadDocuments(false);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            finally
            {
                UpdateInProgress = false;
            }
        }
    }
}
