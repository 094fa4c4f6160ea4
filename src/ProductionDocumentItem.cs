/*
 * Wraps a ProductionDocument as a bindable display item. One constructor copies a document's
 * values onto the new instance, then derives an elapsed-time text from the copied StartTime. Each
 * added display property stores its value through SetProperty.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace ProductionApp
{
    public class ProductionDocumentItem : ProductionDocument, INotifyPropertyChanged
    {
        private string _groupName;
        private string _itemName;
        private string _subTypeName;
        private string _employeeName;
        private bool _selected;
        private Color? _statusColor;
        private string _outsourceProductionText;
        private Color? _outsourceProductionColor;
        private string _timeInWork;

        public ProductionDocumentItem()
        {
        }

        /// <summary>
        /// Clone must run first, because the time text below reads StartTime from the values it has
        /// just copied.
        /// </summary>
        public ProductionDocumentItem(ProductionDocument doc) : this()
        {
            CloneHelper.Clone(doc, this);
            // Computed once here and not refreshed later. The hours are the whole span's, so
            // 26 h 30 min shows "26:30", and a StartTime later than DateTime.Now shows "-00:05".
            var timeInWork = DateTime.Now - StartTime;
            // If StartTime is null, the difference is null and the text is empty. Duration() drops
            // the sign, so hours and minutes are formatted from the absolute span, and the minus
            // is prefixed separately.
            TimeInWork = timeInWork is null ? string.Empty : $"{(timeInWork < TimeSpan.Zero ? "-" : "")}{(long)timeInWork.Value.Duration().TotalHours:00}:{timeInWork.Value.Duration():mm}";
        }

        public string GroupName
        {
            get => _groupName;
            set => SetProperty(ref _groupName, value);
        }

        public string ItemName
        {
            get => _itemName;
            set => SetProperty(ref _itemName, value);
        }

        public string SubTypeName
        {
            get => _subTypeName;
            set => SetProperty(ref _subTypeName, value);
        }

        public string EmployeeName
        {
            get => _employeeName;
            set => SetProperty(ref _employeeName, value);
        }

        /// <summary>
        /// Computed from IsSubProduct on each read, with no backing field or setter of its own.
        /// </summary>
        public bool IsArticle => !IsSubProduct;

        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }

        /// <summary>
        /// Nullable, so null is a valid value alongside any Color.
        /// </summary>
        public Color? StatusColor
        {
            get => _statusColor;
            set => SetProperty(ref _statusColor, value);
        }

        public string OutsourceProductionText
        {
            get => _outsourceProductionText;
            set => SetProperty(ref _outsourceProductionText, value);
        }

        public Color? OutsourceProductionColor
        {
            get => _outsourceProductionColor;
            set => SetProperty(ref _outsourceProductionColor, value);
        }

        public string TimeInWork
        {
            get => _timeInWork;
            set => SetProperty(ref _timeInWork, value);
        }
    }
}
