/*
 * Opens the semi-finished calculation from the tasks page, picks the yeast dough and checks that
 * the selected task count, total amount and flour need follow the selected tasks and the toggle
 * for tasks in work. A stopped server shows an alert instead.
 */
using Xunit;

namespace ProductionApp.Tests
{
    public class RequirementsTests
    {
        [Fact]
        public void Requirements_TotalsFollowTheSelectedTasks()
        {
            using var ui = Ui.Start();
            ui.WaitFor("Борщ");
            ui.Tap("Расчёт полуфабрикатов");
            ui.WaitFor("Тесто дрожжевое");
            ui.Row("Тесто дрожжевое");

            // Булочка с маком 12 in the queue (0.07 each) starts selected, Пирожок с капустой 24 in work (0.08) not.
            Assert.Contains("Label: Выбрано заданий:\nLabel: 1\n", ui.Screen);
            // 0.840 is 12 × 0.07 from the single selected task.
            Assert.Contains("Label: Количество полуфабриката:\nLabel: 0.840\n", ui.Screen);
            Assert.Contains("row: Мука | 0.60 | 0.5", ui.Screen);

            ui.Row("Пирожок с капустой");
            Assert.Contains("Label: Выбрано заданий:\nLabel: 2\n", ui.Screen);
            // Selecting the pie adds 24 × 0.08 = 1.92, so 0.84 + 1.92 gives 2.760.
            Assert.Contains("Label: Количество полуфабриката:\nLabel: 2.760\n", ui.Screen);
            Assert.Contains("row: Мука | 0.60 | 1.7", ui.Screen);

            // Excluding the tasks in work takes the pie out again, giving 0.840, and including
            // them restores 2.760.
            ui.Tap("Исключить задания в работе");
            Assert.Contains("Label: Количество полуфабриката:\nLabel: 0.840\n", ui.Screen);
            ui.Tap("Включить задания в работе");
            Assert.Contains("Label: Количество полуфабриката:\nLabel: 2.760\n", ui.Screen);
        }

        [Fact]
        public void Requirements_WithServerStopped_ShowTheAlert()
        {
            using var ui = Ui.Start();
            ui.WaitFor("Борщ");
            ui.Server.Stop();
            ui.Tap("Расчёт полуфабрикатов");

            Assert.Contains("Сервер недоступен, проверьте интернет подключение или настройки приложения", ui.Screen);
            ui.Command("ok");
            // After the alert is dismissed, the page stays without rows.
            Assert.Contains("(no rows)", ui.Screen);
        }
    }
}
