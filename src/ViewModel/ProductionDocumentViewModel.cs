/*
 * Holds the state behind a production-documents screen: queued and in-work document lists, the
 * selection in each, sort and filter switches with labels that bracket the active choice, and sync
 * and version text. LoadDocuments reads every document from App.Database and hands them to
 * AddDocumentsToSources, which sorts them, drops those hidden by the own/other filters and routes
 * each one to a list by its subtype. SaveItem and MoveDocumentToQueue set a document's subtype,
 * times and quantities, copy it through JSON and write it back to the database. ChangeQuantity and
 * FinishProduction edit only the in-memory lists. NotHaveDocs is recomputed from the two list
 * counts after loads and removals.
 */
using MvvmHelpers;
using Newtonsoft.Json;
using ProductionApp.Data.MetaData;
using System;
using System.Collections.Specialized;
using System.Linq;

namespace ProductionApp.ViewModel
{
    public class ProductionDocumentViewModel : BaseViewModel
    {
        
        /// <summary>
        /// Starts true and raises a change only when the value actually flips; nothing in this
        /// class reads it.
        /// </summary>
        public bool NeedUpdateDocs
        {
            get { return needUpdateDocs; }
            set 
            {
                if (needUpdateDocs == value) return;
                needUpdateDocs = value;
                OnPropertyChanged();
            }
        }
        private bool needUpdateDocs = true;

        private ObservableRangeCollection<ProductionDocumentItem> documentsInQueue;
        public ObservableRangeCollection<ProductionDocumentItem> DocumentsInQueue
        {
            get
            {
                return documentsInQueue;
            }

            set
            {
                // object.Equals on collections compares references, so assigning the same instance
                // raises no notification.
                if (object.Equals(DocumentsInQueue, value))
                    return;

                documentsInQueue = value;

                OnPropertyChanged();
            }
        }

        private ObservableRangeCollection<ProductionDocumentItem> documentsInWork;

        public ObservableRangeCollection<ProductionDocumentItem> DocumentsInWork
        {
            get
            {
                return documentsInWork;
            }

            set
            {
                if (object.Equals(DocumentsInWork, value))
                    return;

                documentsInWork = value;

                OnPropertyChanged();
            }
        }

        private ProductionDocumentItem selectedInQueueItem;

        public ProductionDocumentItem SelectedInQueueItem
        {
            get
            {
                return selectedInQueueItem;
            }

            set
            {

                if (object.Equals(selectedInQueueItem, value))
                    return;

                selectedInQueueItem = value;
                // The two Has... properties are computed from the selection, so they must be
                // re-announced here or bound views keep stale values.
                OnPropertyChanged(nameof(HasSelectedInQueueItem));
                OnPropertyChanged(nameof(HasSelectedOutsourceProductionInQueueItem));
                OnPropertyChanged();
            }
        }
        public bool HasSelectedInQueueItem => SelectedInQueueItem != null;
        /// <summary>
        /// The &amp;&amp; short-circuits, so OutsourceProduction is read only when an item is
        /// selected.
        /// </summary>
        public bool HasSelectedOutsourceProductionInQueueItem => HasSelectedInQueueItem && SelectedInQueueItem.OutsourceProduction;

        private ProductionDocumentItem selectedInWorkItem;

        public ProductionDocumentItem SelectedInWorkItem
        {
            get
            {
                return selectedInWorkItem;
            }

            set
            {
                if (Equals(selectedInWorkItem, value))
                    return;

                selectedInWorkItem = value;

                OnPropertyChanged(nameof(HasSelectedInWorkItem));
                OnPropertyChanged(nameof(AllowMoveToQueueItem));
                OnPropertyChanged();
            }
        }
        public bool HasSelectedInWorkItem => SelectedInWorkItem != null;
        /// <summary>
        /// True only while the selected in-work item started no more than 15 minutes ago. For
        /// example, with StartTime 10:00 it is true at 10:14 and false at 10:16. It is evaluated on
        /// each read but re-announced only when the selection changes, so a bound view does not
        /// update as time passes.
        /// </summary>
        public bool AllowMoveToQueueItem 
        {
            get 
            {
                return HasSelectedInWorkItem ? SelectedInWorkItem.StartTime.Value.AddMinutes(15) >= DateTime.Now : false;
            }
        }

