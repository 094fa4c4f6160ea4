/*
 * Article record that SyncAllData downloads; ArticleItem copies all three fields.
 */
namespace ProductionApp.Data.MetaData
{
    public class Article
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public long GroupID { get; set; }
    }
}
