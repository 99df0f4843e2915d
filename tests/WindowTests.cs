/*
 * Window tests on the two-screen Xvfb. They cover screens-list, and the customer display window
 * that opens on the second screen, moves, closes, reopens, and is refused on a single screen. They
 * also cover popups from open, answers only for pages of the app's origin, and a fatal error that
 * is logged, shown and ends the program with code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace KioskLauncher.Tests
{
    public class WindowTests
    {
        [Fact]
        public void ScreensListGivesEveryScreen()
        {
            using var kiosk = Kiosk.Started();
            var answer = kiosk.Ask("{\"type\":\"screens-list\",\"requestId\":\"l1\"}");
            Assert.Equal("l1", answer.GetProperty("requestId").GetString());
            // Screen 0 is primary at 1280x800 and screen 1 is 800x480, as set by Kiosk.TwoScreens.
            Assert.Equal(new[] { "0 True 1280x800", "1 False 800x480" }, answer.GetProperty("screens").EnumerateArray().Select(s =>
                $"{s.GetProperty("index")} {s.GetProperty("primary").GetBoolean()} {s.GetProperty("width")}x{s.GetProperty("height")}"));
        }

        [Fact]
        public void CustomerDisplayOpensOnSecondScreenOnceAndCloses()
        {
            using var kiosk = Kiosk.Started();
            kiosk.Send("{\"type\":\"customer-display-open\",\"requestId\":\"c1\"}");
            // The new window first loads the page, then the answer follows.
            kiosk.ExpectNavigate("https://pos.example/pages/customer-display.html");
            Assert.True(kiosk.NextMessage().GetProperty("ok").GetBoolean());
            // Xvfb ставит второй экран (800x480) тоже в начало координат.
            Assert.Contains("800x480+0+0", kiosk.Windows());

            // Второе открытие двигает то же окно: новой страницы нет, следующая строка — ответ.
            var answer = kiosk.Ask("{\"type\":\"customer-display-open\",\"requestId\":\"c2\",\"screenIndex\":0}");
            Assert.Equal("c2", answer.GetProperty("requestId").GetString());
            Assert.True(answer.GetProperty("ok").GetBoolean());
            // screenIndex 0 moves the window to the first screen.
            Assert.Contains("1280x800+0+0", kiosk.Windows());

            answer = kiosk.Ask("{\"type\":\"customer-display-close\",\"requestId\":\"c3\"}");
            Assert.True(answer.GetProperty("ok").GetBoolean());
            // After close, opening again loads the page anew.
            kiosk.Send("{\"type\":\"customer-display-open\",\"requestId\":\"c4\"}");
            kiosk.ExpectNavigate("https://pos.example/pages/customer-display.html");
        }

        [Fact]
        public void CustomerDisplayNeedsSecondScreen()
        {
            using var kiosk = Kiosk.Started("-screen 0 1280x800x24");
            var answer = kiosk.Ask("{\"type\":\"customer-display-open\",\"requestId\":\"c1\"}");
            Assert.False(answer.GetProperty("ok").GetBoolean());
            Assert.StartsWith("Второй экран не найден", answer.GetProperty("error").GetString());
        }

        [Fact]
        public void WindowOpenShowsPopup()
        {
            using var kiosk = Kiosk.Started();
            kiosk.Send("open https://pos.example/popup.html");
            kiosk.ExpectNavigate("https://pos.example/popup.html");
        }

        [Fact]
        public void OnlyAppOriginIsAnswered()
        {
            using var kiosk = Kiosk.Started();
            // While the page is on another origin the request other gets no answer; if it did, the
            // next message would carry other instead of app.
            kiosk.Send("navigate https://other.example/app/");
            kiosk.Send("{\"type\":\"screens-list\",\"requestId\":\"other\"}");
            kiosk.Send("navigate https://pos.example/back/");
            var answer = kiosk.Ask("{\"type\":\"screens-list\",\"requestId\":\"app\"}");
            Assert.Equal("app", answer.GetProperty("requestId").GetString());
        }

        [Fact]
        public void FatalErrorIsLoggedShownAndEndsProgram()
        {
            using var kiosk = Kiosk.Started();
            // An address without a scheme; the test expects ArgumentException in the error log in
            // the program folder.
            kiosk.ChangeAddress("pos.example/app");
            string log = Path.Combine(kiosk.Dir, "Renvitro-error.log");
            var until = DateTime.UtcNow + Kiosk.Wait;
            while (!File.Exists(log) && DateTime.UtcNow < until) Thread.Sleep(100);
            Assert.Contains("System.ArgumentException", File.ReadAllText(log));
            // Tab then Return confirms the error window, and the program must exit with code 1.
            kiosk.Xdotool("^Renvitro$", "key Tab Return");
            Assert.Equal(1, kiosk.Exit());
        }
    }
}
