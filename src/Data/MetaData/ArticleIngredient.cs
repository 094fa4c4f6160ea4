/*
 * Holds one pairing of an article ID with an ingredient ID, plus a decimal quantity.
 */
namespace ProductionApp.Data.MetaData
{
    public class ArticleIngredient
    {
        public ArticleIngredient()
        {
        }
        public long ArticleID { get; set; }
        public long IngredientID { get; set; }
        public decimal Quantity { get; set; }
    }
}
