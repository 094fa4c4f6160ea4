/*
 * Holds one production task as a bindable, storable record: the article or subproduct, its status
 * code, date, ordering, priority, timing, quantities, cook and outsourcing data. Every setter
 * returns early on an unchanged value and otherwise raises a change notice, so bound views refresh
 * only on real edits. The setters that feed the debugger summary also announce DebuggerDisplay.
 * The static lists and the two enums give the status codes that SubTypeID holds, one set for
 * articles and one for subproducts, and the database layer compares SubTypeID against them to
 * label and color items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using LiteDB;
using Xamarin.Forms;

namespace ProductionApp
{
    /// <summary>
    /// The debugger shows the summary string below instead of the default type name.
    /// </summary>
    [DebuggerDisplay ("{DebuggerDisplay}")]
    public class ProductionDocument : BaseItem, INotifyPropertyChanged
    {
        bool isSubProduct;
        long itemID;
        long subTypeID;
        DateTime productionDate;
        decimal sorting;
        bool priority;
        DateTime? startTime;
        DateTime? endTime;
        decimal quantity;
        decimal? productionQuantity;
        decimal? outputQuantity;
        long? cookID;
        bool takeFromShowcase;
        DateTime? highlightTillTime;
        bool outsourceProduction;
        string salePointShortName;
        
        public ProductionDocument()
        {
        }

        /// <summary>
        /// Shows the first quantity that is set, in this order: OutputQuantity, then
        /// ProductionQuantity, then Quantity. For example, Quantity 10 with ProductionQuantity 8
        /// and no output shows 8.
        /// </summary>
        string DebuggerDisplay => $"Article {ItemID}, Quantity {OutputQuantity ?? ProductionQuantity ?? Quantity}, SubType {SubTypeID}";

        /// <summary>
        /// Selects which subtype enum applies to SubTypeID and which reference table the database
        /// layer uses to resolve ItemID.
        /// </summary>
        public bool IsSubProduct
        {
            get => this.isSubProduct;
            set
            {
                if (this.isSubProduct == value) {
                    return;
                }

                this.isSubProduct = value;
                RaisePropertyChanged ();
            }
        }

        public long ItemID
        {
            get => this.itemID;
            set
            {
                if (this.itemID == value) {
                    return;
                }

                this.itemID = value;
                RaisePropertyChanged (nameof (DebuggerDisplay));
                RaisePropertyChanged ();
            }
        }

        /// <summary>
        /// Holds a code from ArticleSubtypes or IngredientSubtypes stored as a long; any other
        /// value is kept as it is but gets no status label.
        /// </summary>
        public long SubTypeID
        {
            get => this.subTypeID;
            set
            {
                if (this.subTypeID == value) {
                    return;
                }

                this.subTypeID = value;
                RaisePropertyChanged (nameof (DebuggerDisplay));
                RaisePropertyChanged ();
            }
        }

        public DateTime ProductionDate
        {
            get => this.productionDate;
            set
            {
                // DateTime equality compares ticks only, so a value with the same time but a
                // different Kind counts as equal and raises no notice.
                if (productionDate.Equals (value)) {
                    return;
                }

                this.productionDate = value;
                RaisePropertyChanged ();
            }
        }

        public decimal Sorting
        {
            get => this.sorting;
            set
            {
                if (this.sorting.Equals (value)) {
                    return;
                }

                this.sorting = value;
                RaisePropertyChanged ();
            }
        }

        public bool Priority
        {
            get => this.priority;
            set
            {
                if (this.priority == value) {
                    return;
                }

                this.priority = value;
                RaisePropertyChanged ();
            }
        }

        public DateTime? StartTime
        {
            get => this.startTime;
            set
            {
                // Nullable comparison treats null as equal to null, so clearing an already empty
                // time raises nothing.
                if (this.startTime == value) {
                    return;
                }

                this.startTime = value;
                RaisePropertyChanged ();
            }
        }

        public DateTime? EndTime
        {
            get => this.endTime;
            set
            {
                if (this.endTime == value) {
                    return;
                }

                this.endTime = value;
                RaisePropertyChanged ();
            }
        }

        public decimal Quantity
        {
            get => this.quantity;
            set
            {
                if (this.quantity.Equals (value)) {
                    return;
                }

                this.quantity = value;
                RaisePropertyChanged (nameof (DebuggerDisplay));
                RaisePropertyChanged ();
            }
        }

        public decimal? ProductionQuantity
        {
            get => this.productionQuantity;
            set
            {
                if (this.productionQuantity == value) {
                    return;
                }

                this.productionQuantity = value;
                RaisePropertyChanged (nameof (DebuggerDisplay));
                RaisePropertyChanged ();
            }
        }

        /// <summary>
        /// Once set, this value overrides ProductionQuantity and Quantity in the debugger summary.
        /// </summary>
        public decimal? OutputQuantity
        {
            get => this.outputQuantity;
            set
            {
                if (this.outputQuantity == value) {
                    return;
                }

                this.outputQuantity = value;
                RaisePropertyChanged (nameof (DebuggerDisplay));
                RaisePropertyChanged ();
            }
        }

        public long? CookID
        {
            get => this.cookID;
            set
            {
                if (this.cookID == value) {
                    return;
                }

                this.cookID = value;
                RaisePropertyChanged ();
            }
        }

        public bool TakeFromShowcase
        {
            get => this.takeFromShowcase;
            set
            {
                if (this.takeFromShowcase == value) {
                    return;
                }

                this.takeFromShowcase = value;
                RaisePropertyChanged ();
            }
        }

        /// <summary>
        /// Read together with a queue code: while the current time is before this value, the list
        /// gives the item a highlight color, and null disables the highlight.
        /// </summary>
        public DateTime? HighlightTillTime
        {
            get => this.highlightTillTime;
            set
            {
                if (this.highlightTillTime == value) {
                    return;
                }

                this.highlightTillTime = value;
                RaisePropertyChanged ();
            }
        }

        /// <summary>
        /// When this is set, the list shows SalePointShortName with a marker color; when it is
        /// clear, both are replaced by empty text and a transparent color.
        /// </summary>
        public bool OutsourceProduction
        {
            get => this.outsourceProduction;
            set
            {
                if (this.outsourceProduction == value) {
                    return;
                }

                this.outsourceProduction = value;
                RaisePropertyChanged();
            }
        }

        public string SalePointShortName
        {
            get => this.salePointShortName;
            set
            {
                if (this.salePointShortName == value) {
                    return;
                }

                this.salePointShortName = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Holds one queue code from each enum, so a single Contains check covers articles and
        /// subproducts alike.
        /// </summary>
        public static List<long> QueueSubtype { get; } = new List<long>() {(long) ArticleSubtypes.Queue, (long) IngredientSubtypes.Queue};

        /// <summary>
        /// Pairs the in-work codes the same way.
        /// </summary>
        public static List<long> InWorkSubtype { get; } = new List<long>() {(long) ArticleSubtypes.InWork, (long) IngredientSubtypes.InWork};
        
        /// <summary>
        /// Each member is cast to long wherever it is compared with SubTypeID, so these values must
        /// match the stored codes exactly.
        /// </summary>
        public enum ArticleSubtypes
        {
            Queue    = 80192,
            InWork   = 80193,
            Completed  = 80194,
            Closed   = 80195
        }

        /// <summary>
        /// Subproduct counterpart with its own codes, so an article and a subproduct in the same
        /// state hold different SubTypeID values.
        /// </summary>
        public enum IngredientSubtypes
        {
            Queue    = 81362,
            InWork   = 81363,
            Completed = 81364,
            Closed   = 81365
        }
    }
}
