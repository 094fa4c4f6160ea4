/*
 * Ingredient record; ArticleItem shows each one under the fixed group -1.
 */
namespace ProductionApp.Data.MetaData
{
    public class Ingredient
    {
        public long ID { get; set; }
        public string Name { get; set; }
    }
}
