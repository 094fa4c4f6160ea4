/*
 * Sets up the application and holds its shared static state. The constructor registers extra
 * encodings, an accent colour and version info, then opens the settings page when settings are
 * empty or the productions list otherwise. Static members keep a working date that never lags
 * behind today, plus a lazily opened database and lazily loaded settings, both stored under local
 * application data.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ProductionApp
{
    public class App : Application
    {
        /// <summary>
        /// Starts at yesterday; the getter lifts any value earlier than today up to today when it
        /// is read.
        /// </summary>
        private static DateTime currentDate = DateTime.Today.AddDays(-1);
        private static ProductionAppDatabase database;
        /// <summary>
        /// Guards first creation of the database so concurrent callers end up sharing one instance.
        /// </summary>
        private static object lockDatabase = new object();
        private static Settings settings;

        public App()
        {
            // Makes code-page encodings available to Encoding lookups beyond the built-in Unicode
            // ones.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Channels are scaled from 0–255 to the 0–1 range this Color constructor takes; the
            // resource must exist before the bar colour below reads it back.
            var accentColorResource = new Color(236.0 / 255.0, 184.0 / 255.0, 113.0 / 255.0);
            Resources = new ResourceDictionary();
            Resources.Add("primaryOrange", accentColorResource);

            VersionNumber = Xamarin.Essentials.AppInfo.VersionString;
            // Convert.ToInt64 throws if the platform build string is not a whole number.
            BuildNumber = Convert.ToInt64(Xamarin.Essentials.AppInfo.BuildString);

            NavigationPage navigationPage = null;
            if (Settings.Empty)
            {
                navigationPage = new NavigationPage(new SettingsPage() { IsEmptySettingsCall = true });
            }
            else
            {
                navigationPage = new NavigationPage(new ProductionsListPage() { IsApplicationStart = true });
            }
            navigationPage.BarBackgroundColor = (Color)Current.Resources["primaryOrange"];
            navigationPage.BarTextColor = Color.White;
            MainPage = navigationPage;
        }

        public static long BuildNumber { get; set; }
        public static String VersionNumber { get; set; }

        public static String DBPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiteDB.db");

        public static DateTime CurrentDate
        {
            get
            {
                // A working date set three days back reads as today, while a future date is
                // returned unchanged.
                if (App.currentDate < DateTime.Today)
                {
                    App.currentDate = DateTime.Today;
                }
                return App.currentDate;
            }
            set
            {
                App.currentDate = value;
            }

        }

        public static String SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "settings.json");

        public static ProductionAppDatabase Database
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the database is open,
                // and the inner one stops a thread that waited on the lock from opening the file a
                // second time.
                if (database == null)
                {
                    lock (lockDatabase)
                    {
                        if (database == null)
                        {
                            database = new ProductionAppDatabase(DBPath);
                        }
                    }
                }

                return database;
            }

            set
            {
                // Only null is acted on. Each Database access below goes through the getter, so an
                // unopened store is opened first. Every collection is emptied, then committed and
                // rebuilt before disposal, and clearing the field lets the next read reopen
                // DBPath.
                if (value == null)
                {
                    Database.ResetCaches();

                    foreach (var collectionName in Database.Database.GetCollectionNames())
                    {
                        Database.Database.GetCollection(collectionName).DeleteAll();
                    }

                    Database.Database.Commit();
                    Database.Database.Rebuild();
                    Database.Database.Dispose();
                    database = null;

                    // Clears the last sync time and writes the settings so the change persists.
                    Settings.LastSync = null;
                    Settings.Save();
                }
            }
        }

        public static Settings Settings
        {
            get
            {
                // Loaded once per process from settings.json when the file exists; otherwise a
                // default with a placeholder sale point name and an empty token is used and not
                // written here.
                if (settings == null)
                {
                    if (File.Exists(SettingsPath))
                    {
                        settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(SettingsPath, Encoding.UTF8));
                    }
                    else
                    {
                        settings = new Settings() { SalePointName = "Не задан токен", Token = string.Empty };
                    }
                }

                return settings;
            }

            set
            {
                settings = value;
            }
        }
    }
}
