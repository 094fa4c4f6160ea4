// Stand-in for the back-office server of ProductionApp (the real service can't be had on this machine).
// The data read from data.json and kept in memory, and the work of each service method.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProductionApp;
using ProductionApp.Data.MetaData;
using ProductionApp.Data.WebServicesResponse;
using ProductionApp.WebServicesResponse;
using Requirements = ProductionApp.Data.MetaData.SubproductRequirmentsCalculation;

namespace ProductionServer
{
    public class SalePoint
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string Token { get; set; }
    }

    /// <summary>
    /// An ingredient as the server keeps it: the app's Ingredient plus its group and stock.
    /// </summary>
    public class StockIngredient
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public decimal Stock { get; set; }
        public int LastIncomeDaysAgo { get; set; }
        public decimal LastIncomeQuantity { get; set; }
        public decimal LastIncomePrice { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// A production document of data.json: Day is an offset from today, times are minutes before start.
    /// </summary>
    public class SeedDocument
    {
        public long ID { get; set; }
        public int Day { get; set; }
        public long SalePointID { get; set; }
        public long? OrderedBySalePointID { get; set; }
        public long ItemID { get; set; }
        public long SubTypeID { get; set; }
        public decimal Quantity { get; set; }
        public decimal? ProductionQuantity { get; set; }
        public decimal Sorting { get; set; }
        public bool Priority { get; set; }
        public int? StartMinutesAgo { get; set; }
        public int? EndMinutesAgo { get; set; }
        public long? CookID { get; set; }
    }

    /// <summary>
    /// A stored document: SalePointID is the sale point that produces it.
    /// </summary>
    public class StoredDocument
    {
        public long SalePointID { get; set; }
        public ProductionDocument Document { get; set; }
        public DateTimeOffset ChangedAt { get; set; }
    }

    public class Inspection
    {
        public long DocumentID { get; set; }
        public long SalePointID { get; set; }
        public bool Closed { get; set; }
        public List<IngredientsInspectionRow> Rows { get; set; } = new List<IngredientsInspectionRow>();
    }

    public class ServerState
    {
        public const string WrongLogin = "Неверный логин или пароль";
        public const string UnknownToken = "Неизвестный ключ точки продаж";

        // Read from data.json.
        public string Login { get; set; }
        public string Password { get; set; }
        public string AppVersion { get; set; }
        public List<SalePoint> SalePoints { get; set; } = new List<SalePoint>();
        public List<ArticleGroup> ArticleGroups { get; set; } = new List<ArticleGroup>();
        public List<Article> Articles { get; set; } = new List<Article>();
        public List<StockIngredient> Ingredients { get; set; } = new List<StockIngredient>();
        public List<Employee> Employees { get; set; } = new List<Employee>();
        public List<ArticleIngredient> ArticleIngredients { get; set; } = new List<ArticleIngredient>();
        public List<IngredientIngredient> IngredientIngredients { get; set; } = new List<IngredientIngredient>();
        [JsonProperty("Documents")]
        public List<SeedDocument> SeedDocuments { get; set; } = new List<SeedDocument>();

        // Kept in memory only.
        [JsonIgnore]
        public DateTimeOffset StartTime { get; private set; }
        [JsonIgnore]
        public Dictionary<object, DateTimeOffset> ChangeTimes { get; } = new Dictionary<object, DateTimeOffset>(ReferenceEqualityComparer.Instance);
        [JsonIgnore]
        public List<StoredDocument> Documents { get; } = new List<StoredDocument>();
        [JsonIgnore]
        public List<OfflineClientLogItem> Logs { get; } = new List<OfflineClientLogItem>();
        [JsonIgnore]
        public List<Inspection> Inspections { get; } = new List<Inspection>();

        readonly object sync = new object();
        long lastLogID;
        long lastInspectionID;
        long lastRowID;

        /// <summary>
        /// Reads parameters: dates stay strings in JObject, and parsed dates end up in local time.
        /// </summary>
        static readonly JsonSerializer Reader = JsonSerializer.Create(new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Local
        });

        public static ServerState Load(string path)
        {
            var state = JsonConvert.DeserializeObject<ServerState>(File.ReadAllText(path));
            state.StartTime = DateTimeOffset.Now;

            foreach (var item in state.ArticleGroups.Concat<object>(state.Articles).Concat(state.Ingredients).Concat(state.Employees))
            {
                state.ChangeTimes[item] = state.StartTime;
            }

            var now = DateTime.Now;
            foreach (var seed in state.SeedDocuments)
            {
                var orderedBy = state.SalePoints.FirstOrDefault(x => x.ID == seed.OrderedBySalePointID);
                var started = !ProductionDocument.QueueSubtype.Contains(seed.SubTypeID);
                var document = new ProductionDocument
                {
                    ID = seed.ID,
                    Guid = new Guid($"00000000-0000-0000-0000-{seed.ID:D12}"),
                    ItemID = seed.ItemID,
                    IsSubProduct = seed.SubTypeID >= (long)ProductionDocument.IngredientSubtypes.Queue,
                    SubTypeID = seed.SubTypeID,
                    ProductionDate = DateTime.Today.AddDays(seed.Day),
                    Sorting = seed.Sorting,
                    Priority = seed.Priority,
                    Quantity = seed.Quantity,
                    ProductionQuantity = seed.ProductionQuantity ?? seed.Quantity,
                    OutputQuantity = started ? seed.ProductionQuantity ?? seed.Quantity : (decimal?)null,
                    StartTime = seed.StartMinutesAgo == null ? (DateTime?)null : now.AddMinutes(-seed.StartMinutesAgo.Value),
                    EndTime = seed.EndMinutesAgo == null ? (DateTime?)null : now.AddMinutes(-seed.EndMinutesAgo.Value),
                    CookID = seed.CookID,
                    OutsourceProduction = orderedBy != null,
                    SalePointShortName = orderedBy?.ShortName
                };
                state.Documents.Add(new StoredDocument { SalePointID = seed.SalePointID, Document = document, ChangedAt = state.StartTime });
            }

            return state;
        }

        public SalePoint FindSalePoint(string token)
        {
            return string.IsNullOrEmpty(token) ? null : SalePoints.FirstOrDefault(x => x.Token == token);
        }

        public bool IsSubproduct(long ingredientID)
        {
            return IngredientIngredients.Any(x => x.MainIngredientID == ingredientID);
        }

        /// <summary>
        /// Does the work of one service method; null for an unknown method. The caller has checked
        /// the basic auth; calls run one at a time.
        /// </summary>
        public object Call(string method, JObject body)
        {
            lock (sync)
            {
                var salePoint = FindSalePoint((string)body["Token"]);
                DateTimeOffset? lastUpdate = null;
                if (body["LastUpdate"] is JValue { Type: not JTokenType.Null } value)
                {
                    lastUpdate = DateTimeOffset.Parse(value.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                }

                switch (method.ToLowerInvariant())
                {
                    case "getnow":
                        return salePoint == null ? Error(UnknownToken) : new GetNowResponse { Date = DateTime.Now };
                    case "checkproductionappkey":
                        return salePoint == null
                            ? new CheckProductionAppKeyResponse { Result = false, Error = UnknownToken }
                            : new CheckProductionAppKeyResponse { Result = true, SalePointName = salePoint.Name };
                    case "productionaappgetdata":
                        return salePoint == null ? Error(UnknownToken) : GetData(body, lastUpdate);
                    case "getproductiondocuments":
                        return salePoint == null ? Error(UnknownToken) : GetProductionDocuments(salePoint, ReadDate(body["ProductionDate"]), lastUpdate);
                    case "saveproductiondocuments":
                        return salePoint == null ? Error(UnknownToken) : SaveProductionDocuments(salePoint, Read<List<ProductionDocument>>(body["documents"]));
                    case "saveofflineclientlogs":
                        return salePoint == null ? Error(UnknownToken) : SaveOfflineClientLogs(Read<List<OfflineClientLogItem>>(body["Logs"]));
                    case "getsubproductrequirmentscalculation":
                        return salePoint == null ? Error(UnknownToken) : GetRequirements(salePoint, ReadDate(body["ProductionDate"]));
                    case "startingredientinspection":
                        return salePoint == null ? Error(UnknownToken) : StartInspection(salePoint);
                    case "getingredientsinspectionrows":
                        return salePoint == null ? Error(UnknownToken) : GetInspectionRows(salePoint);
                    case "saveingredientsinspection":
                        return salePoint == null ? Error(UnknownToken) : SaveInspection(salePoint, Read<List<IngredientsInspectionRow>>(body["Data"]));
                    case "closeingredientinspection":
                        return salePoint == null ? Error(UnknownToken) : CloseInspection(salePoint, body["DocumentID"]?.Value<long?>());
                    case "checkversion":
                        return salePoint == null ? Error(UnknownToken) : CheckVersion((string)body["CurrentVersion"]);
                    default:
                        return null;
                }
            }
        }

        static DefaultWebServicesResponse Error(string text)
        {
            return new DefaultWebServicesResponse { Error = text };
        }

        static T Read<T>(JToken token) where T : new()
        {
            return token == null || token.Type == JTokenType.Null ? new T() : token.ToObject<T>(Reader);
        }

        static DateTime ReadDate(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return DateTime.Today;
            }

            return token.ToObject<DateTime>(Reader).Date;
        }

        bool ChangedSince(object item, DateTimeOffset? lastUpdate)
        {
            return lastUpdate == null || !ChangeTimes.TryGetValue(item, out var changed) || changed > lastUpdate.Value;
        }

        ProductionaAppGetDataResponse GetData(JObject body, DateTimeOffset? lastUpdate)
        {
            bool Flag(string name) => body[name]?.Type == JTokenType.Boolean && (bool)body[name];

            return new ProductionaAppGetDataResponse
            {
                ArticleGroups = Flag("GetArticleGroups") ? ArticleGroups.Where(x => ChangedSince(x, lastUpdate)).ToList() : null,
                Articles = Flag("GetArticles") ? Articles.Where(x => ChangedSince(x, lastUpdate)).ToList() : null,
                Ingredients = Flag("GetIngredients")
                    ? Ingredients.Where(x => ChangedSince(x, lastUpdate)).Select(x => new Ingredient { ID = x.ID, Name = x.Name }).ToList()
                    : null,
                Employees = Flag("GetEmployees") ? Employees.Where(x => ChangedSince(x, lastUpdate)).ToList() : null
            };
        }

        WebServicesResponse<ProductionDocument> GetProductionDocuments(SalePoint salePoint, DateTime date, DateTimeOffset? lastUpdate)
        {
            return new WebServicesResponse<ProductionDocument>
            {
                List = Documents
                    .Where(x => x.SalePointID == salePoint.ID && x.Document.ProductionDate.Date == date)
                    .Where(x => lastUpdate == null || x.ChangedAt > lastUpdate.Value)
                    .Select(x => x.Document)
                    .ToList()
            };
        }

        WebServicesResponse<LongGuid> SaveProductionDocuments(SalePoint salePoint, List<ProductionDocument> documents)
        {
            var answer = new List<LongGuid>();
            foreach (var document in documents)
            {
                var stored = Documents.FirstOrDefault(x => x.Document.Guid == document.Guid);
                if (stored == null)
                {
                    stored = new StoredDocument { SalePointID = salePoint.ID };
                    Documents.Add(stored);
                    document.ID = Documents.Max(x => x.Document?.ID ?? 0) + 1;
                }
                else
                {
                    document.ID = stored.Document.ID;
                }

                stored.Document = document;
                stored.ChangedAt = DateTimeOffset.Now;
                answer.Add(new LongGuid { ID = document.ID.Value, Guid = document.Guid });
            }

            return new WebServicesResponse<LongGuid> { List = answer };
        }

        WebServicesResponse<LongGuid> SaveOfflineClientLogs(List<OfflineClientLogItem> logs)
        {
            foreach (var log in logs)
            {
                log.ID = ++lastLogID;
                Logs.Add(log);
            }

            return new WebServicesResponse<LongGuid> { List = logs.Select(x => new LongGuid { ID = x.ID.Value, Guid = x.Guid }).ToList() };
        }

        /// <summary>
        /// The semi-finished ingredients that queued or in-work article documents of the date use.
        /// </summary>
        WebServicesResponse<Requirements.Subproduct> GetRequirements(SalePoint salePoint, DateTime date)
        {
            var documents = Documents
                .Where(x => x.SalePointID == salePoint.ID && x.Document.ProductionDate.Date == date)
                .Select(x => x.Document)
                .Where(x => !x.IsSubProduct && (x.SubTypeID == (long)ProductionDocument.ArticleSubtypes.Queue || x.SubTypeID == (long)ProductionDocument.ArticleSubtypes.InWork))
                .OrderBy(x => x.Sorting)
                .ToList();
            var subproducts = new List<Requirements.Subproduct>();

            foreach (var ingredient in Ingredients.Where(x => IsSubproduct(x.ID)))
            {
                var rows = new List<Requirements.Document>();
                foreach (var document in documents)
                {
                    var link = ArticleIngredients.FirstOrDefault(x => x.ArticleID == document.ItemID && x.IngredientID == ingredient.ID);
                    if (link == null)
                    {
                        continue;
                    }

                    rows.Add(new Requirements.Document
                    {
                        ID = document.ID ?? 0,
                        ArticleID = document.ItemID,
                        ArticleName = Articles.FirstOrDefault(x => x.ID == document.ItemID)?.Name,
                        Qauntity = document.ProductionQuantity ?? document.Quantity,
                        QuantityUnitMeasuring = link.Quantity,
                        IsInWork = document.SubTypeID == (long)ProductionDocument.ArticleSubtypes.InWork,
                        Sorting = document.Sorting,
                        Priority = document.Priority,
                        OutsourceProduction = document.OutsourceProduction,
                        SalePointShortName = document.SalePointShortName
                    });
                }

                if (rows.Count == 0)
                {
                    continue;
                }

                subproducts.Add(new Requirements.Subproduct
                {
                    ID = ingredient.ID,
                    Name = ingredient.Name,
                    Documents = rows,
                    Ingredients = IngredientIngredients
                        .Where(x => x.MainIngredientID == ingredient.ID)
                        .Select(x => new Requirements.Ingredient
                        {
                            IngredientID = x.IngredientID,
                            IngredientName = Ingredients.FirstOrDefault(i => i.ID == x.IngredientID)?.Name,
                            Quantity = x.Quantity
                        })
                        .ToList()
                });
            }

            return new WebServicesResponse<Requirements.Subproduct> { List = subproducts };
        }

        public Inspection OpenInspection(long salePointID)
        {
            return Inspections.FirstOrDefault(x => x.SalePointID == salePointID && !x.Closed);
        }

        DefaultWebServicesResponse StartInspection(SalePoint salePoint)
        {
            if (OpenInspection(salePoint.ID) != null)
            {
                return Error("Инвентаризация уже начата");
            }

            var inspection = new Inspection { DocumentID = ++lastInspectionID, SalePointID = salePoint.ID };
            foreach (var ingredient in Ingredients)
            {
                inspection.Rows.Add(new IngredientsInspectionRow
                {
                    RowID = ++lastRowID,
                    DocumentID = inspection.DocumentID,
                    IngredientID = ingredient.ID,
                    IngredientName = ingredient.Name,
                    IngredientGroupName = ingredient.GroupName,
                    QuantityStock = ingredient.Stock,
                    QuantityFact = null,
                    LastIncomeDate = DateTime.Today.AddDays(-ingredient.LastIncomeDaysAgo),
                    LastIncomeQuantity = ingredient.LastIncomeQuantity,
                    LastIncomePrice = ingredient.LastIncomePrice,
                    Price = ingredient.Price,
                    IsSubproduct = IsSubproduct(ingredient.ID)
                });
            }

            Inspections.Add(inspection);
            return new DefaultWebServicesResponse();
        }

        WebServicesResponse<IngredientsInspectionRow> GetInspectionRows(SalePoint salePoint)
        {
            return new WebServicesResponse<IngredientsInspectionRow>
            {
                List = OpenInspection(salePoint.ID)?.Rows.ToList() ?? new List<IngredientsInspectionRow>()
            };
        }

        WebServicesResponse<DocumentIngredient> SaveInspection(SalePoint salePoint, List<IngredientsInspectionRow> rows)
        {
            var stored = new List<DocumentIngredient>();
            foreach (var row in rows)
            {
                var inspection = Inspections.FirstOrDefault(x => x.DocumentID == row.DocumentID && x.SalePointID == salePoint.ID && !x.Closed);
                var target = inspection?.Rows.FirstOrDefault(x => x.IngredientID == row.IngredientID);
                if (target == null)
                {
                    continue;
                }

                target.QuantityFact = row.QuantityFact;
                stored.Add(new DocumentIngredient { DocumentID = row.DocumentID, IngredientID = row.IngredientID });
            }

            return new WebServicesResponse<DocumentIngredient> { List = stored };
        }

        DefaultWebServicesResponse CloseInspection(SalePoint salePoint, long? documentID)
        {
            var inspection = Inspections.FirstOrDefault(x => x.DocumentID == documentID && x.SalePointID == salePoint.ID);
            if (inspection == null)
            {
                return Error($"Инвентаризация {documentID} не найдена");
            }

            if (inspection.Closed)
            {
                return Error($"Инвентаризация {documentID} уже закрыта");
            }

            inspection.Closed = true;
            foreach (var row in inspection.Rows.Where(x => x.QuantityFact != null))
            {
                var ingredient = Ingredients.FirstOrDefault(x => x.ID == row.IngredientID);
                if (ingredient != null)
                {
                    ingredient.Stock = row.QuantityFact.Value;
                }
            }

            return new DefaultWebServicesResponse();
        }

        CheckVersionResponse CheckVersion(string currentVersion)
        {
            if (!Version.TryParse(currentVersion ?? string.Empty, out var current) || Normalize(current) < Normalize(Version.Parse(AppVersion)))
            {
                return new CheckVersionResponse { Error = $"Требуется обновление приложения до версии {AppVersion}" };
            }

            return new CheckVersionResponse();
        }

        /// <summary>
        /// Missing parts count as zero, so "1.0" equals "1.0.0".
        /// </summary>
        static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }
    }
}
