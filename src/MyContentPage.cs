using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ProductionApp
{
    /// <summary>
    /// Base of the app's pages: message subscriptions, delayed work and the start of a data sync.
    /// </summary>
    public class MyContentPage : ContentPage
    {
        // One flag for the whole app: set when a sync starts, cleared by SyncData.SyncAllData.
        private static bool isSyncing;
        private bool syncStarted;

        public MyContentPage()
        {
            Subscribe();
        }

        public bool IsProductionsListPage { get; set; }

        public bool IsApplicationStart { get; set; }

        public bool IsSyncing
        {
            get => isSyncing;
            internal set => isSyncing = value;
        }

        /// <summary>
        /// The page was opened at application start and its sync has not run yet.
        /// </summary>
        public bool NeedSync => IsApplicationStart && !syncStarted;

        public async Task WaitAndExecute(int milliseconds, Action action)
        {
            await Task.Delay(milliseconds);
            action();
        }

        public async Task WaitAndExecute(int milliseconds, Func<Task> action)
        {
            await Task.Delay(milliseconds);
            await action();
        }

        public void StartSyncTask()
        {
            if (NeedSync)
                SyncData(true);
        }

        public async void SyncData(bool isApplicationStart)
        {
            syncStarted = true;
            IsSyncing = true;
            await SyncStartedAsync();
            await Navigation.PushModalAsync(new SyncPage { IsApplicationStart = isApplicationStart });
        }

        public virtual void Subscribe()
        {
        }

        public virtual Task SyncStartedAsync() => Task.CompletedTask;

        public virtual Task AfterSyncFinishedAsync() => Task.CompletedTask;
    }
}
