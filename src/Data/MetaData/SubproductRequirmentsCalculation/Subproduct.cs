/*
 * Groups one subproduct's documents and ingredients and gives its total quantity as the sum over
 * its documents. The debugger shows an instance by its Name.
 */
using PropertyChanged;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace ProductionApp.Data.MetaData.SubproductRequirmentsCalculation
{
    [DebuggerDisplay("{Name}")]
    public class Subproduct : INotifyPropertyChanged
    {
        #region Public Members

        public long ID { get; set; }
        public string Name { get; set; }
        public List<Document> Documents { get; set; }
        public List<Ingredient> Ingredients { get; set; }

        public decimal Qauntity
        {
            // Documents must not be null, and an empty list gives zero. For example, documents of
            // 2 and 3.5 give 5.5.
            get => Documents.Any() ? Documents.Sum(x => x.Qauntity) : decimal.Zero;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
