/*
 * Drives the inventory recount through the screen against a server of its own, then checks the
 * screen, the local database rows and what the server recorded. Each UI test starts the app for
 * the second sale point on tomorrow's date, opens inventory and confirms a new recount. Counts
 * typed on the keypad wait in the local database until an upload sends them. An upload comes from
 * the refresh button, the page's background timer or finishing, and after it the local rows are
 * empty. The last test checks the row colour rule on a row item directly, without the UI.
 */
using System;
using System.Linq;
using System.Threading;
using ProductionApp.ViewModel;
using Xamarin.Forms;
using Xunit;

namespace ProductionApp.Tests
{
    /// <summary>
    /// Inventory is started only on a day without tasks: the second sale point has none tomorrow.
    /// </summary>
    public class InventoryTests
    {
        /// <summary>
        /// Waits for the sync label so the inventory item is tapped only after the start sync has
        /// finished, and the final ok answers the dialog raised by starting a recount; the caller
        /// owns the returned Ui and must dispose it.
        /// </summary>
        static Ui StartInventory()
        {
            var ui = Ui.Start("key-second", DateTime.Today.AddDays(1));
            ui.WaitFor("Последняя синхронизация данных");
            ui.Tap("Инвентаризация");
            ui.Tap("Начать пересчет");
            ui.Command("ok");
            return ui;
        }

        [Fact]
        public void Start_OpensAnInspection_WithRowsGroupedSemiFinishedFirst()
        {
            using var ui = Ui.Start("key-second", DateTime.Today.AddDays(1));
            ui.WaitFor("Последняя синхронизация данных");
            ui.Tap("Инвентаризация");
            // The filter is set to finished rows before starting, so the last check, the tool
            // showing "[Все]", shows that opening a recount puts the filter back on all rows.
            ui.Tap("Завершенные", "tool");
            ui.Tap("Начать пересчет");
            ui.Command("ok");

            // Exactly one open inspection must exist on the server, and it belongs to sale point
            // 2, the one reached with key-second.
            var inspection = ui.Server.State.Inspections.Single(x => !x.Closed);
            Assert.Equal(2, inspection.SalePointID);
            var groups = ui.Screen.Split('\n').Where(l => l.Contains("-- group: ")).ToList();
            // Every distinct ingredient group name on the server gets one header line. The first
            // two headers are semi-finished groups and the third is not, so at least three groups
            // are needed.
            Assert.Equal(ui.Server.State.Ingredients.Select(x => x.GroupName).Distinct().Count(), groups.Count);
            Assert.Contains("П/Ф", groups[0]);
            Assert.Contains("П/Ф", groups[1]);
            Assert.DoesNotContain("П/Ф", groups[2]);
            // Every inspection row held by the server appears as exactly one row line on the
            // screen.
            Assert.Equal(inspection.Rows.Count, ui.Screen.Split('\n').Count(l => l.Contains("] row: ")));
            Assert.Contains("Button: Завершить пересчет", ui.Screen);
            Assert.Contains("tool: [Все]", ui.Screen);
        }

