/*
 * Edits the app's connection settings. The settings come either from App.Settings or from a JSON
 * payload scanned from a QR code, and are checked against the server through DataLoader.
 * ScanQRCodeAsync copies the connection fields, publishes the object to App.Settings and then
 * calls CheckSettings. SaveSettings persists the object and clears App.Settings.
 */
using System;
using MvvmHelpers;
using Newtonsoft.Json;
using ProductionApp.Data.MetaData;
using System.Threading.Tasks;

namespace ProductionApp.ViewModel
{
    public class SettingsViewModel : BaseViewModel
    {
        private Settings settings;

        /// <summary>
        /// Starts as the same object as App.Settings, so edits made through this property change
        /// that shared instance until it is replaced.
        /// </summary>
        public Settings Settings
        {
            get
            {
                return settings;
            }

            set
            {
                if (object.Equals(settings, value))
                    return;

                settings = value;
                OnPropertyChanged();
            }
        }

        public SettingsViewModel()
        {
            this.Settings = App.Settings;
        }

        /// <summary>
        /// Either returns true or throws, never false. A null response and a failed check both
        /// become exceptions, the latter carrying the server's Error text.
        /// </summary>
        internal async Task<bool> CheckSettings(bool setSalePointName)
        {
            DataLoader.CheckConnection();

            await DataLoader.CheckTimeZone();

            var checkResult = await DataLoader.GetDataRow<CheckProductionAppKeyResponse> ("CheckProductionAppKey");
            
            if (checkResult == null)
                throw new Exception("Неопозанная ошибка");

            if (!checkResult.Result)
                throw new Exception(checkResult.Error);

            if (setSalePointName)
                this.Settings.SalePointName = checkResult.SalePointName;

            return true;
        }

        internal void SaveSettings()
        {
            this.Settings.Save();
            // The App-level reference is cleared once the settings are saved.
            App.Settings = null;
        }

        /// <summary>
        /// A null code does nothing; otherwise the text is parsed as JSON Settings. Only the six
        /// connection fields are copied, so the other values in the current settings are kept.
        /// </summary>
        internal async Task ScanQRCodeAsync(string qrcode)
        {
            try
            {
                if (qrcode != null)
                {
                    var newSettings = JsonConvert.DeserializeObject<Settings>(qrcode);

                    if (newSettings != null)
                    {
                        this.Settings.WebServiceIP = newSettings.WebServiceIP;
                        this.Settings.WebServicePort = newSettings.WebServicePort;
                        this.Settings.WebServiceLogin = newSettings.WebServiceLogin;
                        this.Settings.WebServicePassword = newSettings.WebServicePassword;
                        this.Settings.Token = newSettings.Token;
                        this.Settings.SalePointName = newSettings.SalePointName;

                        // App.Settings is pointed at the updated object before the check, so the
                        // check runs with it in place.
                        App.Settings = this.Settings;

                        await CheckSettings(true);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

    }
}
