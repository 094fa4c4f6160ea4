using System.Collections.Generic;
using Xamarin.Forms;

namespace ProductionApp
{
    public class DefaultMainMenu
    {
        /// <summary>
        /// Builds a fresh pair of items on each call, with click handlers bound to the given page.
        /// </summary>
        public static List<ToolbarItem> GetMenu(MyContentPage page)
        {
            List<ToolbarItem> items = new List<ToolbarItem>();

            //----------------------------------------------------
            ToolbarItem settingsItem = new ToolbarItem
            {
                Text = "Настройки",
                Order = ToolbarItemOrder.Secondary,
                Priority = 1000,
                IconImageSource = "settings.png",
            };
            settingsItem.Clicked += async (s, e) =>
            {
                await page.Navigation.PushAsync(new SettingsPage());
            };
            //----------------------------------------------------
            ToolbarItem syncItem = new ToolbarItem
            {
                Text = "Синхронизировать данные",
                Order = ToolbarItemOrder.Secondary,
                Priority = 900,
                IconImageSource = "sync.png",
            };
            syncItem.Clicked += async (s, e) =>
            {
                // SyncData marks the sync as running and shows the sync page without waiting for
                // it to close, so the refresh below leaves the documents to load when the sync
                // page sends SyncFinished.
                page.SyncData(false);
                // The handler captures the page passed to GetMenu, so the refresh goes to the page
                // that built this menu.
                if (page != null)
                {
                    await page.AfterSyncFinishedAsync();
                }
            };

            items.Add(settingsItem);
            items.Add(syncItem);

            return items;
        }
    }
}
