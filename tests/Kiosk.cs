/*
 * Runs the built launcher as a child process. Each Kiosk copies the program into a fresh temp
 * folder, starts Xvfb, then starts mono on that display and queues every line the program writes
 * to stdout. Tests write page lines to stdin with Send and wait for output lines with Expect, each
 * wait bounded by Wait. xdotool and xwininfo act on the same display. The assembly attribute makes
 * all tests run one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KioskLauncher.Tests
{
    // Собранная программа, запущенная как у пользователей: mono KioskLauncher.exe под своим Xvfb, в своей папке.
    // Сторона страницы — стандартный ввод и вывод заглушки WebView2.
    public sealed class Kiosk : IDisposable
    {
        public const string App = "https://pos.example/app/";
        /// <summary>
        /// Two Xvfb screens, 1280x800 and 800x480, joined by Xinerama.
        /// </summary>
        public const string TwoScreens = "-screen 0 1280x800x24 -screen 1 800x480x24 +xinerama";
        /// <summary>
        /// Read from assembly metadata and joined directly to file names such as printers.sh, so it
        /// has to end with a path separator.
        /// </summary>
        public static readonly string Stubs = Metadata("StubsDir");
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

        private readonly Process _xvfb;
        private readonly Process _mono;
        /// <summary>
        /// Filled by the output handler and drained by Expect.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        /// <summary>
        /// Created with the instance, before the constructor body copies files into it.
        /// </summary>
        public readonly string Dir = NewDir();

        public Kiosk(string url, string screens = TwoScreens)
        {
            // Только сама программа: без config.json и журнала ошибок прежних запусков.
            foreach (var file in Directory.GetFiles(Metadata("KioskDir")).Where(f => new[] { ".exe", ".dll", ".config", ".so" }.Contains(Path.GetExtension(f))))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            // A null url writes no config.json, which the start tests use to reach the first-start
            // address prompt.
            if (url != null)
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new { Url = url }));
            // -displayfd 1 makes Xvfb print its display number on stdout once ready, so ReadLine
            // blocks until the X server can accept mono.
            _xvfb = Start("Xvfb", "-displayfd 1 " + screens);
            Display = ":" + _xvfb.StandardOutput.ReadLine();
            _mono = Start("mono", "KioskLauncher.exe", Dir,
                "DISPLAY", Display, "LANG", "C.UTF-8", "LD_PRELOAD", Path.Combine(Dir, "libmodemlines.so"));
            // Subscribed before BeginOutputReadLine so no early line is lost; null Data marks the
            // end of output.
            _mono.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _mono.BeginOutputReadLine();
        }

        // Программа с сохранённым адресом App, открывшая его.
        public static Kiosk Started(string screens = TwoScreens)
        {
            var kiosk = new Kiosk(App, screens);
            kiosk.ExpectNavigate(App);
            return kiosk;
        }

        public string Display { get; }
        public string ConfigPath => Path.Combine(Dir, "config.json");

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "kiosk-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// env holds name, value pairs; an odd count throws on the missing value.
        /// </summary>
        public static Process Start(string file, string args, string dir = null, params string[] env)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = dir ?? Path.GetTempPath()
            };
            for (int i = 0; i < env.Length; i += 2)
                psi.EnvironmentVariables[env[i]] = env[i + 1];
            return Process.Start(psi);
        }

        // Строка страницы: сообщение `{...}`, `open <url>` или `navigate <url>`.
        public void Send(string line)
        {
            // Writes UTF-8 bytes straight to the base stream, so Cyrillic text reaches the program
            // as UTF-8 whatever encoding the stdin writer has.
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            _mono.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            _mono.StandardInput.BaseStream.Flush();
        }

        /// <summary>
        /// Lines that don't match are consumed and kept only for the failure message, so a later
        /// Expect cannot see them. One deadline covers the whole search and is clamped to zero once
        /// passed.
        /// </summary>
        public string Expect(Func<string, bool> match)
        {
            var until = DateTime.UtcNow + Wait;
            var seen = new StringBuilder();
            while (_lines.TryTake(out var line, TimeSpan.FromTicks(Math.Max(0, (until - DateTime.UtcNow).Ticks))))
            {
                if (match(line))
                    return line;
                seen.AppendLine(line);
            }
            throw new Xunit.Sdk.XunitException("Нет ожидаемой строки; программа вывела:\n" + seen);
        }

        public void ExpectNavigate(string url)
        {
            Expect(line => line == "navigate " + url);
        }

        // Следующее сообщение, которое программа отправила странице.
        public JsonElement NextMessage()
        {
            // Skips non-JSON lines, such as navigate, until a line that begins with {.
            return JsonDocument.Parse(Expect(line => line.StartsWith("{"))).RootElement;
        }

        public JsonElement Ask(string json)
        {
            Send(json);
            return NextMessage();
        }

        // Клавиши и ввод текста в окно с заголовком по шаблону, через xdotool.
        public void Xdotool(string windowName, string command)
        {
            // --sync makes xdotool wait for a window whose name matches the pattern, and for
            // focus, before running the command. xdotool is killed after Wait.
            var xdotool = Start("xdotool", $"search --sync --name \"{windowName}\" windowfocus --sync {command}", null, "DISPLAY", Display);
            bool found = xdotool.WaitForExit((int)Wait.TotalMilliseconds);
            if (!found) xdotool.Kill();
            Assert.True(found, "xdotool не нашёл окно " + windowName);
        }

        // Ctrl+Shift+U и новый адрес в окне запроса.
        public void ChangeAddress(string url)
        {
            Xdotool("^Taktyk$", "key ctrl+shift+u");
            Xdotool("Renvitro$", "type " + url);
            Xdotool("Renvitro$", "key Return");
        }

        // Дерево окон дисплея с их размерами и положением.
        public string Windows()
        {
            // ReadToEnd returns once xwininfo exits after printing the tree.
            return Start("xwininfo", "-root -tree", null, "DISPLAY", Display).StandardOutput.ReadToEnd();
        }

        public int Exit()
        {
            Assert.True(_mono.WaitForExit((int)Wait.TotalMilliseconds), "программа не завершилась");
            return _mono.ExitCode;
        }

        public void Dispose()
        {
            // Errors are swallowed so Dispose never throws; mono is killed before its X server.
            foreach (var process in new[] { _mono, _xvfb })
            {
                try { if (!process.HasExited) process.Kill(); } catch { }
            }
            try { Directory.Delete(Dir, true); } catch { }
        }

        private static string Metadata(string key)
        {
            // First throws if the assembly has no metadata with this key.
            return typeof(Kiosk).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }
    }
}
