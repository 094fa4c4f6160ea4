/*
 * Holds one ingredient of a subproduct, with its quantity per unit and the product quantity that
 * scales it.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace ProductionApp.Data.MetaData.SubproductRequirmentsCalculation
{
    public class Ingredient : INotifyPropertyChanged
    {
        #region Properties

        public long IngredientID { get; set; }
        public string IngredientName { get; set; }
        public decimal Quantity { get; set; }
        public decimal ProductQuantity { get; set; }
        /// <summary>
        /// Rounds half to even, so 5 × 0.025 = 0.125 gives 0.12.
        /// </summary>
        public decimal TotalQuantity => Math.Round(ProductQuantity * Quantity, 2);

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
