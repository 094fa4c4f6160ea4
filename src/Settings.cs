using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PropertyChanged;

namespace ProductionApp
{
    /// <summary>
    /// Connection, key and sync times of the app, kept as JSON in App.SettingsPath.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class Settings
    {
        public string WebServiceIP { get; set; }
        public string WebServicePort { get; set; }
        public string WebServiceLogin { get; set; }
        public string WebServicePassword { get; set; }
        public string Token { get; set; }
        public string SalePointName { get; set; }
        public bool ReadOnlyMode { get; set; }
        public DateTime? LastSync { get; set; }

        /// <summary>
        /// The time of each method's last download, sent back as LastUpdate.
        /// </summary>
        public Dictionary<string, DateTime> LastSyncTimes { get; set; } = new Dictionary<string, DateTime>();

        [JsonIgnore]
        public bool Empty => string.IsNullOrEmpty(Token);

        [JsonIgnore]
        public string VersionNumber => App.VersionNumber;

        [JsonIgnore]
        public long BuildNumber => App.BuildNumber;

        public DateTime? GetLastSyncTime(string method)
        {
            if (LastSync == null || !LastSyncTimes.TryGetValue(method, out var time))
                return null;

            return time;
        }

        public void Save()
        {
            File.WriteAllText(App.SettingsPath, JsonConvert.SerializeObject(this));
        }
    }
}
