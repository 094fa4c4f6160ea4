/*
 * Uploads locally kept logs and production documents to the service, then downloads reference
 * lists and the documents of App.CurrentDate into App.Database, showing each stage as a line on a
 * SyncPage. SyncAllData uses App.Settings as shared state: LastSync decides which documents go up,
 * and the new times are saved only after every stage has passed, so a failed run uploads the same
 * documents again. The inspection methods form a separate flow in which
 * GetIngredientsInspectionRows must run before CloseIngredientInspection, which reads its cached
 * rows for the document ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ProductionApp.Data.MetaData;
using ProductionApp.Models;
using ProductionApp.WebServicesRequest;

namespace ProductionApp
{
    /// <summary>
    /// Exchanges the local database with the back-office service.
    /// </summary>
    public static class SyncData
    {
        private const string GetAllDataMethod = "ProductionaAppGetData";
        private const string GetDocumentsMethod = "GetProductionDocuments";

        /// <summary>
        /// Replaced on every download; it stays empty until the first one.
        /// </summary>
        private static List<IngredientsInspectionRow> lastInspectionRows = new List<IngredientsInspectionRow>();

        /// <summary>
        /// Runs every step with a line in the page's log; the first error ends the sync and returns false.
        /// </summary>
        public static async Task<bool> SyncAllData(SyncPage page, bool isApplicationStart)
        {
            page.ClearLog();
            var settings = App.Settings;

            try
            {
                // At application start or on a date change every list is downloaded in full.
                if (isApplicationStart)
                    settings.LastSyncTimes.Clear();

                // Taken before the uploads, so a document changed while the sync runs has an
                // UpdateDate after the new LastSync and goes up again next time.
                var syncTime = DateTime.Now;

                var logItem = StartStep(page, "Проверка подключения");
                // A throw from any stage jumps to the catch, and that stage's Ended is not called.
                DataLoader.CheckConnection();
                logItem.Ended();

                logItem = StartStep(page, "Отправка журнала");
                var logs = App.Database.GetLogs();
                if (logs.Any())
                {
                    var savedLogs = await DataLoader.SaveOfflineClientLogs(logs);
                    // Only logs whose Guid the service returned are deleted; the rest stay for the
                    // next sync.
                    App.Database.DeleteLogs(savedLogs.Select(x => x.Guid).ToList());
                }
                logItem.Ended();

                logItem = StartStep(page, "Отправка заданий");
                // With LastSync null, as on the first run, every document is sent; otherwise only
                // those updated after it, e.g. LastSync 10:00 sends a 10:05 edit but not a 09:50
                // one.
                var documents = App.Database.GetProductionDocuments()
                    .Where(x => settings.LastSync == null || x.UpdateDate > settings.LastSync).ToList();
                if (documents.Any())
                {
                    var savedDocuments = await DataLoader.SaveDocuments("SaveProductionDocuments", documents.ToArray());
                    foreach (var document in documents)
                    {
                        // Takes the service's ID for the matching Guid, e.g. a local document with
                        // ID 0 answered with ID 57 and the same Guid becomes 57; an unanswered one
                        // keeps its ID.
                        document.ID = savedDocuments.FirstOrDefault(x => x.Guid == document.Guid)?.ID ?? document.ID;
                    }
                    App.Database.ReplicatorSaveItems(documents);
                }
                logItem.Ended();

                logItem = StartStep(page, "Загрузка справочников");
                var data = await DataLoader.GetAllData(new ProductionaAppGetDataRequest
                {
                    GetArticleGroups = true,
                    GetArticles = true,
                    GetIngredients = true,
                    GetEmployees = true
                });
                // A missing list becomes an empty one, and caches are reset only after all four
                // saves.
                App.Database.ReplicatorSaveItems(data.ArticleGroups ?? new List<ArticleGroup>());
                App.Database.ReplicatorSaveItems(data.Articles ?? new List<Article>());
                App.Database.ReplicatorSaveItems(data.Ingredients ?? new List<Ingredient>());
                App.Database.ReplicatorSaveItems(data.Employees ?? new List<Employee>());
                App.Database.ResetCaches();
                logItem.Ended();

                logItem = StartStep(page, "Загрузка заданий");
                // The date is marked Unspecified so it goes out with neither a Local nor a Utc
                // kind.
                var parameters = new Dictionary<string, object> { { "ProductionDate", DateTime.SpecifyKind(App.CurrentDate, DateTimeKind.Unspecified) } };
                App.Database.ReplicatorSaveItems(await DataLoader.GetDataList<ProductionDocument>(GetDocumentsMethod, parameters));
                logItem.Ended();

                settings.LastSync = syncTime;
                settings.LastSyncTimes[GetAllDataMethod] = syncTime;
                settings.LastSyncTimes[GetDocumentsMethod] = syncTime;
                settings.Save();

                return true;
            }
            catch (Exception ex)
            {
                // The message is shown on the page and written to the offline log, which the next
                // sync uploads in its log stage.
                page.AddLogItem(ex.Message, false);
                App.Database.AddLog(ex.Message, ex.StackTrace, true);
                return false;
            }
            finally
            {
                // Runs on success and failure alike, clearing the page's IsSyncing in both cases.
                page.IsSyncing = false;
            }
        }

        private static LogItem StartStep(SyncPage page, string text)
        {
            var logItem = page.AddLogItem(text);
            logItem.Processing();
            return logItem;
        }

        public static async Task<List<IngredientsInspectionRow>> GetIngredientsInspectionRows()
        {
            lastInspectionRows = await DataLoader.GetDataList<IngredientsInspectionRow>("GetIngredientsInspectionRows");
            return lastInspectionRows;
        }

        /// <summary>
        /// Sends the counted rows kept in the local database and deletes those the service stored;
        /// on an error the rows stay for the next upload.
        /// </summary>
        public static async Task UploadIngredientsInspectionRows()
        {
            var rows = App.Database.GetIngredientsInspectionRows();
            if (!rows.Any())
                return;

            var saved = await DataLoader.SaveIngredientsInspection(rows.ToArray());
            // A row is deleted only when the service returned the same DocumentID and IngredientID
            // pair; unmatched rows are sent again.
            App.Database.DeleteIngredientsInspection(rows
                .Where(r => saved.Any(s => s.DocumentID == r.DocumentID && s.IngredientID == r.IngredientID)).ToList());
        }

        public static async Task<bool> StartIngredientInspection()
        {
            return await DataLoader.StartIngredientInspection();
        }

        public static async Task CloseIngredientInspection()
        {
            // With no downloaded rows, FirstOrDefault gives 0 as the DocumentID.
            var documentID = lastInspectionRows.Select(x => x.DocumentID).FirstOrDefault();
            await DataLoader.CloseIngredientInspection(new Dictionary<string, object> { { "DocumentID", documentID } });
        }
    }
}
