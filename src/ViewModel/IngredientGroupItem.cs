using System.Collections.ObjectModel;

namespace ProductionApp.ViewModel
{
    /// <summary>
    /// The rows of one ingredient group, under its name.
    /// </summary>
    public class IngredientGroupItem : ObservableCollection<IngredientsInspectionRowItem>
    {
        public string Name { get; set; }
    }
}
