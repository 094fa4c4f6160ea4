using Xamarin.Forms;

namespace ProductionApp
{
    public partial class IngredientsInspectionListPage : MyContentPage
    {
    }
}
