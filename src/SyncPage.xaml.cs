/*
 * Modal page that starts data synchronization shortly after it appears and shows its progress in a
 * log kept by the view model. If the sync succeeds, it reveals a close button that counts down
 * from 3 seconds and then closes the page itself. Closing sends "SyncFinished" through
 * MessagingCenter and pops the modal page.
 */
using ProductionApp.ViewModel;
using System;
using Xamarin.Forms;
using ProductionApp.Models;

namespace ProductionApp
{
    public partial class SyncPage : MyContentPage
    {
        private SyncPageViewModel BindingContextModalView => BindingContext as SyncPageViewModel;

        /// <summary>
        /// Seconds left before auto-close. CloseWindow sets it to 0, so a timer that is still
        /// running returns false and stops on its next tick.
        /// </summary>
        private long closeTimer = 3;

        public SyncPage()
        {
            InitializeComponent();
            BindingContext = new SyncPageViewModel();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            //Чтобы успела загрузиться страница
            await WaitAndExecute(10, async () =>
            {
                // запустить синхронизацию данных
                if (await ProductionApp.SyncData.SyncAllData(this, IsApplicationStart)) // если всё успешно то закрыть это окно - но появится кнопка - закрыть
                {
                    BindingContextModalView.CloseSyncWindowButtonIsVisible = true;
                    // The timer keeps firing for as long as OnTimerTick returns true.
                    Device.StartTimer(TimeSpan.FromSeconds(1), () => OnTimerTick());
                }
            });
        }

        private void OnCloseSyncWindow(object sender, EventArgs e)
        {
            CloseWindow();
        }

        bool OnTimerTick()
        {
            // Starting from 3, the ticks show 2, 1 and 0; on the third tick the value reaches 0,
            // the window closes and the method returns false.
            closeTimer--;
            BindingContextModalView.CloseSyncWindowText = $"Закрыть ({closeTimer})";

            if (closeTimer == 0)
            {
                CloseWindow();
            }

            return closeTimer > 0;
        }

        void CloseWindow()
        {
            closeTimer = 0;

            MessagingCenter.Send(this, "SyncFinished");

            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Returns the view model's new log entry; passing false for addToClientLogs keeps the text
        /// out of the app database.
        /// </summary>
        internal LogItem AddLogItem(string text, bool addToClientLogs = true)
        {
            if (addToClientLogs)
                App.Database.AddLog(text);

            return BindingContextModalView.AddSyncLog(text);
        }

        internal void ClearLog() => BindingContextModalView.ClearLog();
    }
}
