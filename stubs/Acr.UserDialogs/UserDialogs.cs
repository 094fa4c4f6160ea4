// Stand-in for Acr.UserDialogs (not served): only what the app's pages call. Each dialog is handed
// to Xamarin.Forms on the top page, so the platform shows it as an alert or prompt.
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public enum MaskType
    {
        None,
        Clear,
        Black,
        Gradient
    }

    public enum InputType
    {
        Default,
        Number,
        Name
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Text { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
        public bool IsCancellable { get; set; }
        public InputType InputType { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string value)
        {
            Ok = ok;
            Value = value;
        }

        public bool Ok { get; }
        public string Value { get; }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
    }

    public interface IUserDialogs
    {
        IDisposable Loading(string title = null, Action onCancel = null, string cancelText = null, bool? show = null, MaskType? maskType = null);
        Task<PromptResult> PromptAsync(PromptConfig config);
        Task<bool> ConfirmAsync(ConfirmConfig config);
        void Toast(string message);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; } = new FormsUserDialogs();
    }

    class FormsUserDialogs : IUserDialogs
    {
        static Page TopPage
        {
            get
            {
                var main = Application.Current.MainPage;
                var modal = main.Navigation.ModalStack.LastOrDefault();
                var page = modal ?? main;
                return page is NavigationPage navigationPage ? navigationPage.CurrentPage : page;
            }
        }

        /// <summary>
        /// Ignores the title, cancel action and mask and only sets the top page's IsBusy until
        /// disposal, where Acr.UserDialogs shows a loading dialog.
        /// </summary>
        public IDisposable Loading(string title = null, Action onCancel = null, string cancelText = null, bool? show = null, MaskType? maskType = null)
        {
            var page = TopPage;
            page.IsBusy = true;
            return new BusyScope(page);
        }

        public async Task<PromptResult> PromptAsync(PromptConfig config)
        {
            var keyboard = config.InputType == InputType.Number ? Keyboard.Numeric : Keyboard.Default;
            var value = await TopPage.DisplayPromptAsync(config.Title ?? string.Empty, config.Message, config.OkText, config.CancelText,
                keyboard: keyboard, initialValue: config.Text ?? string.Empty);
            return new PromptResult(value != null, value);
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config)
        {
            return TopPage.DisplayAlert(config.Title ?? string.Empty, config.Message, config.OkText, config.CancelText);
        }

        /// <summary>
        /// Shows an alert that waits for Ok, whereas Acr.UserDialogs shows a toast that goes away
        /// by itself.
        /// </summary>
        public void Toast(string message)
        {
            TopPage.DisplayAlert(string.Empty, message, "Ok");
        }

        class BusyScope : IDisposable
        {
            readonly Page page;

            public BusyScope(Page page) => this.page = page;

            public void Dispose() => page.IsBusy = false;
        }
    }
}
