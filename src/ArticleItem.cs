namespace ProductionApp
{
    /// <summary>
    /// A product on the selection page: an article, or an ingredient in the "Полуфабрикаты" group (-1).
    /// </summary>
    public class ArticleItem
    {
        public ArticleItem(Data.MetaData.Article article)
        {
            ID = article.ID;
            Name = article.Name;
            GroupID = article.GroupID;
        }

        public ArticleItem(Data.MetaData.Ingredient ingredient)
        {
            ID = ingredient.ID;
            Name = ingredient.Name;
            GroupID = -1;
        }

        public long ID { get; set; }
        public string Name { get; set; }
        public long GroupID { get; set; }
    }
}
