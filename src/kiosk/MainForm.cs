/*
 * Hosts a web point-of-sale page in a full-window WebView2 and bridges it to local hardware. The
 * page posts JSON messages with a "type" field. The form accepts only messages from the configured
 * app origin, does the requested work and, for most types, posts back a "...-result" message that
 * echoes the requestId. That work covers listing printers and screens, printing receipts or
 * labels, sending price items to a scale, opening a second-screen page and writing to a
 * port-attached display. The start URL comes from config.json beside the executable or from a
 * prompt. One WebView2 environment, created at initialization, is shared by the main view, popups,
 * the customer display and the hidden receipt view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace KioskLauncher;
public class MainForm : Form
{
    private const string DefaultUrl = "https://pos.example/index.html";

    private readonly WebView2 _webView = new WebView2();
    /// <summary>
    /// Sits beside the executable, so the saved URL belongs to this install folder rather than to
    /// the Windows user.
    /// </summary>
    private readonly string _configPath;
    /// <summary>
    /// Current app URL. It is the navigation target, the origin that IsAppOrigin accepts messages
    /// from, and the base against which customer-display paths are resolved.
    /// </summary>
    private string _url;
    /// <summary>
    /// Assigned once in InitWebViewAsync. Every later WebView2 in this form reuses it, so all of
    /// them share the same profile folder.
    /// </summary>
    private CoreWebView2Environment _env;
    /// <summary>
    /// Popup windows that are still open; each one removes itself from this list when it closes.
    /// </summary>
    private readonly List<Form> _popups = new List<Form>();

    // Форма второго экрана (покупательский дисплей) и её WebView2.
    private Form _cdForm;
    /// <summary>
    /// Non-null only while a customer display form exists; its FormClosed handler resets both
    /// fields.
    /// </summary>
    private WebView2 _cdWeb;

    public MainForm()
    {
        _configPath = Path.Combine(AppContext.BaseDirectory, "config.json");

        // Явный заголовок окна
        Text = "Taktyk";
        // If icon extraction fails, the form keeps the default icon instead of failing to start.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        WindowState = FormWindowState.Maximized;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1024, 700);

        _webView.Dock = DockStyle.Fill;
        Controls.Add(_webView);

        KeyPreview = true;
        KeyDown += MainForm_KeyDown;
        Load += MainForm_Load;
        // Closing the main form also closes the customer display, which is shown without a taskbar
        // entry, and shuts down the display ports.
        FormClosed += (s, e) => {
            try { _cdForm?.Close(); } catch { }
            Vfd.CloseAll();
        };
    }

    /// <summary>
    /// Runs after the form exists because the URL prompt is shown modally over it. If no URL comes
    /// from config or prompt, the app closes before any browser is created.
    /// </summary>
    private async void MainForm_Load(object sender, EventArgs e)
    {
        _url = LoadOrAskUrl();
        if (string.IsNullOrWhiteSpace(_url))
        {
            Close();
            return;
        }

        await InitWebViewAsync();
    }

    /// <summary>
    /// Creates the shared environment first, then wires the event handlers. This order guarantees
    /// _env is set before any popup, display or print request can arrive.
    /// </summary>
    private async Task InitWebViewAsync()
    {
        // Собственный профиль в папке приложения
        var userData = Path.Combine(AppContext.BaseDirectory, "WebView2Profile");

        // Отключаем предпросмотр печати браузера.
        var envOptions = new CoreWebView2EnvironmentOptions(additionalBrowserArguments: "--disable-print-preview");
        // Passing null as the browser folder lets WebView2 pick its installed runtime; the profile
        // lives in the app folder, so cookies and storage persist between runs.
        _env = await CoreWebView2Environment.CreateAsync(null, userData, envOptions);

        await _webView.EnsureCoreWebView2Async(_env);

        _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
        _webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
        _webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;

        _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        // Browser keys such as reload stay active even though the context menu is hidden.
        _webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;

        _webView.CoreWebView2.NewWindowRequested += WebView_NewWindowRequested;
        _webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
        _webView.CoreWebView2.Navigate(_url);
    }

    /// <summary>
    /// The deferral makes WebView2 wait for the async popup setup. NewWindow is assigned after the
    /// await, and deferral.Complete in finally releases the request even if setup throws.
    /// </summary>
    private async void WebView_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        var deferral = e.GetDeferral();

        try
        {
            var popupForm = new Form
            {
                Text = "Taktyk",
                Width = 900,
                Height = 700,
                StartPosition = FormStartPosition.CenterParent
            };

            var popupWebView = new WebView2 { Dock = DockStyle.Fill };
            popupForm.Controls.Add(popupWebView);

            // Uses the same environment as the opener; a popup bound to a different environment
            // could not be handed over as NewWindow.
            await popupWebView.EnsureCoreWebView2Async(_env);

            popupWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            popupWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;

            // Further window requests from inside a popup load in that same popup instead of
            // opening more windows.
            popupWebView.CoreWebView2.NewWindowRequested += (s2, e2) =>
            {
                e2.Handled = true;
                popupWebView.CoreWebView2.Navigate(e2.Uri);
            };

            e.NewWindow = popupWebView.CoreWebView2;
            e.Handled = true;

            _popups.Add(popupForm);
            popupForm.FormClosed += (s2, e2) =>
            {
                _popups.Remove(popupForm);
                popupWebView.Dispose();
            };

            // Owned by the main form, so popups stay above it and close with it.
            popupForm.Show(this);
        }
        finally
        {
            deferral.Complete();
        }
    }


    /// <summary>
    /// Dispatches page messages by "type". It is async void, so each awaited branch finishes on the
    /// UI thread and posts its own result. Messages whose type is missing or unknown are ignored
    /// without any reply.
    /// </summary>
    private async void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string json;

        try
        {
            // Messages from any page outside the app's scheme and host, for example a site opened
            // in a popup, are dropped silently.
            if (!IsAppOrigin(e.Source))
                return;
            json = e.WebMessageAsJson;
        }
        catch
        {
            return;
        }

        JsonElement doc;

        try
        {
            using var parsed = JsonDocument.Parse(json);
            // Clone copies the root out of the JsonDocument; without it, reading doc after the
            // using block disposes the document would throw ObjectDisposedException.
            doc = parsed.RootElement.Clone();
        }
        catch
        {
            return;
        }

        var type = doc.TryGetProperty("type", out var typeElement)
            ? typeElement.GetString()
            : null;

        // Обнаружение установленных принтеров для выбора в UI
        if (type == "list-printers")
        {
            var requestId = doc.TryGetProperty("requestId", out var rid)
                ? rid.GetString()
                : null;

            try
            {
                var list = new List<string>();
                foreach (string p in PrinterSettings.InstalledPrinters)
                    list.Add(p);

                string def = "";
                // If the default printer cannot be read, defaultPrinter is sent as an empty string
                // while the list is still returned.
                try { def = new PrinterSettings().PrinterName ?? ""; } catch { }

                _webView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
                {
                    type = "list-printers-result",
                    requestId,
                    ok = true,
                    printers = list,
                    defaultPrinter = def
                }));
            }
            catch (Exception ex)
            {
                PostPrintResult(requestId, "list-printers-result", false, ex.Message);
            }

            return;
        }

        // Тихая печать HTML-чека через скрытый WebView2
        if (type == "print-receipt")
        {
            // Sends no reply message; the printing outcome is not reported back to the page, and
            // an empty or missing html does nothing.
            if (doc.TryGetProperty("html", out var htmlElement)
                && !string.IsNullOrEmpty(htmlElement.GetString()))
            {
                var printerName = doc.TryGetProperty("printerName", out var pn)
                    ? pn.GetString()
                    : null;
                await PrintReceiptSilently(htmlElement.GetString(), printerName);
            }
            return;
        }

        // Прямая отправка растра в командном режиме этикеточного принтера.
        if (type == "print-label-raw")
        {
            var requestId = doc.TryGetProperty("requestId", out var rid)
                ? rid.GetString()
                : null;

            try
            {
                // Missing numeric fields fall back to defaults: sizes 0, gap 2 mm, density 8,
                // speed 4. A field that exists but is not a number makes GetDouble or GetInt32
                // throw, which is reported as ok=false.
                double widthMm = doc.TryGetProperty("widthMm", out var w) ? w.GetDouble() : 0;
                double heightMm = doc.TryGetProperty("heightMm", out var h) ? h.GetDouble() : 0;
                int widthPx = doc.TryGetProperty("widthPx", out var wp) ? wp.GetInt32() : 0;
                int heightPx = doc.TryGetProperty("heightPx", out var hp) ? hp.GetInt32() : 0;
                string base64 = doc.TryGetProperty("base64", out var b64) ? b64.GetString() : null;
                double gapMm = doc.TryGetProperty("gapMm", out var gm) ? gm.GetDouble() : 2.0;
                int density = doc.TryGetProperty("density", out var den) ? den.GetInt32() : 8;
                int speed = doc.TryGetProperty("speed", out var spd) ? spd.GetInt32() : 4;
                string lblPrinter = doc.TryGetProperty("printerName", out var pnl) ? pnl.GetString() : null;

                // The raw spooler write runs on a pool thread so the UI thread is not blocked; the
                // await returns here to post the result.
                var lblResult = await Task.Run(() => PrintLabelRaw(
                    widthMm, heightMm, widthPx, heightPx, base64, gapMm, density, speed, lblPrinter));

                PostPrintResult(requestId, "print-label-raw-result", lblResult.ok, lblResult.error);
            }
            catch (Exception ex)
            {
                PostPrintResult(requestId, "print-label-raw-result", false, ex.Message);
            }

            return;
        }

        // Печать множества PNG-картинок (каждая = одна страница).
        // Если printerName не задан — системный диалог.
        if (type == "print-label-image")
        {
            var requestId = doc.TryGetProperty("requestId", out var rid)
                ? rid.GetString()
                : null;

            try
            {
                double widthMm = doc.TryGetProperty("widthMm", out var w) ? w.GetDouble() : 0;
                double heightMm = doc.TryGetProperty("heightMm", out var h) ? h.GetDouble() : 0;
                var images = new List<string>();
                if (doc.TryGetProperty("images", out var imgs)
                    && imgs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var img in imgs.EnumerateArray())
                    {
                        var s = img.GetString();
                        if (!string.IsNullOrEmpty(s)) images.Add(s);
                    }
                }
                string imgPrinter = doc.TryGetProperty("printerName", out var pnm) ? pnm.GetString() : null;

                // Called synchronously on the UI thread, because it may open a PrintDialog owned
                // by this form.
                var result = PrintLabelImages(widthMm, heightMm, images, imgPrinter);
                PostPrintResult(requestId, "print-label-image-result", result.ok, result.error);
            }
            catch (Exception ex)
            {
                PostPrintResult(requestId, "print-label-image-result", false, ex.Message);
            }

            return;
        }

        // Загрузка ценников в весы.
        // items: [{ goodId, name?, price (руб) }], startPlu: номер первого PLU.
        if (type == "scale-send-plu")
        {
            var requestId = doc.TryGetProperty("requestId", out var rid)
                ? rid.GetString()
                : null;

            try
            {
                var ip = doc.TryGetProperty("ip", out var ipEl) ? ipEl.GetString() : null;
                // Port and startPlu fall back to 5001 and 1 unless the field is a JSON number, so
                // a string "5002" still yields 5001.
                var port = doc.TryGetProperty("port", out var portEl) && portEl.ValueKind == JsonValueKind.Number
                    ? portEl.GetInt32() : 5001;
                var startPlu = doc.TryGetProperty("startPlu", out var sp) && sp.ValueKind == JsonValueKind.Number
                    ? sp.GetInt32() : 1;
                var items = new List<PluItem>();
                if (doc.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in arr.EnumerateArray())
                    {
                        items.Add(new PluItem
                        {
                            GoodId = it.GetProperty("goodId").GetInt64(),
                            Name = it.TryGetProperty("name", out var n) ? n.GetString() : "",
                            Price = it.TryGetProperty("price", out var p) && p.ValueKind == JsonValueKind.Number
                                ? p.GetDouble() : 0.0
                        });
                    }
                }

                var pluResult = await ScalePlu.SendAsync(ip, port, items, startPlu);

                // ok=true means the send call returned. Per-item outcomes are in succeeded (goodId
                // with the assigned plu) and failed (goodId only), plus the stoppedEarly flag.
                var msg = JsonSerializer.Serialize(new
                {
                    type = "scale-send-plu-result",
                    requestId,
                    ok = true,
                    succeeded = pluResult.Succeeded.ConvertAll(x => new { x.goodId, x.plu }),
                    failed = pluResult.Failed.ConvertAll(id => new { goodId = id }),
                    stoppedEarly = pluResult.StoppedEarly
                });
                _webView.CoreWebView2?.PostWebMessageAsJson(msg);
            }
            catch (Exception ex)
            {
                PostPrintResult(requestId, "scale-send-plu-result", false, ex.Message);
            }

            return;
        }

        // ===== Покупательский дисплей (второй экран) =====
        if (type == "screens-list")
        {
            var requestId = doc.TryGetProperty("requestId", out var rid) ? rid.GetString() : null;
            var arr = new List<object>();
            var screens = Screen.AllScreens;
            // The index reported here is the position in Screen.AllScreens, the same index that
            // customer-display-open accepts as screenIndex.
            for (int i = 0; i < screens.Length; i++)
            {
                arr.Add(new { index = i, primary = screens[i].Primary, width = screens[i].Bounds.Width, height = screens[i].Bounds.Height });
            }
            PostJson(new { type = "screens-list-result", requestId, ok = true, screens = arr });
            return;
        }

        if (type == "customer-display-open")
        {
            var requestId = doc.TryGetProperty("requestId", out var rid) ? rid.GetString() : null;
            // -1, also used when screenIndex is not a number, means pick the first non-primary
            // screen.
            var screenIndex = doc.TryGetProperty("screenIndex", out var sidx) && sidx.ValueKind == JsonValueKind.Number ? sidx.GetInt32() : -1;
            var path = doc.TryGetProperty("path", out var p) ? p.GetString() : "/pages/customer-display.html";
            var r = await OpenCustomerDisplayAsync(screenIndex, path);
            PostJson(new { type = "customer-display-open-result", requestId, ok = r.ok, error = r.error });
            return;
        }

        if (type == "customer-display-close")
        {
            var requestId = doc.TryGetProperty("requestId", out var rid) ? rid.GetString() : null;
            // Closing runs the display form's FormClosed handler, which disposes its WebView2 and
            // clears _cdForm; the reply is ok=true even when no display was open.
            try { _cdForm?.Close(); } catch { }
            PostJson(new { type = "customer-display-close-result", requestId, ok = true });
            return;
        }

        // ===== VFD покупательский дисплей (порт / USB-COM) =====
        if (type == "vfd-write")
        {
            var requestId = doc.TryGetProperty("requestId", out var rid) ? rid.GetString() : null;
            var port = doc.TryGetProperty("port", out var p) ? p.GetString() : null;
            // Defaults: baud 9600, 20 columns, both lines empty. The work runs on a pool thread
            // because it does serial I/O.
            var baud = doc.TryGetProperty("baud", out var bd) && bd.ValueKind == JsonValueKind.Number ? bd.GetInt32() : 9600;
            var protocol = doc.TryGetProperty("protocol", out var pr) ? pr.GetString() : "cd5220";
            var encoding = doc.TryGetProperty("encoding", out var en) ? en.GetString() : "translit";
            var cols = doc.TryGetProperty("cols", out var cl) && cl.ValueKind == JsonValueKind.Number ? cl.GetInt32() : 20;
            var l1 = doc.TryGetProperty("line1", out var a) ? a.GetString() : "";
            var l2 = doc.TryGetProperty("line2", out var b) ? b.GetString() : "";
            var res = await Task.Run(() => Vfd.Write(port, baud, protocol, encoding, cols, l1, l2));
            // A reply is posted only when the page supplied a requestId, so fire-and-forget writes
            // produce no traffic back.
            if (requestId != null)
                PostJson(new { type = "vfd-write-result", requestId, ok = res.ok, error = res.msg });
            return;
        }
    }

    private bool IsAppOrigin(string source)
    {
        if (!Uri.TryCreate(_url, UriKind.Absolute, out var app)
            || !Uri.TryCreate(source, UriKind.Absolute, out var src))
            return false;

        return Uri.Compare(app, src, UriComponents.SchemeAndServer,
            UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Serializes an anonymous object and posts it; failures are ignored, for example when the view
    /// has not been created yet.
    /// </summary>
    private void PostJson(object payload)
    {
        try
        {
            _webView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
        }
        catch { }
    }

    /// <summary>
    /// Returns (ok, error) instead of throwing, so the caller can forward the message to the page
    /// unchanged.
    /// </summary>
    private async Task<(bool ok, string error)> OpenCustomerDisplayAsync(int screenIndex, string path)
    {
        try
        {
            var screens = Screen.AllScreens;
            Screen target;
            // An out-of-range index is not an error; it falls back to the first non-primary
            // screen, and fails only on a single-monitor setup.
            if (screenIndex >= 0 && screenIndex < screens.Length)
                target = screens[screenIndex];
            else
            {
                var sec = System.Linq.Enumerable.FirstOrDefault(screens, sc => !sc.Primary);
                if (sec == null)
                    return (false, "Второй экран не найден. Подключите монитор и включите режим «Расширить» (Win+P).");
                target = sec;
            }

            // If a display is already open, it is only moved to the target screen; the path is not
            // reloaded.
            if (_cdForm != null && !_cdForm.IsDisposed)
            {
                _cdForm.Bounds = target.Bounds;
                return (true, null);
            }

            var baseUri = new Uri(_url);
            // The path is resolved against the app URL. A leading "/" keeps the scheme and host
            // but replaces the whole base path, so "/pages/customer-display.html" loads from the
            // app's server root.
            var url = new Uri(baseUri, string.IsNullOrEmpty(path) ? "/pages/customer-display.html" : path).ToString();

            var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Bounds = target.Bounds,
                ShowInTaskbar = false,
                BackColor = Color.Black
            };
            var web = new WebView2 { Dock = DockStyle.Fill };
            form.Controls.Add(web);
            // Stored before Show and before the await, so a second open request during
            // initialization moves this form instead of creating another.
            _cdForm = form;
            _cdWeb = web;
            form.FormClosed += (s, e) => {
                try { web.Dispose(); } catch { }
                // Clears the fields only if they still point to this form, so a newer display is
                // not forgotten when an older one closes.
                if (ReferenceEquals(_cdForm, form)) { _cdForm = null; _cdWeb = null; }
            };
            form.Show(this);
            // Bounds are reapplied after Show so the borderless form ends up covering the target
            // screen.
            form.Bounds = target.Bounds;

            await web.EnsureCoreWebView2Async(_env);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            web.CoreWebView2.Navigate(url);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private void PostPrintResult(string requestId, string resultType, bool ok, string error)
    {
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                type = resultType,
                requestId,
                ok,
                error
            });
            _webView.CoreWebView2?.PostWebMessageAsJson(payload);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Decodes every image before printing, so one bad base64 string fails the whole job without
    /// printing anything. Each image becomes one page.
    /// </summary>
    private (bool ok, string error) PrintLabelImages(
        double widthMm, double heightMm, List<string> base64Images, string printerName = null)
    {
        if (base64Images == null || base64Images.Count == 0)
            return (false, "Нет картинок для печати");

        var bitmaps = new List<Bitmap>();
        try
        {
            foreach (var b64 in base64Images)
            {
                byte[] png;
                try { png = Convert.FromBase64String(b64); }
                catch (Exception ex) { return (false, "Некорректный base64: " + ex.Message); }
                using (var ms = new MemoryStream(png))
                using (var src = new Bitmap(ms))
                    bitmaps.Add(new Bitmap(src));
            }

            int pageIndex = 0;
            var doc = new PrintDocument();
            doc.DocumentName = "Taktyk — этикетки";

            // A named printer is used silently and must exist; with no name, the user picks one in
            // a dialog. Pages, selection and print-to-file are turned off there, so the whole set
            // always prints.
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                try { doc.PrinterSettings.PrinterName = printerName; } catch (NullReferenceException) { } // Mono: так отвечает на неизвестное имя
                if (!doc.PrinterSettings.IsValid)
                    return (false, "Принтер «" + printerName + "» не найден в Windows");
            }
            else
            {
                using (var dlg = new PrintDialog())
                {
                    dlg.Document = doc;
                    dlg.AllowSomePages = false;
                    dlg.AllowSelection = false;
                    dlg.AllowPrintToFile = false;
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                        return (false, "Печать отменена пользователем");
                }
            }

            // Attached only after printer selection, so a cancelled dialog or an invalid printer
            // never starts a job.
            doc.PrintPage += (s, e) =>
            {
                var bmp = bitmaps[pageIndex];
                // Drawn in pixel units at the image's own size, so one image pixel maps to one
                // device pixel with no scaling or smoothing. For example, a 400x240 image fills
                // 400x240 printer dots.
                e.Graphics.PageUnit = GraphicsUnit.Pixel;
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                e.Graphics.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                pageIndex++;
                // pageIndex advances once per printed page: with 3 images the handler runs three
                // times, and HasMorePages is false after the third.
                e.HasMorePages = pageIndex < bitmaps.Count;
            };

            try { doc.Print(); }
            catch (Exception ex) { return (false, ex.Message); }

            return (true, null);
        }
        finally
        {
            // Runs on every exit path, including early returns, so decoded bitmaps are always
            // released.
            foreach (var bmp in bitmaps)
            {
                bmp.Dispose();
            }
        }
    }

    /// <summary>
    /// Builds one command job: a text header, the raw bitmap bytes appended unchanged, then a print
    /// command. All of it goes to the spooler as raw bytes.
    /// </summary>
    private (bool ok, string error) PrintLabelRaw(
        double widthMm, double heightMm, int widthPx, int heightPx,
        string base64Bitmap, double gapMm = 2, int density = 8, int speed = 4,
        string printerName = null)
    {
        if (string.IsNullOrEmpty(base64Bitmap))
            return (false, "Нет данных растра");

        byte[] rasterBytes;
        try
        {
            rasterBytes = Convert.FromBase64String(base64Bitmap);
        }
        catch (Exception ex)
        {
            return (false, "Некорректный base64: " + ex.Message);
        }

        // Each raster row takes whole bytes at one bit per pixel. For example, widthPx 384 gives
        // 48 bytes and widthPx 385 gives 49.
        int bytesPerRow = (widthPx + 7) / 8;

        // Invariant culture keeps a dot as the decimal mark, for example 58.5 instead of 58,5. Gap
        // is clamped to at least 0, density to 0..15 (20 becomes 15), and speed to 1..10 (0
        // becomes 1).
        string header =
            $"SIZE {widthMm.ToString(System.Globalization.CultureInfo.InvariantCulture)} mm, " +
              $"{heightMm.ToString(System.Globalization.CultureInfo.InvariantCulture)} mm\r\n" +
            $"GAP {Math.Max(0, gapMm).ToString(System.Globalization.CultureInfo.InvariantCulture)} mm, 0 mm\r\n" +
            $"DENSITY {Math.Min(15, Math.Max(0, density))}\r\n" +
            $"SPEED {Math.Min(10, Math.Max(1, speed))}\r\n";

        var headerBytes = System.Text.Encoding.ASCII.GetBytes(
            header + "CLS\r\n" +
            $"BITMAP 0,0,{bytesPerRow},{heightPx},0,");

        var footerBytes = System.Text.Encoding.ASCII.GetBytes("\r\nPRINT 1\r\n");

        var buffer = new byte[headerBytes.Length + rasterBytes.Length + footerBytes.Length];
        Buffer.BlockCopy(headerBytes, 0, buffer, 0, headerBytes.Length);
        Buffer.BlockCopy(rasterBytes, 0, buffer, headerBytes.Length, rasterBytes.Length);
        Buffer.BlockCopy(footerBytes, 0, buffer, headerBytes.Length + rasterBytes.Length, footerBytes.Length);

        // Пустое / отсутствующее имя → принтер по умолчанию.
        if (string.IsNullOrWhiteSpace(printerName))
            printerName = RawPrinterHelper.GetDefaultPrinterName();

        return RawPrinterHelper.SendBytesToPrinter(printerName, buffer);
    }

    /// <summary>
    /// Renders the receipt in a throwaway WebView2 on the shared environment and prints it without
    /// a dialog. The form and control are always torn down afterwards.
    /// </summary>
    private async Task PrintReceiptSilently(string html, string printerName = null)
    {
        Form hiddenForm = null;
        WebView2 hiddenWeb = null;

        try
        {
            // Невидимая форма за пределами экрана для WebView2
            hiddenForm = new Form
            {
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-3000, -3000),
                Size = new Size(10, 10),
                Opacity = 0
            };
            hiddenWeb = new WebView2 { Dock = DockStyle.Fill };
            hiddenForm.Controls.Add(hiddenWeb);
            // The form is shown but transparent and off-screen, so the control gets a live window
            // without anything appearing to the cashier.
            hiddenForm.Show();

            await hiddenWeb.EnsureCoreWebView2Async(_env);

            var navTcs = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> navHandler =
                (s, ev) => navTcs.TrySetResult(ev.IsSuccess);

            hiddenWeb.CoreWebView2.NavigationCompleted += navHandler;
            // The markup loads directly from the string, with no server round trip.
            hiddenWeb.CoreWebView2.NavigateToString(html);

            // Ждём загрузки разметки
            await navTcs.Task;
            // Unsubscribed so the one-shot completion source is no longer referenced by the view.
            hiddenWeb.CoreWebView2.NavigationCompleted -= navHandler;

            // Печатаем молча в указанный принтер. Если не задан — системный.
            var settings = hiddenWeb.CoreWebView2.Environment.CreatePrintSettings();
            if (!string.IsNullOrWhiteSpace(printerName))
                settings.PrinterName = printerName;

            // The print result is discarded, consistent with receipt printing reporting nothing to
            // the page.
            _ = await hiddenWeb.CoreWebView2.PrintAsync(settings);
        }
        catch
        {
            // не критичная ошибка — касса продолжит работать
        }
        finally
        {
            try { hiddenForm?.Close(); } catch { }
            hiddenWeb?.Dispose();
        }
    }

    private void MainForm_KeyDown(object sender, KeyEventArgs e)
    {
        // F5 reloads only once the browser is initialized; before that the key passes through
        // unhandled.
        if (e.KeyCode == Keys.F5 && _webView.CoreWebView2 != null)
        {
            _webView.CoreWebView2.Reload();
            e.Handled = true;
            return;
        }

        if (e.Control && e.Shift && e.KeyCode == Keys.U)
        {
            ChangeUrl();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Prefills the prompt with the current URL. After OK, the new URL is saved, opened, and
    /// becomes the only origin whose messages are accepted.
    /// </summary>
    private void ChangeUrl()
    {
        using (var dlg = new UrlPromptForm(_url ?? DefaultUrl))
        {
            if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.Url))
            {
                _url = dlg.Url;
                SaveConfig(_url);
                _webView.CoreWebView2?.Navigate(_url);
            }
        }
    }

    /// <summary>
    /// A config with unreadable JSON or an empty Url is treated as absent and the prompt is shown.
    /// Cancelling the prompt returns null, which makes Load close the app.
    /// </summary>
    private string LoadOrAskUrl()
    {
        if (File.Exists(_configPath))
        {
            try
            {
                var json = File.ReadAllText(_configPath);
                var cfg = JsonSerializer.Deserialize<KioskConfig>(json);

                if (!string.IsNullOrWhiteSpace(cfg?.Url))
                    return cfg.Url;
            }
            catch
            {
                // ignore
            }
        }

        using (var dlg = new UrlPromptForm(DefaultUrl))
        {
            if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.Url))
            {
                SaveConfig(dlg.Url);
                return dlg.Url;
            }
        }

        return null;
    }

    /// <summary>
    /// Write failures are ignored. The URL still works for this session, but the prompt appears
    /// again on the next start.
    /// </summary>
    private void SaveConfig(string url)
    {
        try
        {
            var cfg = new KioskConfig
            {
                Url = url
            };

            File.WriteAllText(_configPath, JsonSerializer.Serialize(cfg));
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Serialized as {"Url":"..."}. Default System.Text.Json matching is case-sensitive, so the
    /// file must keep the key spelled "Url".
    /// </summary>
    private class KioskConfig
    {
        public string Url { get; set; }
    }
}
