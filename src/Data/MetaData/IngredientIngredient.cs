/*
 * Holds one pairing of a main ingredient ID with another ingredient ID and a decimal quantity.
 */
namespace ProductionApp.Data.MetaData
{
    public class IngredientIngredient
    {
        public IngredientIngredient()
        {
        }
        public long MainIngredientID { get; set; }
        public long IngredientID { get; set; }
        public decimal Quantity { get; set; }
    }
}
