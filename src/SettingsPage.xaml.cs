/*
 * Shows a settings screen whose SettingsViewModel binding context checks, saves and scans
 * settings, while this page decides where to go next. In first-run mode (IsEmptySettingsCall),
 * appearing removes a given earlier page from the stack and hides Cancel, and saving pushes the
 * productions list instead of returning. Otherwise saving or cancelling pops the page, modally or
 * not depending on IsModal. Two further handlers null App.Database or delete the settings file,
 * then close the main window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Acr.UserDialogs;
using ProductionApp.ViewModel;
using ProductionApp.Interfaces;
using System.Net;

namespace ProductionApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : MyContentPage
    {
        #region Properties
        private Settings _Settings;
        public Settings Settings
        {
            get { return _Settings; }
            set
            {
                if (Equals(_Settings, value))
                    return;
                _Settings = value;
                OnPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Uses an "as" cast, so this is null if the binding context is ever not a
        /// SettingsViewModel; the constructor sets one.
        /// </summary>
        private SettingsViewModel BindingContextModalView => BindingContext as SettingsViewModel;

        private bool _IsEmptySettingsCall;
        /// <summary>
        /// Set by the code that opens the page, before it appears; it is read both in OnAppearing
        /// and in OnSaveClicked.
        /// </summary>
        public bool IsEmptySettingsCall
        {
            get { return _IsEmptySettingsCall; }
            internal set
            {
                if (_IsEmptySettingsCall == value)
                    return;
                _IsEmptySettingsCall = value;
                OnPropertyChanged("IsEmptySettingsCall");
            }
        }

        private ContentPage _RemovePage;
        /// <summary>
        /// Page to take off the navigation stack the first time this page appears in first-run
        /// mode.
        /// </summary>
        public ContentPage RemovePage
        {
            get { return _RemovePage; }
            internal set
            {
                if (Equals(_RemovePage, value))
                    return;
                _RemovePage = value;
                OnPropertyChanged("RemovePage");
            }
        }

        private bool _IsModal;
        /// <summary>
        /// Chooses between PopModalAsync and PopAsync when leaving, so it must match how the page
        /// was shown.
        /// </summary>
        public bool IsModal
        {
            get { return _IsModal; }
            internal set
            {
                if (_IsModal == value)
                    return;
                _IsModal = value;
                OnPropertyChanged();
            }
        }
        #endregion       

        public SettingsPage()
        {
            InitializeComponent();

            BindingContext = new SettingsViewModel();
        }


        protected override void OnAppearing()
        {
            if (IsEmptySettingsCall)
            {
                if (RemovePage != null)
                {
                    this.Navigation.RemovePage(RemovePage);
                    // Cleared after removal so a later OnAppearing does not try to remove the same
                    // page again.
                    RemovePage = null;
                }

                // Without the button, OnCancelClicked, which nulls App.Settings and pops, cannot
                // be reached from it in this mode.
                CancelBtn.IsVisible = false;
            }

            base.OnAppearing();
        }


        private async void OnSaveClicked(object sender, EventArgs e)
        {
            // Passes false to the view model check; any failure has already been shown as an alert
            // and returns false, so nothing is saved and the page stays.
            if (await CheckSettings(false))
            {
                BindingContextModalView.SaveSettings();                

                if (IsEmptySettingsCall)
                {
                    // Hands this page to the list page as its RemovePage, instead of popping back.
                    await Navigation.PushAsync(new ProductionsListPage() { IsApplicationStart = true, RemovePage = this });
                }
                else
                {
                    if (IsModal)
                        await this.Navigation.PopModalAsync();
                    else 
                        await this.Navigation.PopAsync();
                }
            }
        }

        private async void OnQRCodeClicked(object sender, EventArgs e)
        {
            try
            {
                string qrcode;
                IQrScanningService scanSvc = DependencyService.Get<IQrScanningService>();
                qrcode = await scanSvc.ScanAsync();

                await Task.Delay(100);
                using (UserDialogs.Instance.Loading("Проверка настроек...", null, null, true, MaskType.Black))
                {
                    await Task.Delay(10);
                    // The loading dialog is disposed when the using block ends, whether the scan
                    // check succeeds or throws into the catch below.
                    await BindingContextModalView.ScanQRCodeAsync(qrcode);                    
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Ошибка", ex.Message, "Ок");
            }
        }

        private async Task<bool> CheckSettings(bool setSalePointName)
        {
            try
            {
                // Returning from inside the using still disposes the dialog, so it is closed
                // before any alert appears.
                using (UserDialogs.Instance.Loading("Проверка настроек...", null, null, true, MaskType.Black))
                {
                    return await BindingContextModalView.CheckSettings(setSalePointName);
                }
            }
            catch (WebException)
            {
                await DisplayAlert("Ошибка", "Сервер не отвечает или адрес указан не верно", "Ок");
                return false;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Ошибка", ex.Message, "Ок");
                return false;
            }
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            // Cancelling discards App.Settings rather than keeping unsaved edits.
            App.Settings = null;
            if (IsModal)
                await Navigation.PopModalAsync();
            else
                await Navigation.PopAsync();
        }

        private void OnDeleteDB(object sender, EventArgs e)
        {
            App.Database = null;
            // The close is queued on the main thread, after App.Database has already been set to
            // null.
            Device.BeginInvokeOnMainThread(() => {
                Process.GetCurrentProcess().CloseMainWindow();
            });
        }

        private void OnDeleteSettings(object sender, EventArgs e)
        {
            // Only deletes when the file exists; the window is closed in both cases.
            if (File.Exists(App.SettingsPath))
                File.Delete(App.SettingsPath);

            Device.BeginInvokeOnMainThread(() => {
                Process.GetCurrentProcess().CloseMainWindow();
            });
        }

    }
}
