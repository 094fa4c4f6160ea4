/*
 * Checks sync with the server. The start sync stores reference data and today's documents. A
 * manual sync sends a locally saved task and brings back the server's ID for it. Later syncs ask
 * only for changes, while changing the date filter downloads everything again. A failing sync
 * keeps its error in the local log and leaves no documents and no LastSync.
 */
using System;
using System.Linq;
using System.Threading;
using ProductionApp.Data.MetaData;
using ProductionApp.ViewModel;
using Xamarin.Forms;
using Xunit;

namespace ProductionApp.Tests
{
    public class SyncTests
    {
        [Fact]
        public void Sync_StoresReferenceDataAndTodaysDocuments_AndSendsLocalChanges()
        {
            using var ui = Ui.Start();
            ui.WaitFor("Борщ");
            Assert.Contains("Последняя синхронизация данных: ", ui.Screen);
            // The light green status colour follows a successful sync.
            Assert.Equal(Color.FromRgb(227, 255, 234), ui.PageModel<ProductionDocumentViewModel>().SyncStatusColor);
            Assert.Equal(ui.Server.State.Articles.Select(x => x.Name).OrderBy(x => x), App.Database.Articles.Values.Select(x => x.Name).OrderBy(x => x));
            Assert.Equal(ui.Server.State.Employees.Count, App.Database.Employees.Count);
            Assert.All(App.Database.GetProductionDocuments(), x => Assert.Equal(DateTime.Today, x.ProductionDate));

            // Saves a new task locally on the main thread; the returned Guid finds the same
            // document on the server afterwards.
            var guid = ui.Host.Run(() => ProductionDocumentViewModel.SaveItem(
                new ProductionDocumentItem { ItemID = 102, Quantity = 2, ProductionQuantity = 2, ProductionDate = DateTime.Today }, false));
            using var documentsAsked = new ManualResetEventSlim();
            // The log callback blocks the documents request until the event is set, which holds
            // the sync part-way while the page model is inspected. The shorter busy timeout lets
            // the tap that starts the held sync return.
            ui.Server.Log = line => { if (line.StartsWith("GetProductionDocuments")) documentsAsked.Wait(); };
            ui.Host.BusyTimeoutMs = 1000;
            ui.Tap("Синхронизировать данные", "tool");
            // While the sync runs, the tasks page does not reload the documents it had.
            Assert.True(ui.PageModel<ProductionDocumentViewModel>().NeedUpdateDocs);
            // Releasing the request lets the sync finish, after which its page and then the tasks
            // page appear.
            documentsAsked.Set();
            ui.Host.BusyTimeoutMs = 10000;
            ui.WaitFor("Закрыть (1)");
            ui.WaitFor("=== Задания ===");

            // The server stored the task for sale point 1, and the local copy took the server's
            // ID.
            var sent = ui.Server.State.Documents.Single(x => x.Document.Guid == guid);
            Assert.Equal(1, sent.SalePointID);
            Assert.Equal(sent.Document.ID, App.Database.GetProductionDocument(guid).ID);
            Assert.Contains("Солянка", ui.Screen);
        }

        [Fact]
        public void NextSync_AsksOnlyForChanges_WhileTheDateFilterDownloadsAll()
        {
            using var ui = Ui.Start();
            ui.WaitFor("Борщ");
            // Articles are deleted locally and the caches reset, which shows whether a sync
            // downloads them again: the sync asking only for changes does not, the date filter
            // does.
            App.Database.Database.GetCollection<Article>().DeleteAll();
            App.Database.ResetCaches();

            ui.Tap("Синхронизировать данные", "tool");
            ui.WaitFor("=== Задания ===");
            Assert.Empty(App.Database.Articles);

            ui.Tap("Завтра", "tool");
            ui.WaitFor("=== Задания ===");
            Assert.Equal(ui.Server.State.Articles.Count, App.Database.Articles.Count);
            Assert.Contains(App.Database.GetProductionDocuments(), x => x.ProductionDate == DateTime.Today.AddDays(1));
            Assert.Contains("[Завтра]", ui.Screen);
        }

        [Fact]
        public void FailingSync_ShowsTheError_KeepsItAsClientLog_AndTasksWait()
        {
            // An unknown key makes the start sync fail with the server's message.
            using var ui = Ui.Start("unknown-key");
            ui.WaitFor("Неизвестный ключ точки продаж");

            Assert.StartsWith("=== Синхронизация данных ===", ui.Screen);
            // No close button appears, so the tasks page is never reached.
            Assert.DoesNotContain("Закрыть", ui.Screen);
            Assert.Contains(App.Database.GetLogs(), x => x.IsError && x.Message == "Неизвестный ключ точки продаж");
            Assert.Empty(App.Database.GetProductionDocuments());
            Assert.Null(App.Settings.LastSync);
        }
    }
}
