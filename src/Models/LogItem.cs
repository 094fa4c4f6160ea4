/*
 * Tracks a log line's text and its status, which goes through Pending, Processing and Ended. It
 * raises PropertyChanged itself so that bound views refresh. A new item starts as Pending, and
 * Processing() and Ended() move it on. Done and UnDone are derived from Status.
 */
using System.ComponentModel;

using PropertyChanged;

namespace ProductionApp.Models
{   
    public class LogItem : INotifyPropertyChanged
    {
        #region Fields

        private LogItemStatus _status;
        private string _text;

        #endregion

        #region Infrastructure

        public LogItem(string text)
        {
            Status = LogItemStatus.Pending;
            Text = text;
        }

        #endregion

        #region Public Members

        #region Properties
        
        public LogItemStatus Status
        {
            get => _status;
            set
            {
                // Setting the current value again raises no events.
                if (_status == value)
                    return;

                _status = value;
                
                // Done and UnDone have no setters, so their change notices must come from here.
                OnPropertyChanged(nameof(Done));
                OnPropertyChanged(nameof(UnDone));
                OnPropertyChanged(nameof(Status));
            }
        }

        public string Text
        {
            get => _text;
            set
            {
                if (Text == value)
                    return;

                _text = value;                
                OnPropertyChanged(nameof(Text));
            }
        }
        
        public bool Done => Status == LogItemStatus.Ended;
        public bool UnDone => !Done;

        #endregion

        #region Methods

        /// <summary>
        /// Neither method checks the current status, so Ended() works from Pending and Processing()
        /// works after Ended.
        /// </summary>
        public void Processing() => Status = LogItemStatus.Processing;
        public void Ended() => Status = LogItemStatus.Ended;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Nothing is raised while no handler is attached.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #endregion

        #region Types

        public enum LogItemStatus
        {
            Pending,
            Processing,
            Ended
        }

        #endregion
    }
}
