using RestSharp;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MvvmHelpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Timers;
using ProductionApp.Pages;

namespace ProductionApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class IngredientsInspectionListPage : MyContentPage
	{
		/// <summary>
		/// BindingContext must be the item collection itself, since the list binds its ItemsSource
		/// to the whole context.
		/// </summary>
		public IngredientsInspectionListPage()
		{
			// Named XAML elements such as QuantityEntry stay null until this call builds the page.
			InitializeComponent();
		}
	}
}
