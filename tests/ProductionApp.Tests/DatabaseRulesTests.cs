/*
 * Checks rules of App.Database and ProductionDocumentViewModel against an in-memory setup. Each
 * test builds its documents with the Document helper, saves or passes them through the code under
 * test, and compares the result with fixed subtype codes, names and counts. The constructor resets
 * the shared App state before every test, so no test depends on what another left in the database
 * or settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProductionApp.Data.MetaData;
using ProductionApp.ViewModel;
using Xunit;

namespace ProductionApp.Tests
{
    public class DatabaseRulesTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with an emptied database,
        /// no settings file and CurrentDate set to today.
        /// </summary>
        public DatabaseRulesTests() => AppData.Reset();

        /// <summary>
        /// ID and Guid are left unset, and Quantity 3 is the value the showcase test later expects
        /// as OutputQuantity; an outsourced document carries the short name that the list shows as
        /// its outsource text.
        /// </summary>
        static ProductionDocument Document(long itemID, long subType, bool isSubProduct = false, bool outsource = false) => new ProductionDocument
        {
            ItemID = itemID,
            SubTypeID = subType,
            IsSubProduct = isSubProduct,
            ProductionDate = App.CurrentDate,
            Quantity = 3,
            OutsourceProduction = outsource,
            SalePointShortName = outsource ? "ВТ" : null
        };

        [Fact]
        public void SaveProductionItem_FirstSaveMarksSaved_LaterSavesRaiseVersion()
        {
            var document = Document(1, 80192);
            // The version is taken before any save: the first save only marks the document saved,
            // and each later save adds one, so two more saves give version + 2 when read back from
            // the database.
            var version = document.Version;

            App.Database.SaveProductionItem(document);
            Assert.True(document.Saved);
            Assert.Equal(version, document.Version);

            App.Database.SaveProductionItem(document);
            App.Database.SaveProductionItem(document);
            Assert.Equal(version + 2, App.Database.GetProductionDocument(document.Guid).Version);
        }

        [Fact]
        public void GetProductionDocumentItems_NamesStatusesCookAndDateFilter()
        {
            // Reference data is stored first so that the items can resolve names; ingredient 20
            // has no group, yet its item is expected under the fixed subproduct group name.
            App.Database.ReplicatorSaveItems(new List<ArticleGroup> { new ArticleGroup { ID = 5, Name = "Супы" } });
            App.Database.ReplicatorSaveItems(new List<Article> { new Article { ID = 10, Name = "Борщ", GroupID = 5 } });
            App.Database.ReplicatorSaveItems(new List<Ingredient> { new Ingredient { ID = 20, Name = "Тесто" } });
            App.Database.ReplicatorSaveItems(new List<Employee> { new Employee { ID = 7, ShortName = "Иванов И.", FullName = "Иванов Иван" } });

            var article = Document(10, 80193);
            article.CookID = 7;
            article.StartTime = DateTime.Now;
            var subProduct = Document(20, 81362, isSubProduct: true, outsource: true);
            var tomorrow = Document(10, 80192);
            tomorrow.ProductionDate = App.CurrentDate.AddDays(1);
            foreach (var document in new[] { article, subProduct, tomorrow })
                App.Database.SaveProductionItem(document);

            var items = App.Database.GetProductionDocumentItems();

            // Three documents are saved but the one dated tomorrow is filtered out by CurrentDate,
            // which leaves two.
            Assert.Equal(2, items.Count);
            var articleItem = items.Single(x => x.Guid == article.Guid);
            Assert.Equal(("Борщ", "Супы", "В работе", "Иванов И."), (articleItem.ItemName, articleItem.GroupName, articleItem.SubTypeName, articleItem.EmployeeName));
            // A document that is not outsourced gives an empty string here, not null.
            Assert.Equal(string.Empty, articleItem.OutsourceProductionText);
            var subProductItem = items.Single(x => x.Guid == subProduct.Guid);
            Assert.Equal(("Тесто", "Субпродукты", "В очереди", "ВТ"), (subProductItem.ItemName, subProductItem.GroupName, subProductItem.SubTypeName, subProductItem.OutsourceProductionText));
        }

        [Fact]
        public void SaveItem_SetsSubtypeCodesForQueueWorkAndShowcase()
        {
            // Each call saves a fresh document with subtype 0 and reads back the subtype that
            // SaveItem chose from the three flags.
            long Saved(bool isSubProduct, bool toWork, bool showcase) => App.Database.GetProductionDocument(
                ProductionDocumentViewModel.SaveItem(new ProductionDocumentItem(Document(1, 0, isSubProduct)), toWork, showcase)).SubTypeID;

            // Articles get 80192, 80193 and 80194 for queue, work and showcase, and subproducts
            // get 81362, 81363 and 81364; showcase wins even when toWork is also true.
            Assert.Equal(new long[] { 80192, 80193, 80194, 81362, 81363, 81364 }, new[]
            {
                Saved(false, false, false), Saved(false, true, false), Saved(false, true, true),
                Saved(true, false, false), Saved(true, true, false), Saved(true, false, true)
            });

            // A showcase save with toWork false still marks the document taken from the showcase,
            // copies Quantity 3 into OutputQuantity and sets an end time.
            var showcase = App.Database.GetProductionDocument(ProductionDocumentViewModel.SaveItem(new ProductionDocumentItem(Document(1, 0)), false, true));
            Assert.True(showcase.TakeFromShowcase);
            Assert.Equal(3, showcase.OutputQuantity);
            Assert.NotNull(showcase.EndTime);
        }

        [Fact]
        public void AddDocumentsToSources_SplitsQueueAndWork_AndFiltersOwnAndOther()
        {
            var own = new ProductionDocumentItem(Document(1, 80192));
            var other = new ProductionDocumentItem(Document(2, 81362, outsource: true));
            var inWork = new ProductionDocumentItem(Document(3, 80193));
            // Subtype 80194 goes into neither list, so only the queue and work documents are
            // sorted.
            var completed = new ProductionDocumentItem(Document(4, 80194));
            var documents = new List<ProductionDocumentItem> { own, other, inWork, completed };
            var viewModel = new ProductionDocumentViewModel();

            viewModel.AddDocumentsToSources(documents);
            Assert.Equal(new[] { own, other }, viewModel.DocumentsInQueue);
            Assert.Equal(new[] { inWork }, viewModel.DocumentsInWork);

            viewModel.DocumentsInQueue.Clear();
            viewModel.DocumentsInWork.Clear();
            // With own documents hidden, only the outsourced document stays, so the work list ends
            // up empty and the filter text changes.
            viewModel.ShowOwnDocuments = false;
            viewModel.AddDocumentsToSources(documents);
            Assert.Equal(new[] { other }, viewModel.DocumentsInQueue);
            Assert.Empty(viewModel.DocumentsInWork);
            Assert.Equal("[Другие]", viewModel.ShowOtherFilterText);
        }
    }
}
