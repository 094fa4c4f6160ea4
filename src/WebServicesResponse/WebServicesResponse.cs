using System;
using System.Collections.Generic;
using ProductionApp.Data;
using ProductionApp.Data.MetaData;

namespace ProductionApp.WebServicesResponse
{
    public class WebServicesResponse<T> : IRequestResult
    {
        public List<T> List { get; set; }
        public string Error { get; set; }
    }

    public class GetNowResponse : IRequestResult
    {
        public DateTime Date { get; set; }
        public string Error { get; set; }
    }

    public class CheckVersionResponse : IRequestResult
    {
        public string Error { get; set; }
    }

    /// <summary>
    /// The service's ID for an object the app sent, found by the object's Guid.
    /// </summary>
    public class LongGuid
    {
        public long ID { get; set; }
        public Guid Guid { get; set; }
    }

    /// <summary>
    /// An inspection row the service has stored.
    /// </summary>
    public class DocumentIngredient
    {
        public long DocumentID { get; set; }
        public long IngredientID { get; set; }
    }

    public class ProductionaAppGetDataResponse : IRequestResult
    {
        public List<ArticleGroup> ArticleGroups { get; set; }
        public List<Article> Articles { get; set; }
        public List<Ingredient> Ingredients { get; set; }
        public List<Employee> Employees { get; set; }
        public string Error { get; set; }
    }
}
