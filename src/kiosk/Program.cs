using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace KioskLauncher
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Ловим необработанные ошибки, чтобы приложение не «вылетало» молча
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => ShowFatal(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ShowFatal(e.ExceptionObject as Exception);

            try
            {
#if NETCOREAPP
                Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (!EnsureWebView2()) return;
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                ShowFatal(ex);
            }
        }

        // --- WebView2 Runtime ---------------------------------------------------
        private const string WebView2BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        private static bool WebView2Installed()
        {
            try
            {
                // null = системная (Evergreen) среда.
                return !string.IsNullOrEmpty(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
            }
            catch
            {
                return false;
            }
        }

        // Гарантирует наличие среды выполнения WebView2. Если её нет — тихо ставит (в т.ч. на новых ПК),
        // скачивая официальный Evergreen-установщик с сайта Microsoft (~1–2 мин). true — готово.
        private static bool EnsureWebView2()
        {
            if (WebView2Installed())
            {
                return true;
            }

            string setup = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            string err = null;

            var wait = new Form { Text = "Renvitro", Width = 420, Height = 120, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ControlBox = false };
            wait.Controls.Add(new Label { Text = "Первый запуск: устанавливается компонент Microsoft WebView2.\nПодождите, это займёт около минуты…", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });

            using (wait)
            {
                wait.Shown += async (s, e) =>
                {
                    try
                    {
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            try
                            {
                                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                                {
                                    byte[] data = http.GetByteArrayAsync(WebView2BootstrapperUrl).GetAwaiter().GetResult();
                                    File.WriteAllBytes(setup, data);
                                }
                                // /silent /install — без окон установщика; ждём до 5 минут.
                                var proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = setup, Arguments = "/silent /install", UseShellExecute = true });
                                if (proc != null)
                                {
                                    proc.WaitForExit(300000);
                                }
                            }
                            catch (Exception ex)
                            {
                                err = ex.Message;
                            }
                        });
                    }
                    finally
                    {
                        wait.Close();
                    }
                };
                wait.ShowDialog();
            }

            if (WebView2Installed())
            {
                return true;
            }

            MessageBox.Show(
                "Не удалось установить компонент Microsoft WebView2 автоматически" + (err != null ? " (" + err + ")" : "") + ".\n\n"
                + "Проверьте интернет и запустите Renvitro снова, либо установите\n"
                + "«WebView2 Runtime» (Evergreen Standalone Installer) с сайта Microsoft.",
                "Renvitro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        internal static void ShowFatal(Exception ex)
        {
            string text = ex == null ? "Неизвестная ошибка" : ex.ToString();

            string logPath = null;
            foreach (string dir in new[] { AppContext.BaseDirectory, Path.GetTempPath() })
            {
                try
                {
                    string p = Path.Combine(dir, "Renvitro-error.log");
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + text + Environment.NewLine + Environment.NewLine);
                    logPath = p;
                    break;
                }
                catch
                {
                }
            }

            bool needsWebView =
                text.IndexOf("WebView2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("0x80070002", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("FileNotFoundException", StringComparison.OrdinalIgnoreCase) >= 0;

            if (needsWebView)
            {
                try
                {
                    DialogResult r = MessageBox.Show(
                        "Для работы Renvitro нужен компонент Microsoft Edge WebView2 Runtime, а на этом компьютере его нет.\n\n" +
                        "Открыть страницу загрузки установщика?\n" +
                        "(После установки запустите Renvitro снова.)",
                        "Renvitro", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    if (r == DialogResult.Yes)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = WebView2BootstrapperUrl, UseShellExecute = true });
                    }
                }
                catch
                {
                }
                Environment.Exit(1);
                return;
            }

            try
            {
                MessageBox.Show(
                    "Renvitro не смог запуститься." + (logPath != null ? "\n\nПодробности записаны в файл:\n" + logPath : "") + "\n\n" + (ex == null ? "" : ex.Message),
                    "Renvitro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch
            {
            }
            Environment.Exit(1);
        }
    }

    // Печать на принтере через «сырой» режим спулера Windows, байты уходят как есть.
    // Так на принтер попадают ТОЛЬКО данные — никаких своих печатных форм/заголовков.
    internal static class RawPrinterHelper
    {
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private struct DOCINFOA
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] public string pDocName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] public string pOutputFile;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] public string pDataType;
        }

        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, ExactSpelling = true)]
        private static extern bool OpenPrinterA(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern bool StartDocPrinterA(IntPtr hPrinter, int level, [System.Runtime.InteropServices.In] ref DOCINFOA di);
        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);
        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);
        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);
        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);
        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "GetDefaultPrinter", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int size);

        public static string GetDefaultPrinterName()
        {
            int size = 256;
            var sb = new StringBuilder(size);
            if (!GetDefaultPrinter(sb, ref size)) return null;
            return sb.ToString();
        }

        // true = отправлено. При ошибке не бросает исключение — возвращает сообщение.
        public static (bool ok, string msg) SendBytesToPrinter(string printerName, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return (false, "Принтер по умолчанию не найден — задайте принтер в Windows");
            IntPtr h;
            if (!OpenPrinterA(printerName, out h, IntPtr.Zero)) return (false, "Не удалось открыть принтер «" + printerName + "» (код " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")");
            IntPtr unmanaged = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, unmanaged, bytes.Length);
                var di = new DOCINFOA { pDocName = "Renvitro — этикетка", pOutputFile = null, pDataType = "RAW" }; // RAW = «сырые» байты
                if (!StartDocPrinterA(h, 1, ref di)) return (false, "StartDocPrinter: код " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                try
                {
                    if (!StartPagePrinter(h)) return (false, "StartPagePrinter: код " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    try
                    {
                        int written;
                        if (!WritePrinter(h, unmanaged, bytes.Length, out written) || written != bytes.Length) return (false, "WritePrinter: код " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    }
                    finally
                    {
                        EndPagePrinter(h);
                    }
                }
                finally
                {
                    EndDocPrinter(h);
                }
                return (true, null);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanaged);
                ClosePrinter(h);
            }
        }
    }

    // Пакетная загрузка PLU в весы по UDP.
    public class PluItem
    {
        public long GoodId;
        public string Name;
        public double Price;
    }

    public class PluResult
    {
        public List<(long goodId, int plu)> Succeeded = new List<(long, int)>();
        public List<long> Failed = new List<long>();
        public bool StoppedEarly;
    }

    public static class ScalePlu
    {
        private static byte[] ToCp1251(string str)
        {
            if (str == null) str = "";
            var b = new byte[str.Length];
            for (int i = 0; i < str.Length; i++)
            {
                int c = str[i];
                if (c < 128) b[i] = (byte)c;
                else if (c == 0x0401) b[i] = 0xA8;
                else if (c == 0x0451) b[i] = 0xB8;
                else if (c >= 0x0410 && c <= 0x044F) b[i] = (byte)(c - 0x0410 + 0xC0);
                else b[i] = 0x3F;
            }
            return b;
        }

        private static byte[] ToBcd16(int n)
        {
            n = Math.Max(0, Math.Min(9999, n));
            int d3 = (n / 1000) % 10, d2 = (n / 100) % 10, d1 = (n / 10) % 10, d0 = n % 10;
            return new byte[] { (byte)((d3 << 4) | d2), (byte)((d1 << 4) | d0) };
        }

        // 64-байтная запись товара для UDP-пакета весов.
        private static byte[] EncodePluRecord(int id, string name, double price)
        {
            var rec = new byte[64];
            for (int i = 0; i < 36; i++) rec[i] = 0x20;
            var nm = ToCp1251(name);
            Array.Copy(nm, 0, rec, 0, Math.Min(30, nm.Length));
            rec[30] = 0xFF;
            var idb = ToBcd16(id);
            rec[37] = idb[0]; rec[38] = idb[1];
            rec[41] = 40; rec[42] = 7;
            int priceCoins = Math.Max(0, Math.Min(9999, (int)Math.Round(price, MidpointRounding.AwayFromZero)));
            int hi = priceCoins / 100, lo = priceCoins % 100;
            rec[44] = (byte)(((hi / 10) << 4) | (hi % 10));
            rec[45] = (byte)(((lo / 10) << 4) | (lo % 10));
            rec[47] = 4;
            rec[62] = idb[0]; rec[63] = idb[1];
            return rec;
        }

        private static byte[] Checksum(byte[] data)
        {
            int sum = 0;
            foreach (var bb in data) sum = (sum + bb) & 0xFFFF;
            return new byte[] { (byte)(sum & 0xFF), (byte)((sum >> 8) & 0xFF) };
        }

        // Загружает товары PLU-номерами startPlu, startPlu+1, ... Бросает исключение, если IP не указан или неверен.
        public static async System.Threading.Tasks.Task<PluResult> SendAsync(string ip, int port, List<PluItem> items, int startPlu)
        {
            if (string.IsNullOrWhiteSpace(ip)) throw new Exception("Не указан IP весов");
            var result = new PluResult();
            int nextPlu = Math.Max(1, startPlu);
            int consecutiveFailures = 0;
            int batchIndex = 0;

            using (var udp = new System.Net.Sockets.UdpClient())
            {
                udp.Connect(System.Net.IPAddress.Parse(ip.Trim()), port > 0 ? port : 5001);
                // Один приём на все попытки: опоздавший ответ не должен достаться чужому ожиданию.
                System.Threading.Tasks.Task<System.Net.Sockets.UdpReceiveResult> recvTask = null;
                for (int i = 0; i < items.Count; i += 4)
                {
                    var batch = items.GetRange(i, Math.Min(4, items.Count - i));

                    var payload = new List<byte>();
                    if (batchIndex == 0) payload.AddRange(new byte[] { 0x0B, 0x00, 0x00 });
                    else payload.AddRange(new byte[] { 0x01, (byte)(batchIndex & 0xFF), 0x00 });

                    for (int k = 0; k < 4; k++)
                    {
                        if (k < batch.Count)
                            payload.AddRange(EncodePluRecord(nextPlu + k, batch[k].Name, batch[k].Price));
                        else
                            payload.AddRange(new byte[64]);
                    }

                    var pl = payload.ToArray();
                    var packet = new byte[pl.Length + 2];
                    Array.Copy(pl, packet, pl.Length);
                    var chk = Checksum(pl);
                    packet[pl.Length] = chk[0];
                    packet[pl.Length + 1] = chk[1];

                    bool acked = false;
                    // Ответ, пришедший до отправки пакета, относится к прежнему пакету.
                    if (recvTask != null && recvTask.IsCompleted) recvTask = null;
                    for (int attempt = 0; attempt <= 3 && !acked; attempt++)
                    {
                        await udp.SendAsync(packet, packet.Length);
                        if (recvTask == null) recvTask = udp.ReceiveAsync();
                        var completed = await System.Threading.Tasks.Task.WhenAny(recvTask, System.Threading.Tasks.Task.Delay(2500));
                        // Ошибка приёма (например, порт закрыт) — не подтверждение.
                        if (completed == recvTask) { acked = recvTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion; recvTask = null; }
                    }

                    if (acked)
                    {
                        foreach (var it in batch) { result.Succeeded.Add((it.GoodId, nextPlu)); nextPlu++; }
                        consecutiveFailures = 0;
                    }
                    else
                    {
                        foreach (var it in batch) { result.Failed.Add(it.GoodId); }
                        consecutiveFailures++;
                        if (consecutiveFailures >= 6)
                        {
                            result.StoppedEarly = true;
                            break;
                        }
                    }
                    batchIndex++;
                    await System.Threading.Tasks.Task.Delay(20);
                }
            }
            return result;
        }
    }

    public class UrlPromptForm : Form
    {
        public string Url { get { return _textBox.Text.Trim(); } }
        private readonly TextBox _textBox = new TextBox();
        public UrlPromptForm(string defaultUrl)
        {
            this.Text = "Настройка Renvitro";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new System.Drawing.Size(440, 130);
            var lbl = new Label { Text = "Введите адрес входа для этого магазина (даст поставщик Renvitro):", Location = new System.Drawing.Point(12, 12), Size = new System.Drawing.Size(416, 40) };
            _textBox.Location = new System.Drawing.Point(12, 55);
            _textBox.Size = new System.Drawing.Size(416, 24);
            _textBox.Text = defaultUrl;
            var btn = new Button { Text = "Продолжить", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(272, 90), Size = new System.Drawing.Size(156, 28) };
            this.Controls.Add(lbl);
            this.Controls.Add(_textBox);
            this.Controls.Add(btn);
            this.AcceptButton = btn;
        }
    }

    // VFD (дисплей покупателя)
    public static class Vfd
    {
        private static System.IO.Ports.SerialPort _port;
        private static string _key;
        private static readonly object _lock = new object();
        // Русские буквы → латиница (транслит).
        private static readonly string[] CyrLower = { "a", "b", "v", "g", "d", "e", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "h", "c", "ch", "sh", "sch", "", "y", "", "e", "yu", "ya" };

        static Vfd()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        private static string Translit(string s)
        {
            var sb = new StringBuilder();
            string src = s ?? "";
            for (int i = 0; i < src.Length; i++)
            {
                char ch = src[i];
                char lower = char.ToLowerInvariant(ch);
                if (lower >= 'а' && lower <= 'я')
                {
                    string latin = CyrLower[lower - 'а'];
                    sb.Append(char.IsUpper(ch) && latin.Length > 0 ? char.ToUpperInvariant(latin[0]) + latin.Substring(1) : latin);
                }
                else if (lower == 'ё')
                {
                    sb.Append(char.IsUpper(ch) ? "E" : "e");
                }
                else if (ch < 128)
                {
                    sb.Append(ch);
                }
                else
                {
                    sb.Append('?');
                }
            }
            return sb.ToString();
        }

        private static string Fit(string s, int cols, string encoding)
        {
            s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ');
            if (encoding == "translit") s = Translit(s);
            if (s.Length > cols) s = s.Substring(0, cols);
            return s.PadRight(cols);
        }

        // returns (ok, message)
        public static (bool ok, string msg) Write(string portName, int baud, string protocol, string encoding, int cols, string line1, string line2)
        {
            lock (_lock)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(portName)) return (false, "Не указан COM-порт");
                    if (cols < 8) cols = 20;
                    string key = portName + "|" + baud;
                    if (_port == null || _key != key || !_port.IsOpen)
                    {
                        try { _port?.Dispose(); } catch { }
                        _port = new System.IO.Ports.SerialPort(portName, baud, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                        _port.WriteTimeout = 1500;
                        _port.Open();
                        _key = key;
                    }

                    Encoding enc = encoding == "cp866" ? Encoding.GetEncoding(866) : (encoding == "cp1251" ? Encoding.GetEncoding(1251) : Encoding.ASCII);
                    byte[] b1 = enc.GetBytes(Fit(line1, cols, encoding));
                    byte[] b2 = enc.GetBytes(Fit(line2, cols, encoding));

                    using (var ms = new MemoryStream())
                    {
                        if (protocol == "plain")
                        {
                            ms.WriteByte(12); ms.Write(b1, 0, b1.Length);
                            ms.WriteByte(13); ms.WriteByte(10);
                            ms.Write(b2, 0, b2.Length);
                        }
                        else
                        {
                            ms.WriteByte(27); ms.WriteByte(0x51); ms.WriteByte(0x41); ms.Write(b1, 0, b1.Length); ms.WriteByte(13);
                            ms.WriteByte(27); ms.WriteByte(0x51); ms.WriteByte(0x42); ms.Write(b2, 0, b2.Length); ms.WriteByte(13);
                        }
                        var payload = ms.ToArray();
                        _port.Write(payload, 0, payload.Length);
                    }
                    return (true, null);
                }
                catch (Exception ex)
                {
                    try { _port?.Dispose(); } catch { }
                    _port = null;
                    return (false, ex.Message);
                }
            }
        }

        public static void CloseAll()
        {
            lock (_lock)
            {
                try { _port?.Dispose(); } catch { }
                _port = null;
            }
        }
    }
}