        [Fact]
        public void Count_TypedOnTheKeypad_IsSavedAndUploaded_AndFiltersShowIt()
        {
            using var ui = StartInventory();
            ui.Row("Мука");
            ui.Tap("4");
            ui.Tap("2");
            ui.Tap("7");
            // Backspace removes the 7, so typing 4, 2, 7 leaves 42, and the check button stores
            // that as the count.
            ui.Tap("⌫");
            ui.Tap("check1", "ImageButton");
            Assert.Contains("row: Мука | 42 |", ui.Screen);
            // Confirming stores the count as one pending local row before any upload.
            Assert.Single(App.Database.GetIngredientsInspectionRows());

            ui.Row("Молоко");
            ui.Tap("5");
            // The undo button drops the typed 5. The 3 typed next is stored without the check
            // button once another row is selected, which gives two local rows.
            ui.Tap("undo36", "ImageButton");
            Assert.DoesNotContain("row: Молоко | 5", ui.Screen);
            ui.Tap("3");
            ui.Row("Творог");
            Assert.Equal(2, App.Database.GetIngredientsInspectionRows().Count);

            var calls = 0;
            // Counts every server request from here on, to show that switching filters works only
            // on local data.
            ui.Server.Log = line => calls++;
            ui.Tap("Завершенные", "tool");
            // The finished filter lists exactly the two counted rows; the name is cut from a line
            // like "[5] row: Мука | 42 |" as the text between ": " and the first " |".
            Assert.Equal(new[] { "Мука", "Молоко" }, ui.Screen.Split('\n').Where(l => l.Contains("] row: ")).Select(l => l.Split(": ")[1].Split(" |")[0]));
            // The filter of rows still to count drops the counted Мука and keeps the uncounted
            // Творог.
            ui.Tap("К пересчету", "tool");
            Assert.DoesNotContain("Мука", ui.Screen);
            Assert.Contains("Творог", ui.Screen);
            Assert.Equal(0, calls);

            // Refreshing uploads both counts, 42 and 3, to the server and clears the pending local
            // rows.
            ui.Tap("Обновить");
            var rows = ui.Server.State.Inspections.Single().Rows;
            Assert.Equal((42m, 3m), (rows.Single(x => x.IngredientName == "Мука").QuantityFact.Value, rows.Single(x => x.IngredientName == "Молоко").QuantityFact.Value));
            Assert.Empty(App.Database.GetIngredientsInspectionRows());
        }

        [Fact]
        public void ServerDown_UploadKeepsTheCount_AndOpeningShowsTheError()
        {
            using var ui = StartInventory();
            ui.Row("Мука");
            ui.Tap("7");
            ui.Tap("check1", "ImageButton");
            // With the server stopped, the next upload has to fail.
            ui.Server.Stop();

            // Fires the page model's background timer at once rather than waiting 30 seconds, then
            // allows up to 10 seconds for an error entry in the local log; the failed upload keeps
            // the pending count.
            ui.PageModel<IngredientsInspectionDocumentViewModel>().TimerBackgroundTask.Change(0, 30000);
            Assert.True(SpinWait.SpinUntil(() => App.Database.GetLogs().Any(x => x.IsError), 10000));
            Assert.Single(App.Database.GetIngredientsInspectionRows());

            // Going back and opening inventory again while the server is down shows an error
            // alert.
            ui.Command("back");
            Assert.Contains("--- alert: Ошибка", ui.Tap("Инвентаризация"));
        }

        [Fact]
        public void Finish_UploadsTheCounts_ClosesTheInspection_AndStockFollows()
        {
            using var ui = StartInventory();
            ui.Row("Мука");
            ui.Tap("7");
            ui.Tap("check1", "ImageButton");
            // Finishing is confirmed with ok. The count is uploaded and the server closes the
            // inspection and sets the flour stock to the counted 7. The page then shows no rows
            // and offers a new recount.
            ui.Tap("Завершить пересчет");
            ui.Command("ok");

            Assert.True(ui.Server.State.Inspections.Single().Closed);
            Assert.Equal(7m, ui.Server.State.Ingredients.Single(x => x.Name == "Мука").Stock);
            Assert.Contains("(no rows)", ui.Screen);
            Assert.Contains("Button: Начать пересчет", ui.Screen);
        }

        [Fact]
        public void FactColour_IsRedOnlyBeyond20PercentOfStock()
        {
            // With stock 10, the counts 7.5 and 12.5 are each 25 % off and red, 8.5 is 15 % off
            // and not red, and a missing count is never red.
            Color Colour(decimal? fact) => new IngredientsInspectionRowItem { QuantityStock = 10, QuantityFact = fact }.QuantityFactBackgroundColor;

            Assert.Equal(Color.FromHex("FFB3B3"), Colour(7.5m));
            Assert.Equal(Color.FromHex("FFB3B3"), Colour(12.5m));
            Assert.NotEqual(Color.FromHex("FFB3B3"), Colour(8.5m));
            Assert.NotEqual(Color.FromHex("FFB3B3"), Colour(null));
        }
    }
}
