using System;
using System.Linq;
using System.Text.RegularExpressions;
using FormsHost;
using ProductionServer;
using Xamarin.Forms;
using Xunit;

namespace ProductionApp.Tests
{
    /// <summary>
    /// The app on the FormsHost platform against a ProductionServer of its own, used as a user would:
    /// items are found on the printed screen by their kind and text.
    /// </summary>
    public sealed class Ui : IDisposable
    {
        public const string Password = "c2VjcmV0";

        public Server Server { get; }
        public Host Host { get; private set; }

        Ui(Server server) => Server = server;

        /// <summary>
        /// Starts the server and, with a token, saves settings that reach it before the app starts.
        /// </summary>
        public static Ui Start(string token = "key-main", DateTime? date = null)
        {
            AppData.Reset();
            var ui = new Ui(Server.Start(0));
            if (token != null)
            {
                ui.SaveSettings(token);
            }
            App.CurrentDate = date ?? DateTime.Today;
            ui.Host = Host.Start();
            return ui;
        }

        public void SaveSettings(string token)
        {
            App.Settings = new Settings
            {
                WebServiceIP = "127.0.0.1",
                WebServicePort = Server.Port.ToString(),
                WebServiceLogin = "kitchen",
                WebServicePassword = Password,
                Token = token,
                SalePointName = "Тест"
            };
            App.Settings.Save();
            App.Settings = null;
        }

        public string Screen => Host.Screen;

        /// <summary>
        /// The binding context of the navigation page's current page, read on the main thread.
        /// </summary>
        public T PageModel<T>() => Host.Run(() => (T)((NavigationPage)Application.Current.MainPage).CurrentPage.BindingContext);

        /// <summary>
        /// Waits for the text on the screen, then until the app is idle.
        /// </summary>
        public string WaitFor(string text, int timeoutMs = 15000)
        {
            Assert.True(Host.WaitFor(text, timeoutMs), $"'{text}' not on the screen:\n{Screen}");
            Host.WaitIdle();
            return Screen;
        }

        /// <summary>
        /// The number of the first item of that kind (Button, tool, row, Entry, ImageButton) whose text
        /// holds the given one, after the first line that holds the text given as after.
        /// </summary>
        public int Number(string kind, string text, string after = "")
        {
            var match = Screen.Substring(Screen.IndexOf(after, StringComparison.Ordinal)).Split('\n')
                .Select(line => Regex.Match(line, @"^\s*\[(\d+)\] " + Regex.Escape(kind) + @": (.*)$"))
                .FirstOrDefault(m => m.Success && m.Groups[2].Value.Contains(text, StringComparison.Ordinal));
            Assert.True(match != null, $"no {kind} '{text}' on the screen:\n{Screen}");
            return int.Parse(match.Groups[1].Value);
        }

        public string Tap(string text, string kind = "Button", string after = "") => Command($"tap {Number(kind, text, after)}");

        public string Row(string text) => Command($"row {Number("row", text)}");

        /// <summary>
        /// Types into the entry that follows the label with that text.
        /// </summary>
        public string Type(string label, string text)
        {
            var lines = Screen.Split('\n').ToList();
            var entry = lines.Skip(lines.FindIndex(l => l.Trim() == "Label: " + label)).First(l => l.Contains("] Entry: "));
            return Command($"type {Regex.Match(entry, @"\[(\d+)\]").Groups[1].Value} {text}");
        }

        public string Command(string line)
        {
            var output = Host.Command(line);
            Assert.False(output.StartsWith("? "), output);
            Host.WaitIdle();
            Assert.Empty(Host.Errors);
            return Screen;
        }

        public void Dispose()
        {
            Host?.Stop();
            Server.Dispose();
        }
    }
}
