/*
 * Keeps one LiteDB database open for the app and serves production documents, reference data,
 * offline logs and ingredient inspection rows from it. Articles, groups, employees and ingredients
 * are loaded once into ID-keyed dictionaries on first access and reused until ResetCaches clears
 * them, so code that replaces that reference data must reset the caches to see it. Production
 * documents for the current date are turned into display items whose names, status labels and
 * colors come from those caches. The other methods read, upsert or delete records in collections
 * chosen by the item type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using ProductionApp.Data.MetaData;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ProductionApp
{
    using MetaDataArticle = Data.MetaData.Article;
    using MetaDataArticleGroup = Data.MetaData.ArticleGroup;
    using MetaDataEmployee = Data.MetaData.Employee;
    using MetaDataIngredient = Data.MetaData.Ingredient;

    public class ProductionAppDatabase
    {
        /// <summary>
        /// Null means not loaded yet; the property below fills it on first read.
        /// </summary>
        Dictionary<long, MetaDataArticle> articles;

        /// <summary>
        /// ToDictionary throws if two stored articles share an ID, and the same holds for the other
        /// three caches.
        /// </summary>
        public Dictionary<long, MetaDataArticle> Articles =>
            this.articles ??= Database.GetCollection<MetaDataArticle>().FindAll()
                .ToDictionary(x => x.ID, y => y);

        Dictionary<long, MetaDataArticleGroup> articleGroups;

        public Dictionary<long, MetaDataArticleGroup> ArticleGroups =>
            this.articleGroups ??= Database.GetCollection<MetaDataArticleGroup>().FindAll()
                .ToDictionary(x => x.ID, y => y);

        Dictionary<long, MetaDataEmployee> employees;

        public Dictionary<long, MetaDataEmployee> Employees =>
            this.employees ??= Database.GetCollection<MetaDataEmployee>().FindAll()
                .ToDictionary(x => x.ID, y => y);

        Dictionary<long, MetaDataIngredient> ingredients;

        public Dictionary<long, MetaDataIngredient> Ingredients =>
            this.ingredients ??= Database.GetCollection<MetaDataIngredient>().FindAll()
                .ToDictionary(x => x.ID, y => y);

        /// <summary>
        /// This drops only the in-memory copies; the next property access reads the whole
        /// collection again.
        /// </summary>
        public void ResetCaches()
        {
            this.articles = null;
            this.articleGroups = null;
            this.employees = null;
            this.ingredients = null;
        }
        
        public LiteDatabase Database { get; set; }
        
        /// <summary>
        /// The connection is opened directly on the file, and Rebuild runs on every construction
        /// before any query is made.
        /// </summary>
        public ProductionAppDatabase(string dbPath)
        {
            var connectionString = new ConnectionString
            {
                Filename = dbPath,
                Connection = ConnectionType.Direct
            };
            
            Database = new LiteDatabase(connectionString);
            Database.Rebuild();
        }

        /// <summary>
        /// A null guid returns every document of App.CurrentDate. A value narrows the result to
        /// that one document, still only if its date matches, so the list may be empty.
        /// </summary>
        public List<ProductionDocumentItem> GetProductionDocumentItems(Guid? guid = null)
        {
            var documentItems = new List<ProductionDocumentItem>();
            documentItems.AddRange(GetProduction(guid));
            return documentItems;
        }

        private List<ProductionDocumentItem> GetProduction(Guid? guid)
        {
            // Both branches load the whole collection and filter in memory; ProductionDate must
            // equal App.CurrentDate exactly, time part included.
            var productions = guid.HasValue 
                ? Database.GetCollection<ProductionDocument>().FindAll().Where(x => x.Guid == guid.Value && x.ProductionDate == App.CurrentDate).ToList() 
                : Database.GetCollection<ProductionDocument>().FindAll().Where(x=>x.ProductionDate == App.CurrentDate).ToList();

            var documentItems = productions.Select(x => new ProductionDocumentItem(x)).ToList();
            
            foreach (var item in documentItems)
            {
                // Subproducts take their name from the ingredient cache and articles from the
                // article cache, and each branch maps its own set of subtype codes to a status
                // label.
                if (item.IsSubProduct)
                {
                    if (Ingredients.ContainsKey(item.ItemID))
                    {
                        item.ItemName = Ingredients[item.ItemID].Name;
                        // Subproducts get a fixed group label instead of a looked-up group.
                        item.GroupName = "Субпродукты";
                    }

                    // A code outside the four leaves SubTypeName unset.
                    switch (item.SubTypeID)
                    {
                        case (long)ProductionDocument.IngredientSubtypes.Queue:
                            item.SubTypeName = "В очереди";
                            break;
                        case (long)ProductionDocument.IngredientSubtypes.InWork:
                            item.SubTypeName = "В работе";
                            break;
                        case (long)ProductionDocument.IngredientSubtypes.Completed:
                            item.SubTypeName = "Завершено";
                            break;
                        case (long)ProductionDocument.IngredientSubtypes.Closed:
                            item.SubTypeName = "Закрыто";
                            break;
                    }
                }
                else
                {
                    if (Articles.ContainsKey(item.ItemID))
                    {
                        item.ItemName = Articles[item.ItemID].Name;
                        // An article whose group ID is missing from the group cache keeps its name
                        // but gets no group name.
                        if (ArticleGroups.ContainsKey(Articles[item.ItemID].GroupID))
                        {
                            item.GroupName = ArticleGroups[Articles[item.ItemID].GroupID].Name;
                        }
                    }

                    switch (item.SubTypeID)
                    {
                        case (long)ProductionDocument.ArticleSubtypes.Queue:
                            item.SubTypeName = "В очереди";
                            break;
                        case (long)ProductionDocument.ArticleSubtypes.InWork:
                            item.SubTypeName = "В работе";
                            break;
                        case (long)ProductionDocument.ArticleSubtypes.Completed:
                            item.SubTypeName = "Завершено";
                            break;
                        case (long)ProductionDocument.ArticleSubtypes.Closed:
                            item.SubTypeName = "Закрыто";
                            break;
                    }
                }
                
                // No cook, or a cook ID absent from the employee cache, leaves EmployeeName unset.
                if (item.CookID.HasValue)
                {
                    if (Employees.ContainsKey(item.CookID.Value))
                    {
                        item.EmployeeName = Employees[item.CookID.Value].ShortName;
                    }
                }
                
                // Priority takes precedence over the temporary highlight, and when neither applies
                // StatusColor is left untouched. The highlight needs a queue code of either kind
                // and the current time before HighlightTillTime, so it stops applying the next
                // time the list is built after that moment.
                if (item.Priority)
                {
                    item.StatusColor = Color.FromRgb(247, 198, 198);
                }
                else if (item.HighlightTillTime != null && ProductionDocument.QueueSubtype.Contains(item.SubTypeID) && DateTime.Now < item.HighlightTillTime)
                {
                    item.StatusColor = Color.FromRgb(255, 237, 237);
                }
                
                // Both branches set the text and the color, so every item leaves with defined
                // outsource fields.
                if (item.OutsourceProduction)
                {
                    item.OutsourceProductionText = item.SalePointShortName;
                    item.OutsourceProductionColor = Color.FromRgb(255, 245, 204);
                }
                else
                {
                    item.OutsourceProductionText = string.Empty;
                    item.OutsourceProductionColor = Color.Transparent;
                }
            }

            return documentItems;
        }

        public List<ProductionDocument> GetProductionDocuments()
        {
            return Database.GetCollection<ProductionDocument>().FindAll().ToList();
        }

        public bool DocumentsExist()
        {
            // Loads every document only to count them; the result is true if at least one exists,
            // whatever its date.
            return Database.GetCollection<ProductionDocument>().FindAll().Count() > 0;
        }

        public ProductionDocument GetProductionDocument(Guid guid)
        {
            // Returns null when no document has this Guid.
            return Database.GetCollection<ProductionDocument>().FindAll().Where(i => i.Guid == guid).FirstOrDefault();
        }
        
        public List<MetaDataArticleGroup> GetArticleGroups()
        {
            return Database.GetCollection<MetaDataArticleGroup>().FindAll().ToList();
        }

        /// <summary>
        /// An unknown groupID gives an empty list.
        /// </summary>
        public List<MetaDataArticle> GetArticles(long groupID)
        {
            return Database.GetCollection<MetaDataArticle>().FindAll().Where(x => x.GroupID == groupID).ToList();
        }

        /// <summary>
        /// The first save only marks the document as saved, and each later save raises Version by
        /// one, so a new document saved three times ends with Version raised by 2. Both changes are
        /// made on the passed object before the write; LiteDB's Upsert returns true when it
        /// inserted and false when it updated.
        /// </summary>
        public bool SaveProductionItem(ProductionDocument item)
        {
            if (item.Saved)
            {
                item.Version++;
            }
            else
            {
                item.Saved = true;
            }

            return Database.GetCollection<ProductionDocument>().Upsert(item);
        }

        /// <summary>
        /// Each item is upserted on its own into the collection named after T, so an existing key
        /// replaces the stored record and a new key adds one.
        /// </summary>
        public void ReplicatorSaveItems<T>(List<T> items)
        {
            foreach (var item in items)
            {
                Database.GetCollection<T>().Upsert(item);
            }
        }
        
        public void AddLog(string message, string callStack = "", bool isError = false, string errorCode = null)
        {
            var logItem = new OfflineClientLogItem
            {
                Message = message,
                CallStack = callStack,
                IsError = isError,
                ErrorCode = errorCode
            };

            Database.GetCollection<OfflineClientLogItem>().Upsert(logItem);
        }

        public List<OfflineClientLogItem> GetLogs()
        {
            return Database.GetCollection<OfflineClientLogItem>().FindAll().ToList();
        }

        /// <summary>
        /// Guids with no matching stored log are ignored; the matching logs are then deleted one by
        /// one through the overload below.
        /// </summary>
        public void DeleteLogs(List<Guid> logsList)
        {
            var deleteItems = GetLogs().Where(x => logsList.Contains(x.Guid)).ToList();
            DeleteLogs(deleteItems);
        }
        
        public void DeleteLogs(List<OfflineClientLogItem> logsList)
        {
            foreach (var item in logsList)
            {
                // Deletes by the Guid key; a log that is already gone is simply not found.
                Database.GetCollection<OfflineClientLogItem>().Delete(item.Guid);
            }
        }

        /// <summary>
        /// Removes stored rows with the same DocumentID and IngredientID before inserting, so
        /// through this method each document and ingredient pair keeps at most one row. Insert,
        /// unlike Upsert, throws if the item's Guid is still present, which can happen only if that
        /// Guid is stored under a different pair.
        /// </summary>
        public void AddIngredientsInspectionRow(IngredientsInspectionRowItem item)
        {
            // The whole collection is read into memory before filtering.
            var matchedItems = Database.GetCollection<IngredientsInspectionRowItem>().FindAll().ToList()
                .Where(t => t.DocumentID == item.DocumentID && t.IngredientID == item.IngredientID).ToList();
            if (matchedItems.Count > 0)
            {
                foreach (var matchedItem in matchedItems)
                {
                    Database.GetCollection<IngredientsInspectionRowItem>().Delete(matchedItem.Guid);
                }
            }
            Database.GetCollection<IngredientsInspectionRowItem>().Insert(item);
        }

        public List<IngredientsInspectionRowItem> GetIngredientsInspectionRows()
        {
            return Database.GetCollection<IngredientsInspectionRowItem>().FindAll().ToList();
        }

        public void DeleteIngredientsInspection(List<IngredientsInspectionRowItem> rows)
        {
            foreach (var row in rows)
            {
                Database.GetCollection<IngredientsInspectionRowItem>().Delete(row.Guid);
            }
        }

        public void ClearInspections()
        {
            // Removes every inspection row regardless of document, unlike the per-row delete
            // above.
            Database.GetCollection<IngredientsInspectionRowItem>().DeleteAll();
        }
    }
}
