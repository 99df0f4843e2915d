// Заглушка (stand-in) среды выполнения Microsoft Edge WebView2 для запуска вне Windows: HTML не отображает.
// Переходы и сообщения для страницы пишет строками в стандартный вывод,
// сторону страницы читает из стандартного ввода (сообщение `{...}`, `open <url>`, `navigate <url>`).
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PrintStatus
    {
        Succeeded,
        PrinterUnavailable
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The additional browser arguments are ignored here; in WebView2 this constructor keeps
        /// them in the AdditionalBrowserArguments property.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
        }
    }

    public class CoreWebView2Environment
    {
        // Среда «установлена» всегда.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            return "0.0.0.0 stand-in";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // Neither folder nor options are used and no browser process starts, unlike WebView2,
            // which launches its runtime with the given user data folder.
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings()
        {
            return new CoreWebView2PrintSettings();
        }
    }

    public class CoreWebView2PrintSettings
    {
        public string PrinterName { get; set; }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// All five flags start false and change nothing in this stub, whereas in WebView2
        /// DevTools, autofill, default context menus and accelerator keys are enabled by default.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2Deferral
    {
        private readonly Action _complete;

        internal CoreWebView2Deferral(Action complete)
        {
            _complete = complete;
        }

        public void Complete()
        {
            _complete();
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal Action Completed;
        internal bool Deferred;

        public string Uri { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            Deferred = true;
            return new CoreWebView2Deferral(Completed);
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2
    {
        // Первая созданная страница (главное окно) получает строки стандартного ввода.
        private static CoreWebView2 _first;
        private static readonly object _outLock = new object();

        private readonly SynchronizationContext _ui;
        private readonly Action _repaint;
        private string _document;

        internal CoreWebView2(CoreWebView2Environment environment, Action repaint)
        {
            Environment = environment;
            _repaint = repaint;
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
            if (Interlocked.CompareExchange(ref _first, this, null) == null)
                new Thread(ReadInput) { IsBackground = true }.Start();
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        internal string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out _))
                throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            Source = uri;
            _document = null;
            WriteLine("navigate " + uri);
            RaiseNavigationCompleted();
        }

        public void NavigateToString(string htmlContent)
        {
            _document = htmlContent;
            RaiseNavigationCompleted();
        }

        public void Reload()
        {
            // Only writes a line; unlike WebView2, a reload here raises no NavigationCompleted.
            WriteLine("reload " + Source);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            WriteLine(webMessageAsJson);
        }

        // Печатает текст документа (без тегов) на принтер из настроек, либо на принтер по умолчанию.
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            string text = WebUtility.HtmlDecode(Regex.Replace(_document ?? "", "<[^>]*>", ""));
            using (var doc = new PrintDocument())
            {
                string name = printSettings?.PrinterName;
                if (!string.IsNullOrEmpty(name) && !PrinterSettings.InstalledPrinters.Cast<string>().Contains(name))
                    return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
                if (!string.IsNullOrEmpty(name))
                    doc.PrinterSettings.PrinterName = name;
                if (!doc.PrinterSettings.IsValid)
                    return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
                doc.PrintPage += (s, e) =>
                {
                    using (var font = new Font(FontFamily.GenericMonospace, 9))
                        e.Graphics.DrawString(text, font, Brushes.Black, e.MarginBounds);
                };
                doc.Print();
            }
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }

        private void RaiseNavigationCompleted()
        {
            _ui.Post(_ =>
            {
                _repaint();
                // Always reports success, whereas WebView2 sets IsSuccess false when a page fails
                // to load.
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
            }, null);
        }

        private static void WriteLine(string line)
        {
            lock (_outLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string text = line.Trim();
                _first._ui.Post(_ => _first.OnPageInput(text), null);
            }
        }

        private void OnPageInput(string line)
        {
            if (line.StartsWith("{"))
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = line });
            }
            else if (line.StartsWith("open "))
            {
                // window.open со страницы: новое окно открывает адрес, когда обработчик завершит отсрочку.
                string uri = line.Substring(5).Trim();
                var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
                // If no handler sets NewWindow, nothing opens, whereas WebView2 opens its own
                // popup window when the event is left unhandled.
                args.Completed = () => args.NewWindow?.Navigate(uri);
                NewWindowRequested?.Invoke(this, args);
                if (!args.Deferred)
                    args.Completed();
            }
            else if (line.StartsWith("navigate "))
            {
                Navigate(line.Substring(9).Trim());
            }
        }
    }
}
