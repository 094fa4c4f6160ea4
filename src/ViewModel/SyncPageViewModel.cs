/*
 * Holds the sync log lines and the state of the close button for the sync page, raising change
 * notifications through SetProperty so bound views update. AddSyncLog returns the new line so the
 * caller can update that same line later.
 */
using System.Collections.ObjectModel;
using MvvmHelpers;
using ProductionApp.Models;

namespace ProductionApp.ViewModel
{
    public class SyncPageViewModel : BaseViewModel
    {
        public ObservableCollection<LogItem> Logs { get; } = new ObservableCollection<LogItem>();

        private string closeSyncWindowText = "Закрыть";
        public string CloseSyncWindowText
        {
            get => closeSyncWindowText;
            set => SetProperty(ref closeSyncWindowText, value);
        }

        private bool closeSyncWindowButtonIsVisible;
        public bool CloseSyncWindowButtonIsVisible
        {
            get => closeSyncWindowButtonIsVisible;
            set => SetProperty(ref closeSyncWindowButtonIsVisible, value);
        }

        public LogItem AddSyncLog(string text)
        {
            var logItem = new LogItem(text);
            Logs.Add(logItem);
            return logItem;
        }

        public void ClearLog() => Logs.Clear();
    }
}
