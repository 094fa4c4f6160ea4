// Stand-in for the device's Xamarin.Forms platform (headless, text screen): it starts the app on a
// machine without a phone, shows the top page as text and takes typed commands, for people and tests.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsHost
{
    /// <summary>
    /// One running app: its main-thread loop, the shown pages, the open dialogs and the text screen.
    /// </summary>
    public sealed class Host
    {
        const int QuietMs = 200;
        static readonly object startLock = new object();
        static HostPlatform platform;
        static Host current;

        readonly MainLoop loop = new MainLoop();
        readonly TextWriter output;
        readonly List<object> dialogs = new List<object>();
        readonly List<Exception> errors = new List<Exception>();
        List<object> numbered = new List<object>();
        List<object> rendered = new List<object>();
        Page shownRoot, shownLeaf;
        string lastPrinted;
        volatile string screen = "";
        StringBuilder capture;
        bool inCommand;
        TaskCompletionSource<string> scanner;

        Host(TextWriter output)
        {
            this.output = output ?? TextWriter.Null;
            loop.Refresh = Refresh;
            loop.Error = e => { lock (errors) errors.Add(e); Print("! error: " + e.GetType().Name + ": " + e.Message); };
        }

        /// <summary>The running app.</summary>
        public Application App { get; private set; }

        /// <summary>The current screen text (the top page, then an open dialog and the scanner).</summary>
        public string Screen => screen;

        /// <summary>Exceptions thrown by work on the main thread and not caught by the app.</summary>
        public IReadOnlyList<Exception> Errors { get { lock (errors) return errors.ToList(); } }

        /// <summary>How long Command waits at most for the app's running async handlers.</summary>
        public int BusyTimeoutMs { get; set; } = 10000;

        public bool IsStopped => loop.IsStopped;

        internal static Host Current => current;

        /// <summary>Where the app keeps LiteDB.db and settings.json (created if missing).</summary>
        public static string DataFolder =>
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        public static Host Start(TextWriter output = null) => Start(() => new ProductionApp.App(), output);

        /// <summary>
        /// Sets up the platform (once per process), stops a host still running, creates the app on
        /// a new main thread, shows its MainPage and waits until it is idle.
        /// </summary>
        public static Host Start(Func<Application> createApp, TextWriter output = null)
        {
            lock (startLock)
            {
                current?.Stop();
                var host = new Host(output);
                InitPlatform();
                platform.Loop = host.loop;
                current = host;
                host.Print("data: " + DataFolder);
                host.inCommand = true;
                host.loop.Start();
                try
                {
                    host.Run(() =>
                    {
                        // Dialogs are not drawn as on a device: the alert, prompt and action-sheet
                        // signals of Page are caught and queued in dialogs, to be answered by the
                        // ok, cancel and answer commands.
                        MessagingCenter.Subscribe<Page, AlertArguments>(host, Page.AlertSignalName, (p, a) => host.dialogs.Add(a));
                        MessagingCenter.Subscribe<Page, PromptArguments>(host, Page.PromptSignalName, (p, a) => host.dialogs.Add(a));
                        MessagingCenter.Subscribe<Page, ActionSheetArguments>(host, Page.ActionSheetSignalName, (p, a) => host.dialogs.Add(a));
                        host.App = createApp();
                        host.App.SendStart();
                        return 0;
                    });
                }
                catch
                {
                    host.Stop();
                    throw;
                }
                host.WaitIdle(0);
                host.Run(() => { host.Refresh(); host.PrintScreen(); host.inCommand = false; return 0; });
                return host;
            }
        }

        static void InitPlatform()
        {
            if (platform != null)
                return;
            platform = new HostPlatform();
            Device.PlatformServices = platform;
            Device.Info = new HostDeviceInfo();
            // The idiom is always Tablet, whatever machine runs the host.
            Device.SetIdiom(TargetIdiom.Tablet);
            Device.SetFlags(new List<string>());
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new HostResources());
            // The QR scanner reads no camera; HostScanner waits for the scan command instead.
            DependencyService.RegisterSingleton<ProductionApp.Interfaces.IQrScanningService>(new HostScanner());
        }

        /// <summary>Ends the main loop; queued work and timers of this app are dropped.</summary>
        public void Stop()
        {
            if (loop.IsStopped)
                return;
            loop.Stop();
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
        }

        /// <summary>Runs the action on the main thread; the task ends when it has run.</summary>
        public Task Run(Action action)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (loop.IsStopped)
                done.SetException(new InvalidOperationException("the host is stopped"));
            loop.Post(_ =>
            {
                try { action(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            return done.Task;
        }

        /// <summary>Runs the function on the main thread and returns its result.</summary>
        public T Run<T>(Func<T> func)
        {
            if (loop.IsLoopThread)
                return func();
            T result = default;
            loop.Send(_ => result = func(), null);
            return result;
        }

        /// <summary>Waits until the screen contains the text.</summary>
        public bool WaitFor(string text, int timeoutMs = 10000)
        {
            var clock = Stopwatch.StartNew();
            while (!screen.Contains(text))
            {
                if (clock.ElapsedMilliseconds > timeoutMs || loop.IsStopped)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Runs one command on the main thread, waits until the app is idle and returns the text
        /// printed meanwhile (the screen, or one line for a wrong command).
        /// </summary>
        public string Command(string line)
        {
            if (loop.IsLoopThread)
                throw new InvalidOperationException("Command cannot be called on the main thread");
            if (loop.IsStopped)
                return "? the host is stopped" + Environment.NewLine;
            line = (line ?? "").Trim();
            if (line == "quit")
            {
                Stop();
                return "";
            }
            int baseOps = loop.AsyncOps;
            bool ok = Run(() =>
            {
                capture = new StringBuilder();
                inCommand = true;
                string error = null;
                try { error = Execute(line); }
                catch (Exception e) { loop.Error(e); }
                if (error != null)
                    Print(error);
                return error == null;
            });
            if (ok)
                WaitIdle(baseOps);
            return Run(() =>
            {
                if (ok)
                {
                    Refresh();
                    PrintScreen();
                }
                inCommand = false;
                string text = capture.ToString();
                capture = null;
                return text;
            });
        }

        /// <summary>Waits until the app is idle, as after a command.</summary>
        public void WaitIdle() => WaitIdle(0);

        void WaitIdle(int baseOps)
        {
            var clock = Stopwatch.StartNew();
            loop.WaitIdle(QuietMs, () => clock.ElapsedMilliseconds < BusyTimeoutMs
                && loop.AsyncOps > baseOps && dialogs.Count == 0 && scanner == null, BusyTimeoutMs + 1000);
        }

        // ---- commands (main thread) ----

        string Execute(string line)
        {
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1);
            switch (word)
            {
                case "": return "? type a command: tap N, row N, type N TEXT, check N, back, ok, cancel, answer TEXT, scan TEXT, quit";
                case "ok": return Answer(true, null);
                case "cancel": return Answer(false, null);
                case "answer": return Answer(true, rest);
                case "scan": return scanner == null ? "? the scanner is not open" : AnswerScanner(rest);
                case "back": return dialogs.Count > 0 ? "? answer the dialog first (ok, cancel or answer TEXT)" : Back();
                case "tap": case "row": case "type": case "check": break;
                default: return "? unknown command: " + word;
            }
            int sp = word == "type" ? rest.IndexOf(' ') : -1;
            string numberText = sp < 0 ? rest : rest.Substring(0, sp);
            string text = sp < 0 ? "" : rest.Substring(sp + 1);
            if (!int.TryParse(numberText.Trim(), out int n))
                return "? " + word + " needs a number";
            if (n < 1 || n > numbered.Count)
                return "? no item " + n;
            if (dialogs.Count > 0)
                return "? answer the dialog first (ok, cancel or answer TEXT)";
            object item = numbered[n - 1];
            if (!IsEnabled(item))
                return "? item " + n + " is disabled";
            switch (word)
            {
                case "tap" when item is Button b: b.SendClicked(); return null;
                case "tap" when item is ImageButton ib: ib.SendClicked(); return null;
                case "tap" when item is ToolbarItem ti: ((IMenuItemController)ti).Activate(); return null;
                case "tap" when item is CheckBox:
                case "check" when item is CheckBox:
                    ((CheckBox)item).IsChecked = !((CheckBox)item).IsChecked;
                    return null;
                case "tap" when item is Row:
                case "row" when item is Row:
                    var r = (Row)item;
                    r.List.NotifyRowTapped(r.Group, r.Index, r.Cell);
                    return null;
                case "type" when item is InputView iv:
                    if (iv.IsReadOnly)
                        return "? item " + n + " is read-only";
                    iv.Text = text;
                    return null;
                case "tap" when item is InputView:
                    return "? item " + n + " is an entry: type " + n + " TEXT";
            }
            return "? item " + n + " is not " + (word == "row" ? "a row" : word == "type" ? "an entry" : word == "check" ? "a check box" : "tappable");
        }

        /// <summary>Disabled when it, a parent view or its cell is disabled.</summary>
        static bool IsEnabled(object item)
        {
            if (item is Row r)
                return r.Cell.IsEnabled && IsEnabled(r.List);
            if (item is ToolbarItem ti)
                return ti.IsEnabled;
            for (var e = item as Element; e != null; e = e.Parent)
                if (e is VisualElement v && !v.IsEnabled || e is Cell c && !c.IsEnabled)
                    return false;
            return true;
        }

        string Back()
        {
            var main = App?.MainPage;
            if (main == null)
                return "? no page";
            var modals = main.Navigation.ModalStack;
            var root = modals.Count > 0 ? modals[modals.Count - 1] : main;
            if (root.SendBackButtonPressed())
                return null;
            // At the root page, where Android's back button would leave the app, this only reports
            // that there is nothing to go back to.
            if (modals.Count == 0)
                return "? nothing to go back to";
            _ = main.Navigation.PopModalAsync();
            return null;
        }

        string Answer(bool accept, string text)
        {
            if (dialogs.Count == 0)
            {
                return scanner != null && !accept && text == null ? AnswerScanner(null) : "? no dialog is open";
            }
            switch (dialogs[0])
            {
                case AlertArguments alert when text == null:
                    dialogs.RemoveAt(0);
                    alert.SetResult(accept && alert.Accept != null);
                    return null;
                case PromptArguments prompt:
                    dialogs.RemoveAt(0);
                    prompt.SetResult(!accept ? null : text ?? prompt.InitialValue ?? "");
                    return null;
                case ActionSheetArguments sheet when !accept || text != null && new[] { sheet.Destruction, sheet.Cancel }.Concat(sheet.Buttons ?? new string[0]).Contains(text):
                    dialogs.RemoveAt(0);
                    sheet.SetResult(accept ? text : sheet.Cancel);
                    return null;
            }
            return dialogs[0] is AlertArguments ? "? an alert takes ok or cancel" : "? a choice takes answer BUTTON (one of its buttons) or cancel";
        }

        string AnswerScanner(string text)
        {
            var s = scanner;
            scanner = null;
            s.SetResult(text);
            return null;
        }

        internal Task<string> Scan()
        {
            var tcs = new TaskCompletionSource<string>();
            Run(() =>
            {
                // A new scan request answers a still pending one with null before replacing it.
                scanner?.TrySetResult(null);
                scanner = tcs;
                return 0;
            });
            return tcs.Task;
        }

        // ---- pages and screen (main thread) ----

        /// <summary>
        /// Runs when the main thread has drained its queue: sends Disappearing/Appearing as the top
        /// page changes, then renders the screen and prints it when it changed (not during a command).
        /// </summary>
        void Refresh()
        {
            if (App == null)
                return;
            try
            {
                ShowTopPage();
                screen = Render(out rendered);
            }
            catch (Exception e)
            {
                loop.Error(e);
            }
            if (!inCommand && screen != lastPrinted)
                PrintScreen();
        }

        void ShowTopPage()
        {
            for (int i = 0; i < 10; i++)
            {
                var main = App.MainPage;
                if (main == null)
                    break;
                var modals = main.Navigation.ModalStack;
                var root = modals.Count > 0 ? modals[modals.Count - 1] : main;
                var leaf = Leaf(root);
                if (root == shownRoot && leaf == shownLeaf)
                    break;
                var oldRoot = shownRoot;
                var oldLeaf = shownLeaf;
                shownRoot = root;
                shownLeaf = leaf;
                if (oldRoot != root)
                    oldRoot?.SendDisappearing();
                if (oldLeaf != leaf)
                    oldLeaf?.SendDisappearing();
                for (Page p = leaf; p != null; p = p.Parent as Page)
                    p.IsPlatformEnabled = true;
                root.IsPlatformEnabled = true;
                root.SendAppearing();
                leaf.SendAppearing();
            }
        }

        static Page Leaf(Page page)
        {
            while (true)
            {
                if (page is NavigationPage np && np.CurrentPage != null)
                    page = np.CurrentPage;
                else if (page is FlyoutPage fp && fp.Detail != null)
                    page = fp.Detail;
                else if (page is IPageContainer<Page> pc && pc.CurrentPage != null && pc.CurrentPage != page)
                    page = pc.CurrentPage;
                else
                    return page;
            }
        }

        void PrintScreen()
        {
            lastPrinted = screen;
            numbered = rendered;
            Print(screen.TrimEnd('\n'));
        }

        internal void Print(string text)
        {
            capture?.AppendLine(text);
            output.WriteLine(text);
            output.Flush();
        }

        string Render(out List<object> items)
        {
            var r = new Renderer();
            var leaf = shownLeaf;
            if (leaf == null)
                r.Line("", "(no page)");
            else
            {
                bool modal = App.MainPage != null && App.MainPage.Navigation.ModalStack.Contains(shownRoot);
                r.Line("", "=== " + (leaf.Title ?? "") + " ===" + (modal ? " (modal)" : ""));
                var tools = new List<ToolbarItem>();
                for (Page p = leaf; p != null; p = p.Parent as Page)
                    tools.InsertRange(0, p.ToolbarItems);
                foreach (var t in tools.OrderBy(t => t.Order == ToolbarItemOrder.Secondary ? 1 : 0).ThenBy(t => t.Priority))
                    r.Item(t, "", "tool: " + t.Text + (t.Order == ToolbarItemOrder.Secondary ? " (menu)" : ""), t.IsEnabled);
                if (leaf.IsBusy)
                    r.Line("", "(busy)");
                if (leaf is ContentPage cp)
                    r.Walk(cp.Content, "", true, null);
            }
            if (dialogs.Count > 0)
                RenderDialog(r.Text, dialogs[0], dialogs.Count - 1);
            if (scanner != null)
                r.Line("", "scanner: waiting for `scan TEXT`");
            items = r.Items;
            return r.Text.ToString();
        }

        static void RenderDialog(StringBuilder sb, object d, int more)
        {
            if (d is AlertArguments a)
            {
                sb.Append("--- alert: ").AppendLine(a.Title);
                if (!string.IsNullOrEmpty(a.Message))
                    sb.AppendLine(a.Message);
                sb.Append("ok: ").Append(a.Accept ?? a.Cancel);
                if (a.Accept != null && a.Cancel != null)
                    sb.Append("   cancel: ").Append(a.Cancel);
                sb.AppendLine();
            }
            else if (d is PromptArguments p)
            {
                sb.Append("--- prompt: ").AppendLine(p.Title);
                if (!string.IsNullOrEmpty(p.Message))
                    sb.AppendLine(p.Message);
                sb.Append("text: \"").Append(p.InitialValue ?? "").Append('"');
                if (!string.IsNullOrEmpty(p.Placeholder))
                    sb.Append(" placeholder \"").Append(p.Placeholder).Append('"');
                sb.Append(" keyboard: ").AppendLine(KeyboardName(p.Keyboard));
                sb.Append("ok: ").Append(p.Accept).Append("   cancel: ").Append(p.Cancel).AppendLine("   or answer TEXT");
            }
            else if (d is ActionSheetArguments s)
            {
                sb.Append("--- choice: ").AppendLine(s.Title);
                foreach (var b in new[] { s.Destruction }.Concat(s.Buttons ?? new string[0]).Where(b => b != null))
                    sb.Append("answer ").AppendLine(b);
                if (s.Cancel != null)
                    sb.Append("cancel: ").AppendLine(s.Cancel);
            }
            if (more > 0)
                sb.Append("(").Append(more).AppendLine(" more dialogs waiting)");
        }

        static string KeyboardName(Keyboard k) => typeof(Keyboard).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(p => p.PropertyType == typeof(Keyboard) && p.GetValue(null) == k)?.Name ?? "Custom";

        sealed class Row { public ListView List; public int Group, Index; public Cell Cell; }

        /// <summary>Walks the visual tree of a page and writes its text, numbering what can be used.</summary>
        sealed class Renderer
        {
            public readonly StringBuilder Text = new StringBuilder();
            public readonly List<object> Items = new List<object>();

            public void Line(string indent, string text) =>
                Text.Append(indent).AppendLine(text.Replace("\r\n", " / ").Replace("\n", " / "));

            public void Item(object target, string indent, string text, bool enabled)
            {
                Items.Add(target);
                Line(indent, "[" + Items.Count + "] " + text + (enabled ? "" : " (disabled)"));
            }

            /// <summary>Writes a view; inside a row (texts != null) labels go to the row's texts.</summary>
            public void Walk(Element e, string indent, bool enabled, List<string> texts)
            {
                if (e == null)
                    return;
                if (e is VisualElement ve)
                {
                    if (!ve.IsVisible)
                        return;
                    enabled &= ve.IsEnabled;
                }
                switch (e)
                {
                    case Label l:
                        string text = l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text;
                        if (string.IsNullOrWhiteSpace(text))
                            return;
                        if (texts != null)
                            texts.Add(text.Trim());
                        else
                            Line(indent, "Label: " + text);
                        return;
                    case Button b:
                        Item(b, indent, "Button: " + (string.IsNullOrEmpty(b.Text) ? ImageName(b.ImageSource) : b.Text), enabled);
                        return;
                    case ImageButton ib:
                        Item(ib, indent, "ImageButton: " + ImageName(ib.Source), enabled);
                        return;
                    case InputView iv:
                        string value = string.IsNullOrEmpty(iv.Text) ? "(empty)" : iv.Text;
                        if (string.IsNullOrEmpty(iv.Text) && !string.IsNullOrEmpty(iv.Placeholder))
                            value += " placeholder \"" + iv.Placeholder + "\"";
                        if (iv is Entry en && en.IsPassword)
                            value += " (password)";
                        if (iv.IsReadOnly)
                            value += " (read-only)";
                        Item(iv, indent, (iv is Editor ? "Editor: " : iv is SearchBar ? "SearchBar: " : "Entry: ") + value, enabled);
                        return;
                    case CheckBox cb:
                        Item(cb, indent, "CheckBox: " + (cb.IsChecked ? "[x]" : "[ ]"), enabled);
                        return;
                    case ActivityIndicator ai:
                        if (ai.IsRunning && texts != null)
                            texts.Add("(running)");
                        else if (ai.IsRunning)
                            Line(indent, "ActivityIndicator: running");
                        return;
                    case ListView lv:
                        WalkList(lv, indent, enabled);
                        return;
                    case ItemsView iv2:
                        int count = iv2.ItemsSource?.Cast<object>().Count() ?? 0;
                        // CollectionView and other ItemsViews show only their item count, not
                        // their items.
                        Line(indent, iv2.GetType().Name + ": " + count + " items (not shown)");
                        return;
                }
                if (e is ILayoutController layout)
                {
                    IEnumerable<Element> children = layout.Children;
                    if (e is Grid)
                        children = children.OrderBy(c => Grid.GetRow(c)).ThenBy(c => Grid.GetColumn(c));
                    foreach (var child in children.ToList())
                        Walk(child, indent, enabled, texts);
                }
            }

            void WalkList(ListView lv, string indent, bool enabled)
            {
                var controller = (IListViewController)lv;
                Line(indent, "ListView:");
                string inner = indent + "  ";
                WalkHeader(controller.HeaderElement, lv.Header, inner, enabled, "header");
                var items = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
                var groups = lv.IsGroupingEnabled ? Enumerable.Range(0, items.Count).Select(items.GetGroup).ToList() : new List<ITemplatedItemsList<Cell>> { items };
                int rows = 0;
                for (int g = 0; g < groups.Count; g++)
                {
                    if (lv.IsGroupingEnabled)
                    {
                        var texts = new List<string>();
                        WalkCell(groups[g].HeaderContent, new Renderer(), texts, inner, enabled);
                        if (texts.Count == 0 && !string.IsNullOrEmpty(groups[g].Name))
                            texts.Add(groups[g].Name);
                        Line(inner, "-- group: " + string.Join(" | ", texts) + " --");
                    }
                    for (int i = 0; i < groups[g].Count; i++, rows++)
                        WalkRow(lv, g, i, groups[g][i], inner, enabled);
                }
                if (rows == 0)
                    Line(inner, "(no rows)");
                WalkHeader(controller.FooterElement, lv.Footer, inner, enabled, "footer");
            }

            void WalkHeader(Element element, object value, string indent, bool enabled, string name)
            {
                if (element is View v)
                    Walk(v, indent, enabled, null);
                else if (value is string s && s.Length > 0)
                    Line(indent, name + ": " + s);
            }

            void WalkRow(ListView lv, int group, int index, Cell cell, string indent, bool enabled)
            {
                var row = new Row { List = lv, Group = group, Index = index, Cell = cell };
                Items.Add(row);
                int number = Items.Count;
                var texts = new List<string>();
                var controls = new Renderer();
                controls.Items.AddRange(Items);
                WalkCell(cell, controls, texts, indent + "    ", enabled);
                bool selected = lv.SelectedItem != null && Equals(lv.SelectedItem, cell?.BindingContext);
                Line(indent, "[" + number + "] row: " + string.Join(" | ", texts) + (selected ? " (selected)" : "")
                    + (enabled && (cell?.IsEnabled ?? true) ? "" : " (disabled)"));
                Text.Append(controls.Text);
                for (int i = Items.Count; i < controls.Items.Count; i++)
                    Items.Add(controls.Items[i]);
            }

            static void WalkCell(Cell cell, Renderer controls, List<string> texts, string indent, bool enabled)
            {
                enabled &= cell?.IsEnabled ?? true;
                switch (cell)
                {
                    case ViewCell vc:
                        controls.Walk(vc.View, indent, enabled, texts);
                        break;
                    case TextCell tc:
                        if (!string.IsNullOrEmpty(tc.Text)) texts.Add(tc.Text);
                        if (!string.IsNullOrEmpty(tc.Detail)) texts.Add(tc.Detail);
                        break;
                }
            }

            static string ImageName(ImageSource source) =>
                source is FileImageSource f ? f.File : source is UriImageSource u ? u.Uri?.ToString() : "(image)";
        }
    }

    /// <summary>
    /// The main thread: a queue of work with a single-threaded SynchronizationContext (so await
    /// continuations come back to it) and the timers of Device.StartTimer.
    /// </summary>
    sealed class MainLoop : SynchronizationContext
    {
        readonly object gate = new object();
        readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();
        readonly List<(long due, TimeSpan interval, Func<bool> callback)> timers = new List<(long, TimeSpan, Func<bool>)>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Thread thread;
        bool stopped, running, dirty;
        long lastActivity;
        int asyncOps;

        public Action Refresh;
        public Action<Exception> Error;

        public MainLoop()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "FormsHost main thread" };
        }

        public bool IsLoopThread => Thread.CurrentThread == thread;
        public bool IsStopped { get { lock (gate) return stopped; } }
        public int AsyncOps => Volatile.Read(ref asyncOps);

        public void Start() => thread.Start();

        public override SynchronizationContext CreateCopy() => this;
        public override void OperationStarted() => Interlocked.Increment(ref asyncOps);
        public override void OperationCompleted() => Interlocked.Decrement(ref asyncOps);

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (gate)
            {
                if (stopped)
                    return;
                queue.Enqueue((d, state));
                lastActivity = clock.ElapsedMilliseconds;
                Monitor.PulseAll(gate);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsLoopThread)
            {
                d(state);
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(_ =>
                {
                    try { d(state); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                }, null);
                while (!done.Wait(50))
                    if (IsStopped)
                        throw new InvalidOperationException("the host is stopped");
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public void AddTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (gate)
            {
                timers.Add((clock.ElapsedMilliseconds + (long)interval.TotalMilliseconds, interval, callback));
                Monitor.PulseAll(gate);
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                stopped = true;
                queue.Clear();
                timers.Clear();
                Monitor.PulseAll(gate);
            }
            if (!IsLoopThread && thread.IsAlive)
                thread.Join(5000);
        }

        /// <summary>
        /// Waits until nothing is queued, no timer is due within the quiet time, nothing was posted
        /// for the quiet time and busy() says no. Returns false on timeout.
        /// </summary>
        public bool WaitIdle(int quietMs, Func<bool> busy, int timeoutMs)
        {
            var waited = Stopwatch.StartNew();
            lock (gate)
            {
                while (!stopped)
                {
                    long now = clock.ElapsedMilliseconds;
                    bool idle = queue.Count == 0 && !running && !dirty && now - lastActivity >= quietMs
                        && !timers.Any(t => t.due - now <= quietMs);
                    if (idle && !busy())
                        return true;
                    if (waited.ElapsedMilliseconds > timeoutMs)
                        return false;
                    Monitor.Wait(gate, 20);
                }
                return true;
            }
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            while (true)
            {
                SendOrPostCallback work = null;
                object state = null;
                Func<bool> timer = null;
                TimeSpan interval = default;
                lock (gate)
                {
                    while (true)
                    {
                        if (stopped)
                            return;
                        long now = clock.ElapsedMilliseconds;
                        if (queue.Count > 0)
                        {
                            (work, state) = queue.Dequeue();
                            break;
                        }
                        int due = timers.FindIndex(t => t.due <= now);
                        if (due >= 0)
                        {
                            (_, interval, timer) = timers[due];
                            timers.RemoveAt(due);
                            break;
                        }
                        if (dirty)
                            break;
                        long wait = timers.Count == 0 ? Timeout.Infinite : Math.Max(1, timers.Min(t => t.due) - now);
                        Monitor.PulseAll(gate);
                        Monitor.Wait(gate, (int)Math.Min(wait, int.MaxValue));
                    }
                    running = true;
                    if (work == null && timer == null)
                        dirty = false;
                }
                try
                {
                    if (work != null)
                        work(state);
                    else if (timer == null)
                        Refresh?.Invoke();
                    else if (timer())
                        AddTimer(interval, timer);
                }
                catch (Exception e)
                {
                    // An exception from main-thread work goes to Error and the loop keeps running,
                    // where on a device an uncaught exception on the UI thread ends the app.
                    try { Error?.Invoke(e); } catch { }
                }
                lock (gate)
                {
                    running = false;
                    if (work != null || timer != null)
                    {
                        dirty = true;
                        lastActivity = clock.ElapsedMilliseconds;
                    }
                    Monitor.PulseAll(gate);
                }
            }
        }
    }

    /// <summary>Device.PlatformServices: the main thread, timers, named sizes and the like.</summary>
    sealed class HostPlatform : IPlatformServices
    {
        public MainLoop Loop;

        public bool IsInvokeRequired => !Loop.IsLoopThread;
        public string RuntimePlatform => "FormsHost";
        /// <summary>
        /// Always Light, where a device reports the theme set on it.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Loop.Post(_ => action(), null);
        public void StartTimer(TimeSpan interval, Func<bool> callback) => Loop.AddTimer(interval, callback);
        public Ticker CreateTicker() => new HostTicker(this);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        // Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption
        static readonly double[] namedSizes = { 14, 10, 12, 17, 22, 16, 20, 24, 18, 12 };

        /// <summary>
        /// Ignores the element type and useOldSizes, which device platforms use when picking the
        /// size; an unknown size gives 14.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
            (int)size >= 0 && (int)size < namedSizes.Length ? namedSizes[(int)size] : 14;

        /// <summary>
        /// Every name gives Color.Default, where device platforms resolve named system colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;
        /// <summary>
        /// Returns an empty stream instead of downloading the URI, so images from a URI load no
        /// data.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(new MemoryStream());
        /// <summary>
        /// Throws, so isolated storage cannot be used under this host.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage in FormsHost");
        /// <summary>
        /// Prints the URI instead of opening it.
        /// </summary>
        public void OpenUriAction(Uri uri) => BeginInvokeOnMainThread(() => Host.Current?.Print("open uri: " + uri));
        /// <summary>
        /// Only prints a line; the app keeps running.
        /// </summary>
        public void QuitApplication() => BeginInvokeOnMainThread(() => Host.Current?.Print("app: quit requested"));
        /// <summary>
        /// Every native view measures at most 100 by 20, whatever its content.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(Math.Min(100, widthConstraint), Math.Min(20, heightConstraint)));

        /// <summary>Animations finish at once: there is nothing to draw them on.</summary>
        sealed class HostTicker : Ticker
        {
            readonly HostPlatform platform;
            public HostTicker(HostPlatform platform) { this.platform = platform; }
            protected override void EnableTimer() => platform.BeginInvokeOnMainThread(SendFinish);
            protected override void DisableTimer() { }
        }
    }

    sealed class HostDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// The screen is fixed at 1280 by 800 at scale 1, whatever machine runs the host.
        /// </summary>
        public override Size PixelScreenSize => new Size(1280, 800);
        public override Size ScaledScreenSize => new Size(1280, 800);
        public override double ScalingFactor => 1;
    }

    sealed class HostResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var d = new ResourceDictionary();
            void Add(string key, double size) =>
                d[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
            Add(Device.Styles.TitleStyleKey, 24); Add(Device.Styles.SubtitleStyleKey, 18); Add(Device.Styles.BodyStyleKey, 16);
            Add(Device.Styles.CaptionStyleKey, 12); Add(Device.Styles.ListItemTextStyleKey, 16); Add(Device.Styles.ListItemDetailTextStyleKey, 12);
            return d;
        }
    }

    /// <summary>The camera: waits for the user's `scan TEXT`.</summary>
    sealed class HostScanner : ProductionApp.Interfaces.IQrScanningService
    {
        public Task<string> ScanAsync()
        {
            var host = Host.Current;
            // With no running host the scan ends at once with null.
            return host == null ? Task.FromResult<string>(null) : host.Scan();
        }
    }
}
