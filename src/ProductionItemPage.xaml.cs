/*
 * Edits one production document item held as the page's binding context. The article and employee
 * selection pages are pushed with that same item, so whatever they change shows up here. The queue
 * button checks the quantity, saves the item through ProductionDocumentViewModel.SaveItem and
 * closes the page. When the save returns a document guid, that guid is broadcast as "NewDocument"
 * through MessagingCenter.
 */
using ProductionApp.ViewModel;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ProductionApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductionItemPage : ContentPage
    {
        /// <summary>
        /// Guid returned by the most recent save; it stays null until a save returns one.
        /// </summary>
        private Guid? savedDocumentGuid;
        public Guid? SavedDocumentGuid
        {
            get => savedDocumentGuid;
            set
            {
                // Returning early on an equal value means OnPropertyChanged fires only on a real
                // change.
                if (SavedDocumentGuid == value)
                    return;
                savedDocumentGuid = value;
                OnPropertyChanged();
            }
        }

        private long? itemID;
        public long? ItemID
        {
            get => itemID;
            set
            {
                if (ItemID == value)
                    return;
                itemID = value;
                OnPropertyChanged();
            }
        }

        private bool isSubProduct = false;
        public bool IsSubProduct
        {
            get => isSubProduct;
            set
            {
                if (isSubProduct == value)
                    return;
                isSubProduct = value;
                OnPropertyChanged();
            }
        }

        public ProductionItemPage()
        {
            InitializeComponent();
            // Without an item passed in, the page binds a new, empty item.
            BindingContext = new ProductionDocumentItem();
        }

        public ProductionItemPage(ProductionDocumentItem documentItem)
        {
            InitializeComponent();
            BindingContext = documentItem;
        }

        /// <summary>
        /// This is null if the binding context is not a ProductionDocumentItem, and the handlers
        /// use it unchecked.
        /// </summary>
        ProductionDocumentItem BindingContextModalView => BindingContext as ProductionDocumentItem;

        async void OnToQueueClicked(object sender, EventArgs e)
        {
            // A null quantity and a zero quantity are both rejected; null becomes 0 here, so the
            // alert shows and nothing is saved.
            if ((BindingContextModalView.ProductionQuantity ?? default(decimal)) == default(decimal))
            {
                await DisplayAlert(string.Empty, "Количество указано не задано. Для продолжения укажите количество.", "ок");
                return;
            }
            await SaveItem(false);
        }

        private async Task SaveItem(bool toWork)
        {
            // Quantity is copied from ProductionQuantity, with null becoming 0, and the item is
            // stamped with today's date before saving.
            BindingContextModalView.Quantity = BindingContextModalView.ProductionQuantity?? 0M;
            BindingContextModalView.ProductionDate = DateTime.Today;
            SavedDocumentGuid = ProductionDocumentViewModel.SaveItem(BindingContextModalView, toWork: toWork);
            await Navigation.PopAsync();
            // The message is sent after the page is popped, and only when the save produced a
            // guid.
            if (SavedDocumentGuid.HasValue)
                MessagingCenter.Send<ProductionItemPage, Guid>(this, "NewDocument", SavedDocumentGuid.Value);
        }

        async void OnCancelClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        async void OnSelectArticle(object sender, EventArgs e)
        {
            // The selection page gets this same item instance, so its choice is written into the
            // item bound here.
            await Navigation.PushAsync(new SelectArticlePage() { DocumentItem = BindingContext as ProductionDocumentItem});
        }

        async void OnSelectEmployee(object sender, EventArgs e)
        {
            await SelectEmployee();
        }

        private async Task SelectEmployee()
        {
            await Navigation.PushAsync(new SelectEmployeePage() { DocumentItem = BindingContext as ProductionDocumentItem });
        }
    }
}
