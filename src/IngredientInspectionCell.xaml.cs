/*
 * Code-behind for a list cell whose layout is in XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ProductionApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class IngredientInspectionCell : ViewCell
	{
		public IngredientInspectionCell()
		{
			InitializeComponent();
		}
	}
}
