/*
 * Computes sub-product requirements for one production date. LoadData fetches the sub-products
 * from the "GetSubproductRequirmentsCalculation" data source, sorts them by name and preselects
 * each one's documents that are not in work. The view is expected to set SelectedSubproduct and
 * fill Products, which UpdateIngredients then reads. UpdateIngredients counts the selected
 * products, totals their quantity and rebuilds the ingredient rows with that total attached. All
 * three collections are created as ObservableRangeCollection in the constructor.
 */
using MvvmHelpers;
using ProductionApp.Data.MetaData;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using SubproductRequirmentsCalculation = ProductionApp.Data.MetaData.SubproductRequirmentsCalculation;

namespace ProductionApp.ViewModel
{
    public class SubproductRequirmentsCalculationViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared static row colours, one each for in-work, queued and selected items.
        /// </summary>
        public static Color InWorkColor { get; set; } = Color.FromRgb(255, 158, 158);
        public static Color InQueueColor { get; set; } = Color.FromRgb(180, 255, 145);
        public static Color SelectedItemColor { get; set; } = Color.FromRgb(255, 245, 204);

        private SubproductRequirmentsCalculation.Subproduct selectedSubproduct;
        public SubproductRequirmentsCalculation.Subproduct SelectedSubproduct 
        {
            get
            {
                return selectedSubproduct;
            }
            set
            {
                if(object.Equals(selectedSubproduct, value))
                    return;

                selectedSubproduct = value;

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The initializers are replaced by ObservableRangeCollection instances in the constructor.
        /// </summary>
        private ObservableCollection<SubproductRequirmentsCalculation.Subproduct> subproducts = new ObservableCollection<SubproductRequirmentsCalculation.Subproduct>();
        public ObservableCollection<SubproductRequirmentsCalculation.Subproduct> Subproducts 
        {
            get
            {
                return subproducts;
            }
            set
            {
                if (object.Equals(Subproducts, value))
                    return;

                subproducts = value;

                OnPropertyChanged();
            }
        }

        private ObservableCollection<SubproductRequirmentsCalculation.Document> products = new ObservableCollection<SubproductRequirmentsCalculation.Document>();
        public ObservableCollection<SubproductRequirmentsCalculation.Document> Products
        {
            get
            {
                return products;
            }
            set
            {
                if (object.Equals(Products, value))
                    return;

                products = value;

                OnPropertyChanged();
            }
        }

        private ObservableCollection<SubproductRequirmentsCalculation.Ingredient> ingredients = new ObservableCollection<SubproductRequirmentsCalculation.Ingredient>();
        public ObservableCollection<SubproductRequirmentsCalculation.Ingredient> Ingredients 
        {
            get
            {
                return ingredients;
            }
            set
            {
                if (object.Equals(Ingredients, value))
                    return;

                ingredients = value;

                OnPropertyChanged();
            }
        }
        private long selectedDocumentCount;
        public long SelectedDocumentCount
        {
            get
            {
                return selectedDocumentCount;
            }
            set
            {
                if (selectedDocumentCount == value)
                    return;

                selectedDocumentCount = value;

                OnPropertyChanged();
            }
        }

        private decimal totalIngredientQuantity;
        public decimal TotalIngredientQuantity
        {
            get
            {
                return totalIngredientQuantity;
            }
            set
            { 
                if (decimal.Equals(totalIngredientQuantity, value))
                    return;

                totalIngredientQuantity = value;

                OnPropertyChanged();
            }
        }

        private DateTime date;
        public DateTime Date 
        {
            get
            {
                return date;
            }
            set
            {
                if (DateTime.Equals(date, value))
                    return;

                date = value;

                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Assigning through the setters replaces the initial ObservableCollection instances with
        /// range-capable ones.
        /// </summary>
        public SubproductRequirmentsCalculationViewModel(DateTime date)
        {
            this.Date = date;
            Subproducts = new ObservableRangeCollection<SubproductRequirmentsCalculation.Subproduct>();
            Products = new ObservableRangeCollection<SubproductRequirmentsCalculation.Document>();
            Ingredients = new ObservableRangeCollection<SubproductRequirmentsCalculation.Ingredient>();
        }

        /// <summary>
        /// Returns at once if a load is already marked busy, and clears all three collections
        /// before fetching.
        /// </summary>
        public async Task LoadData() 
        {
            if (IsBusy) return;

            try
            {
                IsBusy = true;

                Subproducts.Clear();
                Products.Clear();
                Ingredients.Clear();

                // SpecifyKind with Unspecified strips any Local or Utc marking from the date
                // before it is passed as ProductionDate.
                var pars = new Dictionary<string, object> { { "ProductionDate", DateTime.SpecifyKind(Date, DateTimeKind.Unspecified) } };

                foreach (var subproduct in 
                        (await DataLoader.GetDataList<SubproductRequirmentsCalculation.Subproduct>("GetSubproductRequirmentsCalculation", pars))
                        .OrderBy(x => x.Name).ToList())
                {
                    // Documents already in work start unselected, and all other documents start
                    // selected.
                    subproduct.Documents.ForEach(x => x.IsSelected = !x.IsInWork);
                    Subproducts.Add(subproduct);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Ingredients is emptied first. With no sub-product selected it stays empty, and the count
        /// and total keep their previous values.
        /// </summary>
        internal void UpdateIngredients()
        {
            Ingredients.Clear();

            if (SelectedSubproduct == null)
                return;

            SelectedDocumentCount = Products.Where(x => x.IsSelected).Count();
            // Each selected product adds Qauntity times QuantityUnitMeasuring. For example, 3 ×
            // 0.5 plus 2 × 1 gives 3.5.
            TotalIngredientQuantity = Products.Where(x => x.IsSelected).Sum(x => x.Qauntity * x.QuantityUnitMeasuring);

            // One row is built per ingredient of the selected sub-product. Each row carries the
            // same TotalIngredientQuantity as ProductQuantity next to its own Quantity.
            SelectedSubproduct.Ingredients.Select(x => new SubproductRequirmentsCalculation.Ingredient() 
            { 
                IngredientID = x.IngredientID,
                IngredientName = x.IngredientName,
                Quantity = x.Quantity,
                ProductQuantity = TotalIngredientQuantity
            }).ToList().ForEach( x => Ingredients.Add(x)  );
        }
        
    }
}
