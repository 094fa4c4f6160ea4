namespace ProductionApp
{
    /// <summary>
    /// The "completed" codes of ProductionDocument for a finished task.
    /// </summary>
    public enum SubDocType : long
    {
        SubProduct = ProductionDocument.IngredientSubtypes.Completed,
        Other = ProductionDocument.ArticleSubtypes.Completed
    }
}