        private string lastSyncInfo;

        public string LastSyncInfo
        {
            get
            {
                return lastSyncInfo;
            }

            set
            {
                // Ordinal comparison treats values that differ only by culture or case as
                // different and raises the event.
                if (string.Equals(lastSyncInfo, value, StringComparison.Ordinal))
                    return;

                lastSyncInfo = value;

                OnPropertyChanged();
            }
        }

        private Xamarin.Forms.Color syncStatusColor;

        public Xamarin.Forms.Color SyncStatusColor
        {
            get
            {
                return syncStatusColor;
            }

            set
            {
                if (syncStatusColor == value)
                    return;

                syncStatusColor = value;
                OnPropertyChanged();
            }
        }

        private string versionInfo;

        public string VersionInfo
        {
            get
            {
                return versionInfo;
            }

            set
            {
                if (string.Equals(versionInfo, value, StringComparison.Ordinal))
                    return;

                versionInfo = value;

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True sorts by Sorting, false by ItemName; in both cases CreateDate breaks ties.
        /// </summary>
        private bool orderByPosition = true;

        public bool OrderByPosition
        {
            get
            {
                return orderByPosition;
            }

            set
            {
                if (orderByPosition == value)
                    return;

                orderByPosition = value;
                OnPropertyChanged(nameof(OrderByPositionText));
                OnPropertyChanged(nameof(OrderByNameText));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Backed by the shared App.CurrentDate rather than a field, so every reader of that static
        /// sees the same date.
        /// </summary>
        public DateTime CurrentDate
        {
            get { return App.CurrentDate; }
            set 
            {
                if (DateTime.Equals(CurrentDate, value))
                    return;

                    App.CurrentDate = value;

                OnPropertyChanged(nameof(TodayFilterText));
                OnPropertyChanged(nameof(TomorrowFilterText));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Own means documents whose OutsourceProduction is false. With both flags true, all
        /// documents are shown.
        /// </summary>
        private bool showOwnDocuments = true;

        public bool ShowOwnDocuments
        {
            get
            {
                return showOwnDocuments;
            }

            set
            {
                if (showOwnDocuments == value)
                    return;

                showOwnDocuments = value;
                OnPropertyChanged(nameof(ShowAllFilterText));
                OnPropertyChanged(nameof(ShowOwnFilterText));
                OnPropertyChanged(nameof(ShowOtherFilterText));
                OnPropertyChanged();
            }
        }

        private bool showOtherDocuments = true;

        public bool ShowOtherDocuments
        {
            get
            {
                return showOtherDocuments;
            }
            set
            {
                if (showOtherDocuments == value)
                    return;

                showOtherDocuments = value;
                OnPropertyChanged(nameof(ShowAllFilterText));
                OnPropertyChanged(nameof(ShowOwnFilterText));
                OnPropertyChanged(nameof(ShowOtherFilterText));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each label puts brackets around the option currently in effect.
        /// </summary>
        public string OrderByPositionText => OrderByPosition ? "[Порядок]" : "Порядок";
        public string OrderByNameText => OrderByPosition ? "Наименование" : "[Наименование]";
        /// <summary>
        /// The date must equal DateTime.Today exactly, time of day included. Any other date, not
        /// only tomorrow, brackets the Tomorrow label.
        /// </summary>
        public string TodayFilterText => CurrentDate == DateTime.Today ? "[Сегодня]" : "Сегодня";
        public string TomorrowFilterText => CurrentDate == DateTime.Today ? "Завтра" : "[Завтра]";
        /// <summary>
        /// Own=true and other=false brackets only "[Свои]". With both flags false, no label is
        /// bracketed.
        /// </summary>
        public string ShowAllFilterText => ShowOwnDocuments && ShowOtherDocuments ? "[Все]" : "Все";
        public string ShowOwnFilterText => ShowOwnDocuments && !ShowOtherDocuments ? "[Свои]" : "Свои";
        public string ShowOtherFilterText => !ShowOwnDocuments && ShowOtherDocuments ? "[Другие]" : "Другие";

        private bool notHaveDocs;

        public bool NotHaveDocs
        {
            get 
            {
                return notHaveDocs;
            }
            set 
            {
                if (notHaveDocs == value)
                    return;

                notHaveDocs = value;

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Creating empty collections up front lets LoadDocuments call Clear and Add without null
        /// checks.
        /// </summary>
        public ProductionDocumentViewModel()
        {
            DocumentsInQueue = new ObservableRangeCollection<ProductionDocumentItem>();
            DocumentsInWork = new ObservableRangeCollection<ProductionDocumentItem>();
            VersionInfo = string.Format("v. {0}", App.Settings.VersionNumber);
        }

        private void Documents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Returns at once if IsBusy is already set.
        /// </summary>
        public void LoadDocuments()
        {
            if (IsBusy) return;

            try
            {
                IsBusy = true;

                DocumentsInQueue.Clear();
                DocumentsInWork.Clear();

                // Selections are dropped because the items they pointed to have just left the
                // lists.
                SelectedInQueueItem = SelectedInWorkItem = null;
            
                var documents = App.Database.GetProductionDocumentItems();

                AddDocumentsToSources(documents);

                // Counts only documents that passed the filters and matched a list subtype, so
                // documents in the database can still leave this true.
                NotHaveDocs = DocumentsInQueue.Count + DocumentsInWork.Count == 0;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// OrderBy(...).ToList() builds a new list, so the caller's list keeps its original order.
        /// </summary>
        internal void AddDocumentsToSources(System.Collections.Generic.List<ProductionDocumentItem> docs) 
        {
            try
            {
                IsBusy = true;

                if (OrderByPosition)
                    docs = docs.OrderBy(x => x.Sorting).ThenBy(x => x.CreateDate).ToList();
                else
                    docs = docs.OrderBy(x => x.ItemName).ThenBy(x => x.CreateDate).ToList();

                foreach (var document in docs)
                {
                    // Outsourced documents count as "other" and are skipped when those are hidden.
                    if (!ShowOtherDocuments && document.OutsourceProduction)
                        continue;

                    if (!ShowOwnDocuments && !document.OutsourceProduction)
                        continue;

                    // The queue subtypes are checked first, so a subtype in both sets goes to the
                    // queue. A subtype in neither set is silently left out.
                    if (ProductionDocument.QueueSubtype.Contains(document.SubTypeID))
                        DocumentsInQueue.Add(document);
                    else if (ProductionDocument.InWorkSubtype.Contains(document.SubTypeID))
                        DocumentsInWork.Add(document);
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// takeFromShowcase wins over toWork; with both false the document goes to the queue.
        /// IsSubProduct chooses between the ingredient and article subtype enums. Returns the Guid
        /// of the copy that was saved.
        /// </summary>
        internal static Guid SaveItem(ProductionDocumentItem documentItem, bool toWork, bool takeFromShowcase = false)
        {
            ProductionDocument newDocument = documentItem;

            // A missing production quantity falls back to the ordered Quantity before any branch
            // copies it to OutputQuantity.
            if (!newDocument.ProductionQuantity.HasValue)
                newDocument.ProductionQuantity = newDocument.Quantity;

            if (takeFromShowcase)
            {
                newDocument.OutputQuantity = newDocument.ProductionQuantity;
                newDocument.TakeFromShowcase = true;
                // Start and end are the same moment because a showcase pickup is completed
                // immediately.
                newDocument.StartTime = newDocument.EndTime = DateTime.Now;
                newDocument.SubTypeID = documentItem.IsSubProduct ? (long)ProductionDocument.IngredientSubtypes.Completed : (long)ProductionDocument.ArticleSubtypes.Completed;
            }
            else if (toWork)
            {
                newDocument.OutputQuantity = newDocument.ProductionQuantity;
                newDocument.StartTime = DateTime.Now;
                newDocument.SubTypeID = documentItem.IsSubProduct ? (long)ProductionDocument.IngredientSubtypes.InWork : (long)ProductionDocument.ArticleSubtypes.InWork;
            }
            else
                newDocument.SubTypeID = documentItem.IsSubProduct ? (long)ProductionDocument.IngredientSubtypes.Queue : (long)ProductionDocument.ArticleSubtypes.Queue;

            // Serializing and deserializing makes Json.NET build a fresh ProductionDocument,
            // constructor included. The object saved is therefore a new instance of exactly that
            // type, not the one passed in.
            newDocument = JsonConvert.DeserializeObject<ProductionDocument>(JsonConvert.SerializeObject(newDocument));//вызов констурктора
            // Set after the copy so the timestamp belongs to the object that is actually saved.
            newDocument.UpdateDate = DateTime.Now;

            App.Database.SaveProductionItem(newDocument);

            return newDocument.Guid;
        }

        /// <summary>
        /// Clears OutputQuantity and StartTime, which the in-work path of SaveItem had set, and
        /// returns the subtype to Queue. DocumentsInQueue and DocumentsInWork are not changed here,
        /// so NotHaveDocs reflects the lists as they stand.
        /// </summary>
        internal void MoveDocumentToQueue(ProductionDocumentItem documentItem)
        {
            ProductionDocument newDocument = documentItem;
            
            newDocument.OutputQuantity = null;
            newDocument.StartTime = null;
            if (documentItem.IsSubProduct)
                newDocument.SubTypeID = (long)ProductionDocument.IngredientSubtypes.Queue;
            else
                newDocument.SubTypeID = (long)ProductionDocument.ArticleSubtypes.Queue;

            newDocument = JsonConvert.DeserializeObject<ProductionDocument>(JsonConvert.SerializeObject(newDocument));
            newDocument.UpdateDate = DateTime.Now;

            App.Database.SaveProductionItem(newDocument);

            NotHaveDocs = DocumentsInQueue.Count + DocumentsInWork.Count == 0;
        }

        /// <summary>
        /// Clears only the first item flagged Selected, then flags the new item. If item is not a
        /// ProductionDocumentItem (null included), the method only deselects.
        /// </summary>
        internal void ChangeSelectedItem(ObservableRangeCollection<ProductionDocumentItem> collection, object item)
        {
            var oldItem = collection.Where(x => x.Selected).FirstOrDefault();

            if (oldItem != null)
                oldItem.Selected = false;

            if (item is ProductionDocumentItem documentItem)
                documentItem.Selected = true;
        }

        /// <summary>
        /// change may be negative. Single throws unless exactly one document in the chosen list has
        /// the Guid. An in-work document adjusts OutputQuantity, a queued one adjusts
        /// ProductionQuantity.
        /// </summary>
        internal void ChangeQuantity(Guid guid, long change, bool inWork)
        {
            if (inWork)
            {
                var sourceDoc = DocumentsInWork.Where(x => x.Guid == guid).Single();
                sourceDoc.OutputQuantity = sourceDoc.OutputQuantity + change;
            }
            else
            {
                var sourceDoc = DocumentsInQueue.Where(x => x.Guid == guid).Single();
                sourceDoc.ProductionQuantity = sourceDoc.ProductionQuantity + change;
            }
        }

        /// <summary>
        /// FirstOrDefault makes an unknown Guid a no-op apart from recomputing NotHaveDocs. The
        /// document is removed only from the in-memory list; nothing is written to the database
        /// here.
        /// </summary>
        internal void FinishProduction(Guid guid)
        {
            var sourceDoc = DocumentsInWork.Where(x => x.Guid == guid).FirstOrDefault();

            if (sourceDoc != null)
                DocumentsInWork.Remove(sourceDoc);

            NotHaveDocs = DocumentsInQueue.Count + DocumentsInWork.Count == 0;
        }
    }
}
