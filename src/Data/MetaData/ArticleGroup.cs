/*
 * Article group record that SyncAllData downloads and saves into the database.
 */
namespace ProductionApp.Data.MetaData
{
    public class ArticleGroup
    {
        public long ID { get; set; }
        public string Name { get; set; }
    }
}
