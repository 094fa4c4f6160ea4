/*
 * Holds one row of an ingredient inspection document: the ingredient's stock quantity, its counted
 * fact quantity, its price and details of its last income. Read-only properties derive display
 * text and state from these values, and RaisePropertyChanged sends change notifications by
 * property name.
 */
using System.ComponentModel;

namespace ProductionApp
{
	using System;
	using System.Diagnostics;
	using PropertyChanged;

	[DebuggerDisplay("{DebuggerDisplay}")]
	public class IngredientsInspectionRow : INotifyPropertyChanged
	{
		public IngredientsInspectionRow()
		{

		}

		/// <summary>
		/// Debugger summary, for example "Ingredient 7, QuantityStock 3, QuantityFact 2".
		/// </summary>
		string DebuggerDisplay => $"Ingredient {IngredientID}, QuantityStock {QuantityStock}, QuantityFact {QuantityFact}";

		/// <summary>
		/// Идентификатор строки.
		/// </summary>
		public long RowID { get; set; }

		public string DocumentGuid { get; set; }
		public long DocumentID { get; set; }
		public string IngredientGroupName { get; set; }

		public long IngredientID { get; set; }
		public string IngredientName { get; set; }
		/// <summary>
		/// Nullable, so a row can hold no fact quantity, while QuantityStock always has a value.
		/// </summary>
		public decimal? QuantityFact { get; set; }
		public decimal? PreviousQuantityFact { get; set; }
		public decimal QuantityStock { get; set; }
		public long? IngredientWeight { get; set; }
		public decimal Price { get; set; }

		public DateTime? LastIncomeDate { get; set; }
		public decimal LastIncomePrice { get; set; }
		public decimal LastIncomeQuantity { get; set; }

		/// <summary>
		/// A zero price shows as an empty string; 12.5 shows as "12.5".
		/// </summary>
		public string LastIncomePriceString =>
			this.LastIncomePrice != 0 ? this.LastIncomePrice.ToString() : string.Empty;
		public string LastIncomeQuantityString =>
			this.LastIncomeQuantity != 0 ? this.LastIncomeQuantity.ToString() : string.Empty;

		/// <summary>
		/// Последний раз ингредиент отмечен как полуфабрикат.
		/// </summary>
		public bool IsSubproduct { get; set; }

		/// <summary>
		/// Последний раз ингредиент был выполнен.
		/// </summary>
		public bool IsCompleted { get; set; } = false;
		/// <summary>
		/// Recomputed from IsCompleted on every read.
		/// </summary>
		public bool IsNotCompleted => !IsCompleted;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// When called with no argument, CallerMemberName fills propertyName with the calling
		/// member's name.
		/// </summary>
		protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
