/*
 * Shows every employee from App.Database.Employees in a list each time the page appears, and turns
 * a tap on one into a selection. The caller sets DocumentItem and IsTakeFromShowcaseAction before
 * showing the page. On a tap, the page records EmployeeID. If a DocumentItem was given, it also
 * writes the employee's ID and name into that item, closes the page, and broadcasts the choice
 * through MessagingCenter.
 */
using ProductionApp.Data;
using ProductionApp.Data.MetaData;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ProductionApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectEmployeePage : ContentPage
    {
        /// <summary>
        /// Stays null until an employee is tapped.
        /// </summary>
        private long? employeeID;
        /// <summary>
        /// The item that receives the chosen employee; when it is null, a tap only sets EmployeeID.
        /// </summary>
        private ProductionDocumentItem documentItem;
        /// <summary>
        /// Not read by the page itself; it is passed back to subscribers unchanged in the message.
        /// </summary>
        private bool isTakeFromShowcaseAction;
        private ObservableCollection<EmployeeItem> employees = new ObservableCollection<EmployeeItem>();

        public SelectEmployeePage()
        {
            InitializeComponent();
        }

        public long? EmployeeID
        {
            get => employeeID;
            set
            {
                // Equals on the nullable values treats two nulls as equal, so clearing an already
                // empty ID raises no notification.
                if (Equals(EmployeeID, value)) return;
                employeeID = value;
                OnPropertyChanged(nameof(EmployeeID));
            }
        }

        public ProductionDocumentItem DocumentItem
        {
            get => documentItem;
            set
            {
                if (Equals(documentItem, value)) return;
                documentItem = value;
                OnPropertyChanged(nameof(DocumentItem));
            }
        }

        public bool IsTakeFromShowcaseAction
        {
            get => isTakeFromShowcaseAction;
            set
            {
                if (isTakeFromShowcaseAction == value) return;
                isTakeFromShowcaseAction = value;
                OnPropertyChanged(nameof(IsTakeFromShowcaseAction));
            }
        }

        private ObservableCollection<EmployeeItem> Employees
        {
            get => employees;
            set
            {
                if (Equals(Employees, value)) return;
                employees = value;
                OnPropertyChanged(nameof(Employees));
            }
        }
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await LoadEmployees();
        }

        private async Task LoadEmployees()
        {
            // OnAppearing runs again each time the page is shown, so the list is cleared first
            // and a page that reappears lists every employee once.
            Employees.Clear();
            // Copies the values into a list before iterating, wrapping each employee in an
            // EmployeeItem for display.
            App.Database.Employees.Values.ToList().ForEach(x =>
            {
                Employees.Add(new EmployeeItem(x));
            });
            // The list view is bound in code here, not through the Employees property
            // notification.
            EmployeesListView.ItemsSource = Employees;
            await Task.Yield();
        }

        private async void OnEmployeeItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, and then the handler does
            // nothing.
            var selectedRow = e.SelectedItem as EmployeeItem;
            if (selectedRow != null)
            {
                EmployeeID = selectedRow.ID;
                if (DocumentItem != null)
                {
                    DocumentItem.CookID = selectedRow.ID;
                    DocumentItem.EmployeeName = selectedRow.FullName;

                    // The page is removed before the message goes out, so subscribers receive it
                    // after the previous page is back on top.
                    await Navigation.PopAsync();
                    // Subscribers must use this exact message key, or they never receive the
                    // selection.
                    MessagingCenter.Send(this, "EmployeeSelected", new SelectEmployeeArg
                    {
                        DocumentItem = DocumentItem,
                        EmployeeID = selectedRow.ID,
                        IsTakeFromShowcaseAction = IsTakeFromShowcaseAction,
                    });
                }
            }
        }
    }
}
