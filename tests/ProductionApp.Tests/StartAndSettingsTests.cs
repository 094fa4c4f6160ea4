/*
 * Covers the start and the settings page. Without saved settings the app opens settings with no
 * cancel button. Saving checks the entered key with the server before the settings file is
 * written. A scanned QR code fills the form from settings JSON. The settings page opened from the
 * menu can cancel edits or empty the local database. Saved values are read back from the JSON file
 * itself.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xunit;

namespace ProductionApp.Tests
{
    public class StartAndSettingsTests
    {
        /// <summary>
        /// Reads the file on disk rather than App.Settings, so each check covers what was really
        /// written.
        /// </summary>
        static Settings SavedSettings() => JsonConvert.DeserializeObject<Settings>(File.ReadAllText(App.SettingsPath));

        [Fact]
        public void Start_ShowsSettingsWithoutCancelFirst_AndTasksWithSavedSettings()
        {
            // A null token skips saving settings, so this is a first start; the second start has
            // saved settings and goes straight to the tasks page.
            using (var ui = Ui.Start(token: null))
            {
                Assert.StartsWith("=== Настройка приложения ===", ui.Screen);
                Assert.DoesNotContain("Отмена", ui.Screen);
            }

            using (var ui = Ui.Start())
            {
                ui.WaitFor("=== Задания ===");
            }
        }

        [Fact]
        public void FirstStart_SaveChecksWithServer_StoresSettings_AndOpensTasks()
        {
            using var ui = Ui.Start(token: null);
            ui.Type("Точка продаж", "Кухня");
            ui.Type("Адрес сервера", "127.0.0.1");
            ui.Type("Порт", ui.Server.Port.ToString());
            ui.Type("Логин", "kitchen");
            ui.Type("Пароль", Ui.Password);
            ui.Type("Ключ", "key-main");
            ui.Tap("Сохранить настройки");

            ui.WaitFor("Борщ");
            Assert.StartsWith("=== Задания ===", ui.Screen);
            // The settings page was replaced, not left underneath, so the tasks page is the only
            // page on the navigation stack.
            Assert.Equal(1, ui.Host.Run(() => Application.Current.MainPage.Navigation.NavigationStack.Count));
            var saved = SavedSettings();
            // The file keeps the key, the typed sale point name and the port, and the first sync
            // has set LastSync.
            Assert.Equal(("key-main", "Кухня", ui.Server.Port.ToString()), (saved.Token, saved.SalePointName, saved.WebServicePort));
            Assert.NotNull(saved.LastSync);
        }

        [Fact]
        public void Save_WithWrongKeyOrNoServer_ShowsTheError_AndSavesNothing()
        {
            using var ui = Ui.Start(token: null);
            ui.Type("Адрес сервера", "127.0.0.1");
            ui.Type("Порт", ui.Server.Port.ToString());
            ui.Type("Логин", "kitchen");
            ui.Type("Пароль", Ui.Password);
            ui.Type("Ключ", "no-such-key");

            // The running server rejects the unknown key with its own message.
            Assert.Contains("Неизвестный ключ точки продаж", ui.Tap("Сохранить настройки"));
            ui.Command("ok");

            // With the server stopped, the same save gives the no-answer message instead.
            ui.Server.Stop();
            Assert.Contains("Сервер не отвечает или адрес указан не верно", ui.Tap("Сохранить настройки"));
            ui.Command("ok");

            Assert.StartsWith("=== Настройка приложения ===", ui.Screen);
            // Neither failure leaves a settings file behind.
            Assert.False(File.Exists(App.SettingsPath));
        }

        [Fact]
        public void QrCode_WithSettingsJson_FillsAndChecksSettings_OtherTextShowsAnAlert()
        {
            using var ui = Ui.Start(token: null);
            ui.Tap("Сканировать QR код настроек");
            // Scanned text that is not settings JSON raises an error alert.
            ui.Command("scan not settings");
            Assert.Contains("--- alert: Ошибка", ui.Screen);
            ui.Command("ok");

            ui.Tap("Сканировать QR код настроек");
            ui.Command("scan " + JsonConvert.SerializeObject(new Settings
            {
                WebServiceIP = "127.0.0.1",
                WebServicePort = ui.Server.Port.ToString(),
                WebServiceLogin = "kitchen",
                WebServicePassword = Ui.Password,
                Token = "key-second"
            }));

            // Valid JSON fills the form and is checked with the server at once: no alert appears,
            // and the sale point name, which is not in the scanned JSON, comes from the server.
            Assert.DoesNotContain("alert", ui.Screen);
            Assert.Contains("Entry: key-second", ui.Screen);
            Assert.Contains("Entry: Кафе «Вокзальное»", ui.Screen);
            Assert.Contains($"Entry: {ui.Server.Port}", ui.Screen);
        }

        [Fact]
        public void SettingsFromMenu_CancelKeepsNoEdits_DeleteDbEmptiesCollections()
        {
            using var ui = Ui.Start();
            ui.WaitFor("Борщ");
            ui.Tap("Настройки", "tool");
            Assert.Contains("Entry: key-main", ui.Screen);
            // Cancel drops the edited key: the tasks page returns and App.Settings still holds
            // key-main.
            ui.Type("Ключ", "edited");
            ui.Tap("Отмена");
            Assert.StartsWith("=== Задания ===", ui.Screen);
            Assert.Equal("key-main", App.Settings.Token);

            ui.Tap("Настройки", "tool");
            // Deleting the database clears LastSync in the saved file and leaves every collection
            // empty.
            ui.Tap("Удалить БД");

            Assert.Null(SavedSettings().LastSync);
            Assert.All(App.Database.Database.GetCollectionNames(), name => Assert.Equal(0, App.Database.Database.GetCollection(name).Count()));
        }
    }
}
