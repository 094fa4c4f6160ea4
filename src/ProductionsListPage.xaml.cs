/*
 * Code-behind for the production task list page: it builds a ProductionDocumentViewModel as its
 * binding context and keeps the queue and in-work lists current after syncs, filter changes and
 * edits. On appearing it drops any page queued in RemovePage, starts a sync and loads documents,
 * but loading is skipped while a sync runs and is retried once AfterSyncFinishedAsync sets
 * NeedUpdateDocs. Results from other pages, such as a chosen employee, a new document or a picked
 * article, arrive through MessagingCenter subscriptions rather than return values. Button handlers
 * read a document GUID from CommandParameter, change that record through App.Database and then
 * either reload the lists or patch the view model.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ProductionApp.ViewModel;
using Acr.UserDialogs;

namespace ProductionApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductionsListPage : MyContentPage
    {
        public ProductionsListPage()
        {
            IsProductionsListPage = true;
            InitializeComponent();

            DefaultMainMenu.GetMenu(this).ForEach(m => ToolbarItems.Add(m));

            //Создаем VM, что бы получить доступ к её св-тв
            BindingContext = new ProductionDocumentViewModel();

        }

        /// <summary>
        /// Page that OnAppearing removes from the navigation stack the next time this page shows,
        /// after which it is reset to null; the equality check keeps PropertyChanged from firing
        /// when the same page is assigned again.
        /// </summary>
        public ContentPage RemovePage
        {
            get => removePage;
            internal set
            {
                if (Object.Equals(removePage, value)) return;
                removePage = value;
                OnPropertyChanged(nameof(RemovePage));
            }
        }
        ContentPage removePage;



        #region BindingContextModalView
        /// <summary>
        /// Uses an as-cast, so it yields null if BindingContext is ever replaced by an object of
        /// another type.
        /// </summary>
        ProductionDocumentViewModel BindingContextModalView => BindingContext as ProductionDocumentViewModel;
        #endregion

        #region Protected methods
        /// <summary>
        /// The order matters: the stale page is removed first, then the sync is started, and only
        /// then is loading attempted, which bails out while a sync is running.
        /// </summary>
        protected override async void OnAppearing()
        {

            base.OnAppearing();
            if (RemovePage != null)
            {
                Navigation.RemovePage(RemovePage);
                RemovePage = null;
            }

            StartSyncTask();

            await ProcessLoading();

        }

        private async Task ProcessLoading()
        {
            // The lambda returns without loading while IsSyncing or NeedSync is set; in that case
            // the documents are loaded later, when AfterSyncFinishedAsync calls this method again.
            await WaitAndExecute(10, () =>
            {
                if (IsSyncing || NeedSync) return;

                using (UserDialogs.Instance.Loading("Загрузка документов..."))
                {
                    // Documents are reread only when a sync has flagged them, and the flag is
                    // cleared afterwards, so returning to the page without a new sync does not
                    // reload the lists.
                    if (BindingContextModalView.NeedUpdateDocs)
                    {
                        BindingContextModalView.LoadDocuments();
                        BindingContextModalView.NeedUpdateDocs = false;
                    }
                    IsApplicationStart = false;
                }

            });
        }

        /// <summary>
        /// Registers four message handlers on top of the base subscriptions; each result coming
        /// back from a child page arrives through one of them.
        /// </summary>
        public override void Subscribe()
        {
            base.Subscribe();

            // Подписка на синхронизацию
            MessagingCenter.Subscribe<SyncPage>(this, "SyncFinished", async sender => await AfterSyncFinishedAsync() );

            // Подписка на выбор сотрудика для начала работы
            MessagingCenter.Subscribe<SelectEmployeePage, Data.SelectEmployeeArg>(this, "EmployeeSelected", (sender, arg) =>
            {
                ProcessSelectEmployeeAndMoveToWork(arg);
            });

            // Подписка на создание нового документа
            MessagingCenter.Subscribe<ProductionItemPage, Guid>(this, "NewDocument", (sender, arg) =>
            {
                ProcessNewDocument(arg);
            });

            MessagingCenter.Subscribe<SelectArticlePage, ProductionDocumentItem>(this, "NewDocumentArticleSelected", async (sender, documentItem) =>
             {
                 await ProcessSelectArticleBeforeCreateDocument(documentItem);
             });

        }


        /// <summary>
        /// A null item from the article picker means nothing was chosen, and no page is opened.
        /// </summary>
        private async Task ProcessSelectArticleBeforeCreateDocument(ProductionDocumentItem documentItem)
        {
            if (documentItem != null)
                await Navigation.PushAsync(new ProductionItemPage(documentItem));
        }

        public override async Task SyncStartedAsync()
        {
            await base.SyncStartedAsync();

            // Copies the sync flag after the base call, so the busy indicator follows whatever
            // state the base class set.
            BindingContextModalView.IsBusy = IsSyncing;
            BindingContextModalView.LastSyncInfo = "Синхронизация...";

        }

        public override async Task AfterSyncFinishedAsync()
        {
            await base.AfterSyncFinishedAsync();

            BindingContextModalView.IsBusy = IsSyncing;
            // With no recorded sync, DateTime.MinValue is shown, so the label reads "01.01 00:00".
            BindingContextModalView.LastSyncInfo = $"Последняя синхронизация данных: {App.Settings.LastSync ?? DateTime.MinValue:dd.MM HH:mm}";
            // A sync 10 minutes old gives 10 <= 15 and a pale green status; 20 minutes, or no sync
            // at all, gives pale red.
            if (App.Settings.LastSync.HasValue && (DateTime.Now - App.Settings.LastSync.Value).TotalMinutes <= 15)
                BindingContextModalView.SyncStatusColor = Color.FromRgb(227, 255, 234);
            else
                BindingContextModalView.SyncStatusColor = Color.FromRgb(255, 227, 217);
            // Setting the flag before ProcessLoading makes the post-sync load actually reread the
            // documents.
            BindingContextModalView.NeedUpdateDocs = true;

            await ProcessLoading();
        }

        private void ProcessSelectEmployeeAndMoveToWork(Data.SelectEmployeeArg arg)
        {
            if (arg != null && arg.DocumentItem != null)
            {
                // Without an EmployeeID nothing is saved and the lists are not reloaded;
                // IsTakeFromShowcaseAction is passed on from the page that opened the employee
                // picker.
                if (arg.EmployeeID.HasValue) // кнопка сохрнаить нажата
                {
                    ProductionApp.ViewModel.ProductionDocumentViewModel.SaveItem(arg.DocumentItem, true, arg.IsTakeFromShowcaseAction);
                    BindingContextModalView.LoadDocuments();
                }
            }
        }

        private void ProcessNewDocument(Guid arg)
        {
            // Перечитываем справочники
            BindingContextModalView.LoadDocuments();
        }
        #endregion

        #region Click events
        /// <summary>
        /// Starts a new document by picking an article first; the article picker's
        /// "NewDocumentArticleSelected" message then opens ProductionItemPage with that item.
        /// </summary>
        async void OnItemAdd(object sender, EventArgs e)
        {
            // Создание нового документа с контролем выбора объекта учета 
            await Navigation.PushAsync(new SelectArticlePage()
            {
                DocumentItem = new ProductionDocumentItem(),
                IsCreateDocumentCall = true
            });

        }
        async void OnListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // If the selected object is not a ProductionDocumentItem, the item page gets a null
            // binding context.
            if (e.SelectedItem != null)
                await Navigation.PushAsync(new ProductionItemPage() { BindingContext = e.SelectedItem as ProductionDocumentItem });
        }

        void OnQueueItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The queue and in-work lists each pass their own collection, so the view model knows
            // which list's selection changed.
            BindingContextModalView.ChangeSelectedItem(BindingContextModalView.DocumentsInQueue, e.SelectedItem);
        }


        void OnInWorkItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            BindingContextModalView.ChangeSelectedItem(BindingContextModalView.DocumentsInWork, e.SelectedItem);
        }
        async void OnStartProductionClicled(object sender, EventArgs e)
        {
            // CommandParameter must hold a GUID string, and Single requires exactly one matching
            // document item.
            var guid = Guid.Parse((sender as Button).CommandParameter.ToString());
            var doc = App.Database.GetProductionDocumentItems(guid).Single();
            // The chosen employee comes back through the "EmployeeSelected" message and is handled
            // by ProcessSelectEmployeeAndMoveToWork.
            await Navigation.PushAsync(new SelectEmployeePage() { DocumentItem = doc });
        }

        async void OnFinishProductionClicled(object sender, EventArgs e)
        {
            var guid = Guid.Parse((sender as Button).CommandParameter.ToString());

            var item = App.Database.GetProductionDocument(guid);
            var cfg = new PromptConfig
            {
                Message = "Количество готовой продукции",
                InputType = InputType.Number,
                IsCancellable = true,
                CancelText = "Отмена",
                OkText = "Завершить работу",
                Text = String.Format("{0:N0}", item.OutputQuantity)
            };
            var result = await UserDialogs.Instance.PromptAsync(cfg);

            // A value that is not a number leaves the task in work.
            if (!result.Ok || !decimal.TryParse(result.Value, out var outputQuantity))
                return;

            item.OutputQuantity = outputQuantity;

            // Не вызываем метод ProductionDocumentViewModel.FinishDocument, так как у него не хватает параметра  item.OutputQuantity = Convert.ToDecimal(doc.Input);
            item.EndTime = item.UpdateDate = DateTime.Now;

            // The subtype is taken from IsSubProduct, so a sub-product is saved as SubProduct and
            // any other item as Other.
            item.SubTypeID = item.IsSubProduct ? (long)SubDocType.SubProduct : (long)SubDocType.Other;

            App.Database.SaveProductionItem(item);
            BindingContextModalView.LoadDocuments();
        }

        void ButtonMinus_Clicked(object sender, EventArgs e)
        {
            var guid = Guid.Parse((sender as Button).CommandParameter.ToString());
            // The queue buttons change ProductionQuantity, while the in-work buttons below pass
            // output = true and change OutputQuantity.
            ChangeQuantity(guid, -1);
        }

        void ButtonPlus_Clicked(object sender, EventArgs e)
        {
            var guid = Guid.Parse((sender as Button).CommandParameter.ToString());
            ChangeQuantity(guid, 1);
        }

        void InWorkButtonMinus_Clicked(object sender, EventArgs e)
        {
            var guid = Guid.Parse((sender as Button).CommandParameter.ToString());
            ChangeQuantity(guid, -1, true);
        }

        void InWorkButtonPlus_Clicked(object sender, EventArgs e)
        {
            var guid = Guid.Parse((sender as Button).CommandParameter.ToString());
            ChangeQuantity(guid, 1, true);
        }

        void ChangeQuantity(Guid guid, long change, bool output = false)
        {
            var doc = App.Database.GetProductionDocument(guid);
            // A change is applied only if the result stays above zero: a quantity of 1 with change
            // -1 gives 0 and is ignored, so this path never stores a value below 1.
            if ((!output && doc.ProductionQuantity + change > 0) || (output && doc.OutputQuantity + change > 0))
            {
                if (output)
                    doc.OutputQuantity += change;
                else
                    doc.ProductionQuantity += change;
                doc.UpdateDate = DateTime.Now;
                App.Database.SaveProductionItem(doc);

                // The view model is patched in place with the same delta instead of reloading
                // every document.
                BindingContextModalView.ChangeQuantity(guid, change, output);
            }
        }

        void OnTodayFilter(object sender, EventArgs e) {
            // Changing the date goes through a sync rather than a local reload, so the lists are
            // rebuilt when that sync finishes.
            BindingContextModalView.CurrentDate = DateTime.Today;

            SyncData(true);
        }

        void OnTomorrowFilter(object sender, EventArgs e)
        {
            BindingContextModalView.CurrentDate = DateTime.Today.AddDays(1);

            SyncData(true);
        }

        void OnOrderByPosition(object sender, EventArgs e)
        {
            // Ordering is a view model flag, so the lists must be reloaded to apply it.
            BindingContextModalView.OrderByPosition = true;
            BindingContextModalView.LoadDocuments();
        }


        void OnOrderByName(object sender, EventArgs e)
        {
            BindingContextModalView.OrderByPosition = false;
            BindingContextModalView.LoadDocuments();
        }

        void OnAllFilter(object sender, EventArgs e)
        {
            // The two flags give three filters: all (both true), own only and others only.
            BindingContextModalView.ShowOwnDocuments = true;
            BindingContextModalView.ShowOtherDocuments = true;
            BindingContextModalView.LoadDocuments();
        }

        void OnOwnFilter(object sender, EventArgs e)

        {
            BindingContextModalView.ShowOwnDocuments = true;
            BindingContextModalView.ShowOtherDocuments = false;
            BindingContextModalView.LoadDocuments();
        }

        void OnOtherFilter(object sender, EventArgs e)
        {
            BindingContextModalView.ShowOwnDocuments = false;
            BindingContextModalView.ShowOtherDocuments = true;
            BindingContextModalView.LoadDocuments();
        }

        async void OnMoveToQueue(object sender, EventArgs e)
        {
            if (BindingContextModalView.SelectedInWorkItem is null)
            {
                // Напоминание
                UserDialogs.Instance.Toast("Не выбрано задание в работе для перемещени в очередь");
                return;
            }

            // A task started more than 15 minutes ago cannot go back to the queue: started at
            // 10:00 and checked at 10:20, 10:15 < 10:20, so the move is refused.
            if (BindingContextModalView.SelectedInWorkItem.StartTime.Value.AddMinutes(15) < DateTime.Now)
            {
                // Задание взято в работу заранее, отменяем
                UserDialogs.Instance.Toast("Задание давное в работе. Перемещение в очередь запрещено.");
                return;
            }

            // Запрос на подтверждение
            var cfg = new ConfirmConfig
            {
                Message = $"Переместить задание '{BindingContextModalView.SelectedInWorkItem.ItemName}' - {BindingContextModalView.SelectedInWorkItem.OutputQuantity} в очередь?",
                CancelText = "Отмена",
                OkText = "Да",
                Title = "Возврат задания в очередь",
            };
            if (!await UserDialogs.Instance.ConfirmAsync(cfg))
                return; // Отменили 
            // The move and the reload happen only after the user confirms; cancelling leaves both
            // lists as they are.
            BindingContextModalView.MoveDocumentToQueue(BindingContextModalView.SelectedInWorkItem);
            // Обновляем документы
            BindingContextModalView.LoadDocuments();
            await Task.Yield();
        }

        async void OnTakeFromShowcaseClicled(object sender, EventArgs e)
        {
            // Passes the selected queue item with the showcase flag, which comes back in the
            // "EmployeeSelected" argument and reaches SaveItem.
            await Navigation.PushAsync(new SelectEmployeePage()
            {
                DocumentItem = BindingContextModalView.SelectedInQueueItem,
                IsTakeFromShowcaseAction = true
            });
        }

        async void OnSubproductRequirmentsCalculationClicled(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new SubproductRequirmentsCalculationPage());
        }

        async void OnIngredientsInspectionClicled(object sender, EventArgs e)
        {
            // The ingredients inspection page receives the view model's NotHaveDocs value at
            // construction.
            await Navigation.PushAsync(new IngredientsInspectionListPage(BindingContextModalView.NotHaveDocs));
        }
        #endregion
    }
}
