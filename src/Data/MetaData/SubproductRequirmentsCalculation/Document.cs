/*
 * Holds one document row of a subproduct requirement calculation: identifiers, article data, a
 * quantity and the IsInWork and IsSelected flags. Those flags pick the quantity cell colour and
 * the row colour from static colours on the view model.
 */
using ProductionApp.ViewModel;
using PropertyChanged;
using System.ComponentModel;
using Xamarin.Forms;

namespace ProductionApp.Data.MetaData.SubproductRequirmentsCalculation
{
    public class Document : INotifyPropertyChanged
    {
        #region Public Members

        public long ID { get; set; }
        public bool OutsourceProduction { get; set; }
        public string SalePointShortName { get; set; }
        public decimal Sorting { get; set; }
        public bool Priority { get; set; }
        public long ArticleID { get; set; }
        public string ArticleName { get; set; }
        public decimal QuantityUnitMeasuring { get; set; }

        public bool IsInWork { get; set; }

        /// <summary>
        /// Subproduct.Qauntity adds this value up across its documents.
        /// </summary>
        public decimal Qauntity { get; set; }

        /// <summary>
        /// Worked out on each read: documents in work get InWorkColor, and all others get
        /// InQueueColor.
        /// </summary>
        public Color? QuantityBackGroundColor => IsInWork ? SubproductRequirmentsCalculationViewModel.InWorkColor : SubproductRequirmentsCalculationViewModel.InQueueColor;

        public bool IsSelected { get; set; }
        /// <summary>
        /// Unselected rows fall back to WhiteSmoke.
        /// </summary>
        public Color? BackGroundColor => IsSelected ? SubproductRequirmentsCalculationViewModel.SelectedItemColor : Color.WhiteSmoke;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
