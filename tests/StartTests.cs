/*
 * Start-up tests cover the following: the saved address opens in the Taktyk window, and a first
 * start shows the Renvitro prompt and saves what is accepted. An empty address ends the program
 * without a config, Ctrl+Shift+U changes and saves the address, and F5 reports reload.
 */
using System.IO;
using Xunit;

namespace KioskLauncher.Tests
{
    public class StartTests
    {
        [Fact]
        public void OpensSavedAddress()
        {
            using var kiosk = Kiosk.Started();
            // getwindowname only succeeds once a window titled exactly Taktyk exists.
            kiosk.Xdotool("^Taktyk$", "getwindowname");
        }

        [Fact]
        public void FirstStartAsksAddressAndSavesIt()
        {
            using var kiosk = new Kiosk(null);
            kiosk.Xdotool("Renvitro$", "key Return");
            kiosk.ExpectNavigate("https://pos.example/index.html");
            Assert.Contains("\"Url\":\"https://pos.example/index.html\"", File.ReadAllText(kiosk.ConfigPath));
        }

        [Fact]
        public void EmptyAddressInPromptEndsProgram()
        {
            using var kiosk = new Kiosk(null);
            kiosk.Xdotool("Renvitro$", "key BackSpace Return");
            kiosk.Exit();
            Assert.False(File.Exists(kiosk.ConfigPath));
        }

        [Fact]
        public void CtrlShiftUChangesAndSavesAddress()
        {
            using var kiosk = Kiosk.Started();
            kiosk.ChangeAddress("https://shop.example/pos/");
            kiosk.ExpectNavigate("https://shop.example/pos/");
            Assert.Contains("\"Url\":\"https://shop.example/pos/\"", File.ReadAllText(kiosk.ConfigPath));
        }

        [Fact]
        public void F5Reloads()
        {
            using var kiosk = Kiosk.Started();
            kiosk.Xdotool("^Taktyk$", "key F5");
            kiosk.Expect(line => line == "reload " + Kiosk.App);
        }
    }
}
