/*
 * Defines a list-view cell that shows a bound group name as one large dark label on a light grey
 * background.
 */
using Xamarin.Forms;

namespace ProductionApp {
    public class IngredientInspectionGroupHeaderCell : ViewCell {

        public IngredientInspectionGroupHeaderCell() {
                var nameLabel = new Label {
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    FontSize = 20d,
                    TextColor = Color.FromRgb(34, 34, 34),
                    BackgroundColor = Color.WhiteSmoke
                };
                // Binds to the Name property of whatever object the list assigns as this cell's
                // binding context.
                nameLabel.SetBinding(Label.TextProperty, "Name");

                // The list view uses this height only when it allows uneven row heights.
                Height = 30d;
                View = nameLabel;
        }
    }
}
