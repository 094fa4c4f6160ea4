/*
 * Code-behind for the ingredient inspection list: it creates the document view model as the
 * binding context and forwards toolbar, calculator and list events to it. On appearing it loads
 * documents and then starts the view model's background timer; on disappearing it stops it, and
 * the isShown flag links the two. Filter toolbar items set ShowAllItems and reload the list. The
 * calculator buttons edit the selected item's quantity, and a selection is passed on only after an
 * inspection has started.
 */
using System;
using ProductionApp.ViewModel;
using Xamarin.Forms;

namespace ProductionApp
{
    public partial class IngredientsInspectionListPage : MyContentPage
    {
        private ContentPage removePage;
        /// <summary>
        /// True from OnAppearing until OnDisappearing; it is read after the awaited load so the
        /// timer is not started for a page already left.
        /// </summary>
        private bool isShown;

        public ContentPage RemovePage
        {
            get => removePage;
            internal set
            {
                // Setting the same page again raises no PropertyChanged.
                if (Equals(removePage, value))
                {
                    return;
                }
                removePage = value;
                OnPropertyChanged(nameof(RemovePage));
            }
        }

        public IngredientsInspectionListPage(bool showStartButton)
        {
            IsProductionsListPage = true;
            InitializeComponent();
            // Must run before the next line, which reaches the view model through the
            // BindingContext cast.
            BindingContext = new IngredientsInspectionDocumentViewModel();
            BindingContextModalView.ShowStartButton = showStartButton;
        }

        /// <summary>
        /// Every handler relies on BindingContext staying this view model, because the as cast
        /// gives null for any other object.
        /// </summary>
        private IngredientsInspectionDocumentViewModel BindingContextModalView => BindingContext as IngredientsInspectionDocumentViewModel;

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            isShown = true;
            // The filter is reset to 0 (all items) before the list is loaded, then the timer
            // starts unless the page was left during the load; it is stopped on disappearing.
            BindingContextModalView.ShowAllItems = 0;
            try
            {
                await BindingContextModalView.LoadDocuments(false);
            }
            catch (Exception ex)
            {
                // The error is shown and not rethrown, so the timer check below still runs after a
                // failed load.
                await DisplayAlert("Ошибка", ex.Message, "Ок");
            }
            if (isShown)
                BindingContextModalView.StartBackgroundTaskTimer();
        }

        protected override void OnDisappearing()
        {
            isShown = false;
            BindingContextModalView.FinishBackgroundTaskTimer();
            base.OnDisappearing();
        }

        async void RefreshInspection_OnClicked(object sender, EventArgs e)
        {
            await BindingContextModalView.RefreshInspections();
        }

        async void AllItemsToolbarItem_OnClicked(object sender, EventArgs e)
        {
            BindingContextModalView.ShowAllItems = 0;
            await BindingContextModalView.LoadDocuments(true);
        }

        async void CompleteItemsToolbarItem_OnClicked(object sender, EventArgs e)
        {
            BindingContextModalView.ShowAllItems = 2;
            await BindingContextModalView.LoadDocuments(true);
        }

        async void CloseInspection_OnClicked(object sender, EventArgs e)
        {
            // One button both starts and completes an inspection, chosen by InspectionStarted, and
            // each action needs confirmation first.
            if (BindingContextModalView.InspectionStarted)
            {
                if (await DisplayAlert("Подтверждение", "Завершить инвентаризацию?", "Завершить", "Отмена"))
                {
                    await BindingContextModalView.CompleteInspection();
                }
            }
            else
            {
                if (await DisplayAlert("Подтверждение", "Начать инвентаризацию?", "Начать", "Отмена"))
                {
                    await BindingContextModalView.StartInspection();
                }
            }
        }

        async void EmptyItemsToolbarItem_OnClicked(object sender, EventArgs e)
        {
            BindingContextModalView.ShowAllItems = 1;
            await BindingContextModalView.LoadDocuments(true);
        }

        void Button_OnClicked(object sender, EventArgs e)
        {
            // The digit comes from the button's text, so Convert.ToInt32 throws a FormatException
            // if that text is not numeric.
            var value = Convert.ToInt32(((Button)sender).Text);
            BindingContextModalView.ChangeSelectedItemQuantity(value);
        }

        void ClearCalcButton_OnClicked(object sender, EventArgs e)
        {
            if (!BindingContextModalView.HasSelectedItem)
            {
                return;
            }

            // Removes the last integer digit, like a calculator backspace: 125.7 becomes 12.57 and
            // truncates to 12, and 7 becomes 0. A null or zero quantity is left unchanged.
            var quantity = BindingContextModalView.SelectedItem.QuantityFact;
            if (quantity != null && quantity > 0)
            {
                BindingContextModalView.SetSelectedItemQuantity(Math.Truncate((decimal)quantity / 10));
            }
        }

        void ConfirmCalcButton_OnClicked(object sender, EventArgs e)
        {
            if (BindingContextModalView.HasSelectedItem)
            {
                // Without a selected row, pressing confirm does nothing.
                BindingContextModalView.SaveRow();
            }
        }

        void IngredientsList_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Taps on the list are ignored until StartInspection has run.
            if (!BindingContextModalView.InspectionStarted)
            {
                return;
            }
            BindingContextModalView.ChangeSelectedItem(e.SelectedItem);
        }

        void CancelCalcButton_OnClicked(object sender, EventArgs e)
        {
            if (BindingContextModalView.HasSelectedItem)
            {
                // Puts back the quantity kept in PreviousQuantityFact, which drops the digits
                // entered since then.
                BindingContextModalView.SetSelectedItemQuantity(BindingContextModalView.SelectedItem.PreviousQuantityFact);
            }
        }

        void EraseCalcButton_OnClicked(object sender, EventArgs e)
        {
            if (BindingContextModalView.HasSelectedItem)
            {
                // Sets the quantity to null rather than to zero.
                BindingContextModalView.SetSelectedItemQuantity(null);
            }
        }
    }
}
