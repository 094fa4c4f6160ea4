/*
 * Wraps an ingredient inspection row as a bindable item that LiteDB can store. Each new instance
 * gets a fresh Guid as its document key and the current local time as TS, and it can be filled
 * from an existing row. Setters notify only on a real change. Selected also refreshes the three
 * color properties that depend on it, so bound views restyle the row when selection toggles.
 */
using System;
using System.ComponentModel;
using LiteDB;
using ProductionApp.Data.MetaData;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using MetaDataIngredient = ProductionApp.Data.MetaData.Ingredient;

namespace ProductionApp
{
    public class IngredientsInspectionRowItem : IngredientsInspectionRow, INotifyPropertyChanged
    {
        public IngredientsInspectionRowItem()
        {
            this.Guid = Guid.NewGuid();
            this.TS = DateTime.Now;
        }

        /// <summary>
        /// this() runs first, so the fresh Guid and TS are assigned before CloneHelper.Clone is
        /// called with row as source and this item as target.
        /// </summary>
        public IngredientsInspectionRowItem(IngredientsInspectionRow row) : this()
        {
            CloneHelper.Clone(row, this);
        }

        Guid guid;
        /// <summary>
        /// The Guid is the LiteDB document key used by every delete.
        /// </summary>
        [BsonId]
        public Guid Guid
        {
            get => this.guid;
            set
            {
                // An equal value returns early, so reassigning the same key raises no
                // notification; the other setters follow the same pattern.
                if (this.guid == value) {
                    return;
                }

                this.guid = value;
                RaisePropertyChanged ();
            }
        }

        DateTime ts;
        public DateTime TS
        {
            get => this.ts;
            set
            {
                if (this.ts.Equals (value)) {
                    return;
                }

                this.ts = value;
                RaisePropertyChanged ();
            }
        }

        bool processed;
        public bool Processed
        {
            get => this.processed;
            set
            {
                if (this.processed == value) {
                    return;
                }

                this.processed = value;
                RaisePropertyChanged ();
            }
        }

        bool selected;

        public bool Selected
        {
            get => this.selected;
            set
            {
                if (this.selected == value) {
                    return;
                }

                this.selected = value;
                // The color properties have no setters of their own, so their change notices are
                // raised here; without them bound views would keep the old colors after selection
                // changes.
                RaisePropertyChanged(nameof(RowBackgroundColor));
                RaisePropertyChanged(nameof(QuantityFactBackgroundColor));
                RaisePropertyChanged(nameof(RowForegroundColor));
                RaisePropertyChanged ();
            }
        }

        public Color RowBackgroundColor
        {
            get
            {
                return this.Selected ? Color.FromHex("FFEFDB") : Color.White;
            }
        }

        public Color QuantityFactBackgroundColor
        {
            get
            {
                // Zero stock is excluded before the division below, and a missing fact value skips
                // the comparison entirely.
                if (this.QuantityStock != 0M && this.QuantityFact.HasValue)
                {
                    // Relative deviation of the counted quantity from stock: stock 10 and fact 7
                    // give 3/10 = 0.3, which is above 0.2, so the cell gets the alert color, while
                    // fact 9 gives 0.1 and falls through to the default.
                    if (Math.Abs(Math.Abs(this.QuantityStock - this.QuantityFact.Value)/this.QuantityStock) > 0.2M)
                    {
                        return Color.FromHex("FFB3B3");
                    }
                    else
                    {
                        return this.Selected ? Color.FromHex("FFEFDB") : Color.FromHex("FFEFDB");
                    }
                }
                else
                {
                    return this.Selected ? Color.FromHex("FFEFDB") : Color.FromHex("FFEFDB");
                }
            }
        }

        public Color RowForegroundColor
        {
            get
            {
                return this.Selected ? Color.Black : Color.FromHex("111111");
            }
        }
    }
}
