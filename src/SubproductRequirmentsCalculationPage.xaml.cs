/*
 * Shows subproduct requirements for App.CurrentDate in three linked lists: subproducts, the
 * documents of the chosen subproduct, and ingredients. The view model's LoadData fills the data
 * each time the page appears and on refresh. Picking a subproduct refills the shared Products
 * collection from its Documents. Tapping a document or using the in-work buttons changes
 * IsSelected flags on Products, and each change ends with UpdateIngredients so the ingredient list
 * follows the selection.
 */
using Acr.UserDialogs;
using ProductionApp.Data.MetaData.SubproductRequirmentsCalculation;
using ProductionApp.ViewModel;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ProductionApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SubproductRequirmentsCalculationPage : ContentPage
	{
		public SubproductRequirmentsCalculationPage()
		{
			InitializeComponent();
			BindingContext = new SubproductRequirmentsCalculationViewModel(App.CurrentDate);

            // The two labels take their colors from static view model fields, so they match the
            // colors that class defines.
            InQueueLabel.BackgroundColor = SubproductRequirmentsCalculationViewModel.InQueueColor;
			InWorkLabel.BackgroundColor = SubproductRequirmentsCalculationViewModel.InWorkColor;
		}

		private SubproductRequirmentsCalculationViewModel BindingContextModalView =>
			BindingContext as SubproductRequirmentsCalculationViewModel;

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			// Runs on every appearance, so returning to the page reloads the data.
			await LoadInfo();
		}

		private async Task LoadInfo()
		{
			try
			{
				// The loading dialog is disposed when this block exits, even on an exception, so
				// it is gone before any alert below appears.
				using (UserDialogs.Instance.Loading("Загрузка данных..."))
				{
					await BindingContextModalView.LoadData();
					// ItemsSource is set only after a successful load; on failure the list keeps
					// its previous items.
					SubproductsListView.ItemsSource = BindingContextModalView.Subproducts;
				}
			}
			catch (WebException)
			{
				// Network failures get a fixed message, and other errors show their own text.
				await DisplayAlert("Ошибка", "Сервер недоступен, проверьте интернет подключение или настройки приложения", "Ок");
			}
			catch (Exception ex)
			{
				await DisplayAlert("Ошибка", ex.Message, "Ок");
			}
		}

		private async void OnRefreshClicled(object sender, EventArgs e)
		{
			await LoadInfo();
		}

		private void OnSubproductItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			if (e.SelectedItem != null)
			{
				var selectedSubproduct = (e.SelectedItem as Subproduct);
				// Products is one collection reused for every subproduct, so it is cleared and
				// refilled rather than replaced.
				BindingContextModalView.Products.Clear();
				selectedSubproduct.Documents.ForEach(x => BindingContextModalView.Products.Add(x)); // обновляем нижний лист продуктов

                DocumentProductsListView.ItemsSource = BindingContextModalView.Products; // обновляем презентацию в нижнем листе продуктов

                BindingContextModalView.UpdateIngredients(); // обновляем нижний лист ингредиентов
            }
        }

		private void DocumentProductItemTapped(object sender, ItemTappedEventArgs e)
		{
			if (e.Item != null)
			{
                DocumentProductsListView.BeginRefresh();
				DocumentProductsListView.SelectedItem = null; // делаем анселект чтобы можно было несколько раз по одному и тоуже нажимать
				var selectedProduct = e.Item as Document;
				// Every row with the tapped ID flips, so two rows with ID 5 toggle together, and a
				// second tap flips them back.
				BindingContextModalView.Products.Where(x => x.ID == selectedProduct.ID).ToList().ForEach(x => x.IsSelected = !x.IsSelected);
				BindingContextModalView.UpdateIngredients(); // обновляем нижний лист ингредиентов
                DocumentProductsListView.EndRefresh();
			}
		}

		private void OnExcludeDocumentsInWorkClicled(object sender, EventArgs e)
		{
			// Does nothing while Products is null; otherwise it clears IsSelected on in-work
			// documents only and leaves other selections unchanged.
			if (BindingContextModalView.Products == null) return;
			var inWorkDocs = BindingContextModalView.Products.Where(x => x.IsInWork).ToList();
			SetSelectedFlag(inWorkDocs, false);
		}

        private void OnIncludeDocumentsInWorkClicled(object sender, EventArgs e)
        {
            if (BindingContextModalView.Products == null) return;
            var inWorkDocs = BindingContextModalView.Products.Where(x => x.IsInWork).ToList();
            SetSelectedFlag(inWorkDocs,  true);
        }

		/// <summary>
		/// Shared by both in-work buttons: it sets one flag on the given documents, then recomputes
		/// ingredients once for the whole batch.
		/// </summary>
		private void SetSelectedFlag(System.Collections.Generic.List<Document> docs, bool flag) {
            docs.ForEach(x => { x.IsSelected = flag; });
            BindingContextModalView.UpdateIngredients(); // обновляем нижний лист ингредиентов
        }

    }
}
