namespace ProductionApp.WebServicesRequest
{
    /// <summary>
    /// Tells the service which reference lists to send.
    /// </summary>
    public class ProductionaAppGetDataRequest
    {
        public bool CheckScheduledInventory { get; set; }
        public bool GetArticleGroups { get; set; }
        public bool GetArticles { get; set; }
        public bool GetIngredientGroups { get; set; }
        public bool GetIngredients { get; set; }
        public bool GetEmployees { get; set; }
    }
}
