/*
 * Lets the user pick an article for a production document item. Each time the page appears,
 * LoadGroups fills the group list from App.Database. Choosing a group fills the article list, and
 * choosing an article writes its details into DocumentItem and closes the page. The caller must
 * set DocumentItem before showing the page, because a selection does nothing while it is null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ProductionApp.Data.MetaData;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ProductionApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectArticlePage : ContentPage
    {
        public SelectArticlePage()
        {
            InitializeComponent();
        }


        /// <summary>
        /// When true, the chosen item is also broadcast through MessagingCenter after the page
        /// closes.
        /// </summary>
        public bool IsCreateDocumentCall {
            get => isCreateDocumentCall;
            set {
                if (isCreateDocumentCall != value) {
                    isCreateDocumentCall = value;
                    OnPropertyChanged(nameof(IsCreateDocumentCall));
                }
            }
        }
        private bool isCreateDocumentCall;

        /// <summary>
        /// The item the selection is written into. This page changes it in place rather than
        /// returning a new object.
        /// </summary>
        public ProductionDocumentItem DocumentItem {
            get => documentItem;
            set {
                if (!object.Equals(documentItem, value)) {
                    documentItem = value;
                    OnPropertyChanged(nameof(DocumentItem));
                }
            }
        }
        private ProductionDocumentItem documentItem;

        ObservableCollection<ArticleGroup> ArticleGroups {
            get => articleGroups;
            set {
                if (!Object.Equals(ArticleGroups, value)) {
                    articleGroups = value;
                    OnPropertyChanged(nameof(ArticleGroups));
                }
            }
        }
        ObservableCollection<ArticleGroup> articleGroups = new ObservableCollection<ArticleGroup>();

        ObservableCollection<ArticleItem> Articles {
            get => articles;
            set {
                if (!Object.Equals(Articles, value)) {
                    articles = value;
                    OnPropertyChanged(nameof(Articles));
                }
            }
        }
        ObservableCollection<ArticleItem> articles = new ObservableCollection<ArticleItem>();


        protected override void OnAppearing() {
            base.OnAppearing();
            // This runs on every appearance; LoadGroups clears the groups first, so returning to
            // this page lists each group once.
            LoadGroups();
        }

        private void LoadGroups() {
            List<ArticleGroup> groups = App.Database.GetArticleGroups();
            ArticleGroups.Clear();

            // ID -1 is a made-up group placed first. OnGroupListItemSelected treats it as "list
            // all ingredients" instead of filtering articles.
            ArticleGroups.Add(new ArticleGroup() { ID = -1, Name = "Полуфабрикаты" });
            // Only the real groups are sorted by Name, so the made-up entry stays at the top.
            groups.OrderBy((ArticleGroup x) => x.Name).ToList().ForEach((ArticleGroup x) => { ArticleGroups.Add(x); });
            ArticleGroupsListView.ItemsSource = ArticleGroups;
        }

        void OnGroupListItemSelected(object sender, SelectedItemChangedEventArgs e) {
            if (e.SelectedItem != null) {
                ArticleGroup group = e.SelectedItem as ArticleGroup;
                // For example, picking the -1 entry shows every value in App.Database.Ingredients,
                // while picking group 5 shows only the articles whose GroupID is 5.
                if (group.ID == -1) {
                    List<Ingredient> articleList = App.Database.Ingredients.Values.ToList();
                    // The same collection is cleared and refilled, so earlier results never build
                    // up across selections.
                    Articles.Clear();
                    articleList.ForEach((Ingredient x) => { Articles.Add(new ArticleItem(x)); });
                    ArticlesListView.ItemsSource = Articles;
                }
                else {

                    List<Article> articleList = App.Database.Articles.Where((x) => x.Value.GroupID == group.ID).Select((x) => x.Value).ToList();
                    Articles.Clear();
                    articleList.ForEach((Article x) => { Articles.Add(new ArticleItem(x)); });
                    ArticlesListView.ItemsSource = Articles;
                }
            }
        }

        /// <summary>
        /// SelectedItem may be null when the selection is cleared, so the null check skips that
        /// case.
        /// </summary>
        async void OnArticleListItemSelected(object sender, SelectedItemChangedEventArgs e) {
            ArticleItem item = e.SelectedItem as ArticleItem;
            if (DocumentItem != null && item != null) {
                DocumentItem.ItemID = item.ID;
                DocumentItem.ItemName = item.Name;

                // Choosing a normal article after a semi-finished one clears IsSubProduct again.
                DocumentItem.IsSubProduct = item.GroupID == -1;

                // The page is removed before the message is sent, so subscribers receive the item
                // after navigation has returned to them.
                await Navigation.PopAsync();

                if (IsCreateDocumentCall) {
                    // The message key must match the key the subscriber listens for, and the
                    // sender is this page.
                    MessagingCenter.Send(this, "NewDocumentArticleSelected", DocumentItem);
                }
            }

        }
    }

}
