/*
 * Exercises the tasks page after the start sync. The tests cover adding a task through the product
 * and document pages, moving a task into work with a chosen employee and taking one from the
 * showcase. They also cover finishing with a prompted quantity, returning a task to the queue and
 * stepping quantities. Each test checks both the screen and the document stored locally, which
 * Stored looks up by product name. ShowAgain and InWorkList are screen helpers shared by the
 * tests.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace ProductionApp.Tests
{
    /// <summary>
    /// The tasks page "Задания" after the start's sync: the queue lists Борщ 10, Сырники 15, Булочка с маком 12
    /// (ordered by ВКЗ) and Тесто дрожжевое 3; in work are Пирожок с капустой 24 (for 30 minutes) and Бульон мясной 5.
    /// </summary>
    public class TaskTests
    {
        static Ui StartOnTasks()
        {
            var ui = Ui.Start();
            ui.WaitFor("Борщ");
            return ui;
        }

        /// <summary>
        /// Semi-finished documents take their name from ingredients and others from articles;
        /// Single fails if no stored document, or more than one, has that name.
        /// </summary>
        static ProductionDocument Stored(string name) => App.Database.GetProductionDocuments()
            .Single(x => (x.IsSubProduct ? App.Database.Ingredients[x.ItemID].Name : App.Database.Articles[x.ItemID].Name) == name);

        /// <summary>
        /// Another page is shown over the top one and closed, so the top page appears again.
        /// </summary>
        static void ShowAgain(Ui ui)
        {
            // Pushes an empty page on the main thread, waits for idle and goes back, so the page
            // underneath appears a second time.
            ui.Host.Run(() => { Application.Current.MainPage.Navigation.PushAsync(new ContentPage()); }).Wait();
            ui.Host.WaitIdle();
            ui.Command("back");
        }

        /// <summary>
        /// Keeps the screen from the in-work label on, so checks on it ignore the queue above.
        /// </summary>
        static string InWorkList(Ui ui) => ui.Screen.Substring(ui.Screen.IndexOf("Label: В работе", StringComparison.Ordinal));

        [Fact]
        public void NewTask_WithQuantityGoesToQueue_ZeroQuantityIsRefused()
        {
            using var ui = StartOnTasks();
            ui.Tap("Добавить новый документ", "tool");
            Assert.StartsWith("=== Выбор продукта ===", ui.Screen);
            Assert.Contains("[1] row: Полуфабрикаты", ui.Screen);
            ShowAgain(ui);
            // After appearing again, the category list still has one Полуфабрикаты row, with no
            // duplicate.
            Assert.Single(ui.Screen.Split('\n'), l => l.EndsWith("row: Полуфабрикаты"));
            ui.Row("Полуфабрикаты");
            ui.Row("Тесто для блинов");
            Assert.StartsWith("=== Редактирование документа задания ===", ui.Screen);
            // The "..." button reopens the product choice, so the chosen dough is replaced by
            // Солянка.
            ui.Tap("...");
            ui.Row("Супы");
            ui.Row("Солянка");
            Assert.Contains("Label: Солянка", ui.Screen);

            // A zero quantity is refused with an alert, and no document is stored for that item.
            ui.Type("Количество", "0");
            Assert.Contains("Количество указано не задано", ui.Tap("в очередь"));
            ui.Command("ok");
            Assert.Empty(App.Database.GetProductionDocuments().Where(x => x.ItemID == 102));

            ui.Type("Количество", "3");
            ui.Tap("в очередь");
            Assert.StartsWith("=== Задания ===", ui.Screen);
            // Солянка with 3 appears in the queue part, above the in-work label.
            Assert.Contains("| Солянка | 3", ui.Screen.Substring(0, ui.Screen.IndexOf("Label: В работе", StringComparison.Ordinal)));
            var document = Stored("Солянка");
            Assert.Equal((80192L, 3m, DateTime.Today), (document.SubTypeID, document.Quantity, document.ProductionDate));
        }

        [Fact]
        public void ToWork_WithChosenCook_MovesTaskToInWork()
        {
            using var ui = StartOnTasks();
            ui.Row("Борщ");
            ui.Tap("В работу");
            Assert.StartsWith("=== Выбор сотрудника ===", ui.Screen);
            // The employee list likewise keeps one row per employee after appearing again.
            ShowAgain(ui);
            Assert.Single(ui.Screen.Split('\n'), l => l.Contains("row: Ким Дмитрий"));
            ui.Row("Ким Дмитрий");

            Assert.Contains("| Борщ | 10", InWorkList(ui));
            var document = Stored("Борщ");
            // The stored task records the chosen cook, takes its output from the planned 10 and
            // gets a start time.
            Assert.Equal((80193L, 4L, 10m), (document.SubTypeID, document.CookID, document.OutputQuantity));
            Assert.NotNull(document.StartTime);
        }

        [Fact]
        public void TakeFromShowcase_ForAnotherSalePointsOrder_CompletesIt()
        {
            using var ui = StartOnTasks();
            // The showcase button stays disabled until a queue task is selected.
            Assert.Contains("Button: Взять с витрины (disabled)", ui.Screen);
            ui.Row("ВКЗ | Булочка с маком");
            ui.Tap("Взять с витрины");
            // Choosing an employee completes the task at once: it leaves the page and is stored as
            // taken from the showcase with the full 12.
            ui.Row("Иванова");

            Assert.DoesNotContain("Булочка с маком", ui.Screen);
            var document = Stored("Булочка с маком");
            Assert.Equal((80194L, true, 12m), (document.SubTypeID, document.TakeFromShowcase, document.OutputQuantity));
        }

        [Fact]
        public void Finish_AsksForTheQuantity_CancelKeepsTheTask()
        {
            using var ui = StartOnTasks();
            ui.Row("Пирожок с капустой");
            // Finishing prompts for the output quantity; both cancel and an empty answer leave the
            // task in work.
            Assert.Contains("--- prompt", ui.Tap("Завершить"));
            ui.Command("cancel");
            Assert.Contains("Пирожок с капустой", InWorkList(ui));
            ui.Tap("Завершить");
            ui.Command("answer");
            Assert.Contains("Пирожок с капустой", InWorkList(ui));

            ui.Tap("Завершить");
            // Answering 22 finishes the pie with 22 rather than its 24; the broth finishes when
            // its dialog is answered with ok.
            ui.Command("answer 22");
            ui.Row("Бульон мясной");
            ui.Tap("Завершить");
            ui.Command("ok");

            Assert.DoesNotContain("Пирожок с капустой", ui.Screen);
            Assert.DoesNotContain("Бульон мясной", InWorkList(ui));
            var pie = Stored("Пирожок с капустой");
            Assert.Equal((80194L, 22m), (pie.SubTypeID, pie.OutputQuantity));
            Assert.NotNull(pie.EndTime);
            Assert.Equal(81364L, Stored("Бульон мясной").SubTypeID);
        }

        [Fact]
        public void BackToQueue_OnlyWithin15MinutesOfTheStart()
        {
            using var ui = StartOnTasks();
            ui.Row("Пирожок с капустой");
            // The pie, in work for 30 minutes, can no longer be returned, so its button is
            // disabled.
            Assert.Contains("Button: Вернуть в очередь (disabled)", ui.Screen);

            ui.Row("Борщ");
            ui.Tap("В работу");
            ui.Row("Ким Дмитрий");
            ui.Row("Борщ");
            // Борщ, started just now, is returned after a confirmation and goes back to the queue
            // with its start time and output cleared.
            Assert.Contains("Переместить задание 'Борщ'", ui.Tap("Вернуть в очередь"));
            ui.Command("ok");

            Assert.DoesNotContain("Борщ", InWorkList(ui));
            Assert.Contains("| Борщ | 10", ui.Screen);
            var document = Stored("Борщ");
            Assert.Equal((80192L, (DateTime?)null, (decimal?)null), (document.SubTypeID, document.StartTime, document.OutputQuantity));
        }

        [Fact]
        public void Quantity_ChangesByOne_ButNeverBelowOne()
        {
            using var ui = StartOnTasks();
            ui.Row("Тесто дрожжевое");
            // Three decrements from 3 stop at 1 (3 → 2 → 1 → 1), and the stored planned quantity
            // follows.
            ui.Tap("-");
            ui.Tap("-");
            ui.Tap("-");
            Assert.Contains("| Тесто дрожжевое | 1", ui.Screen);
            Assert.Equal(1m, Stored("Тесто дрожжевое").ProductionQuantity);

            ui.Row("Бульон мясной");
            // The "+" found after the in-work label belongs to the in-work row and raises the
            // broth's output from 5 to 6.
            ui.Tap("+", after: "Label: В работе");
            Assert.Contains("| Бульон мясной | 6", InWorkList(ui));
            Assert.Equal(6m, Stored("Бульон мясной").OutputQuantity);
        }
    }
}
