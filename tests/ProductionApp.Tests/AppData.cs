using System;
using System.IO;
using System.Runtime.CompilerServices;
using ProductionApp;
using Xunit;

// App keeps its database, settings and pages in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProductionApp.Tests
{
    /// <summary>
    /// Gives the test run its own data folder and each test an empty database and no settings.
    /// </summary>
    public static class AppData
    {
        [ModuleInitializer]
        internal static void UseOwnDataFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "productionapp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }

        public static void Reset()
        {
            foreach (var name in App.Database.Database.GetCollectionNames())
            {
                App.Database.Database.GetCollection(name).DeleteAll();
            }
            App.Database.ResetCaches();

            if (File.Exists(App.SettingsPath))
                File.Delete(App.SettingsPath);
            App.Settings = null;
            App.CurrentDate = DateTime.Today;
        }
    }
}
