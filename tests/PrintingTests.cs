/*
 * Checks printing through CUPS queues. The Printers fixture runs printers.sh once for the test
 * class to set up Receipt and Label queues, whose jobs end up as files in its folder, and all
 * tests of the class share it. A test notes the queue's file count, sends a print message, and
 * NextJob waits for the next file. PostScript is expected for HTML and images, raw TSPL text for
 * label-raw.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace KioskLauncher.Tests
{
    // Очереди CUPS Receipt (по умолчанию) и Label из stubs/printers.sh; каждое задание — файл в Dir.
    public sealed class Printers
    {
        public readonly string Dir = Kiosk.NewDir();

        public Printers()
        {
            // Output is read to the end before WaitForExit so a full pipe cannot stall the script;
            // a nonzero exit fails fixture setup.
            var script = Kiosk.Start("bash", $"\"{Kiosk.Stubs}printers.sh\" \"{Dir}\"");
            script.StandardOutput.ReadToEnd();
            script.WaitForExit();
            Assert.Equal(0, script.ExitCode);
        }

        public int Count(string queue)
        {
            // Counts files in Dir named after the queue, with any extension.
            return Directory.GetFiles(Dir, queue + ".*").Length;
        }

        // Задание, пришедшее в очередь после того, как в ней было `before` заданий.
        public byte[] NextJob(string queue, int before)
        {
            var until = DateTime.UtcNow + Kiosk.Wait;
            while (DateTime.UtcNow < until)
            {
                var lpstat = Kiosk.Start("lpstat", "-o");
                // lpstat -o prints nothing once no job is waiting.
                bool pending = lpstat.StandardOutput.ReadToEnd().Trim().Length > 0;
                if (!pending && Count(queue) > before)
                {
                    // The pause gives a second job time to land, so the count check catches a
                    // request printed twice. The newest file by write time is returned.
                    Thread.Sleep(300);
                    Assert.Equal(before + 1, Count(queue));
                    return File.ReadAllBytes(Directory.GetFiles(Dir, queue + ".*").OrderBy(File.GetLastWriteTimeUtc).Last());
                }
                Thread.Sleep(200);
            }
            throw new Xunit.Sdk.XunitException("В очередь " + queue + " не пришло задание");
        }
    }

    public class PrintingTests : IClassFixture<Printers>
    {
        private readonly Printers _printers;

        public PrintingTests(Printers printers)
        {
            _printers = printers;
        }

        [Fact]
        public void ListPrintersGivesQueuesAndDefault()
        {
            using var kiosk = Kiosk.Started();
            var answer = kiosk.Ask("{\"type\":\"list-printers\",\"requestId\":\"p1\"}");
            Assert.Equal("list-printers-result", answer.GetProperty("type").GetString());
            Assert.True(answer.GetProperty("ok").GetBoolean());
            var printers = answer.GetProperty("printers").EnumerateArray().Select(p => p.GetString()).ToList();
            Assert.Contains("Receipt", printers);
            Assert.Contains("Label", printers);
            Assert.Equal("Receipt", answer.GetProperty("defaultPrinter").GetString());
        }

        [Fact]
        public void PrintReceiptPutsOneJobOnNamedPrinter()
        {
            using var kiosk = Kiosk.Started();
            int before = _printers.Count("Label");
            // No requestId and no answer awaited; the job must be PostScript.
            kiosk.Send("{\"type\":\"print-receipt\",\"html\":\"<p>Молоко 89.90</p>\",\"printerName\":\"Label\"}");
            Assert.StartsWith("%!PS", Encoding.ASCII.GetString(_printers.NextJob("Label", before)));
        }

        [Fact]
        public void PrintLabelRawSendsTsplToNamedOrDefaultPrinter()
        {
            using var kiosk = Kiosk.Started();
            // 16 px wide is 2 bytes a row, so the 2-row image gives BITMAP width and height 2,
            // followed by the four raster bytes.
            const string raster = "\"widthPx\":16,\"heightPx\":2,\"base64\":\"AP8A/w==\"";
            const string tail = "CLS\r\nBITMAP 0,0,2,2,0,\0\xFF\0\xFF\r\nPRINT 1\r\n";

            int before = _printers.Count("Label");
            var answer = kiosk.Ask("{\"type\":\"print-label-raw\",\"requestId\":\"r1\",\"widthMm\":40,\"heightMm\":30.5,\"gapMm\":3,"
                + "\"density\":20,\"speed\":0,\"printerName\":\"Label\"," + raster + "}");
            Assert.True(answer.GetProperty("ok").GetBoolean());
            // Out-of-range settings are clamped as pinned here: density 20 becomes 15 and speed 0
            // becomes 1. Code page 28591 maps each byte to one char, so the raw bytes compare
            // exactly.
            Assert.Equal("SIZE 40 mm, 30.5 mm\r\nGAP 3 mm, 0 mm\r\nDENSITY 15\r\nSPEED 1\r\n" + tail,
                Encoding.GetEncoding(28591).GetString(_printers.NextJob("Label", before)));

            before = _printers.Count("Receipt");
            // Without gap, density, speed or printerName, the defaults are GAP 2, DENSITY 8, SPEED
            // 4 and the default queue Receipt.
            answer = kiosk.Ask("{\"type\":\"print-label-raw\",\"requestId\":\"r2\",\"widthMm\":58,\"heightMm\":40," + raster + "}");
            Assert.True(answer.GetProperty("ok").GetBoolean());
            Assert.Equal("SIZE 58 mm, 40 mm\r\nGAP 2 mm, 0 mm\r\nDENSITY 8\r\nSPEED 4\r\n" + tail,
                Encoding.GetEncoding(28591).GetString(_printers.NextJob("Receipt", before)));
        }

        [Fact]
        public void PrintLabelImagePrintsOnePagePerImage()
        {
            string png;
            // A blank 40x30 PNG; its pixels don't matter, only the page count.
            using (var bitmap = new Bitmap(40, 30))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                png = Convert.ToBase64String(stream.ToArray());
            }
            using var kiosk = Kiosk.Started();

            int before = _printers.Count("Label");
            var answer = kiosk.Ask("{\"type\":\"print-label-image\",\"requestId\":\"i1\",\"widthMm\":40,\"heightMm\":30,"
                + $"\"images\":[\"{png}\",\"{png}\"],\"printerName\":\"Label\"}}");
            Assert.True(answer.GetProperty("ok").GetBoolean());
            string job = Encoding.ASCII.GetString(_printers.NextJob("Label", before));
            // Two images make one job with one %%Page comment per image.
            Assert.Equal(2, Regex.Matches(job, "^%%Page:", RegexOptions.Multiline).Count);

            // Без имени принтера — системный диалог; OK печатает на выбранном в нём принтере по умолчанию.
            before = _printers.Count("Receipt");
            // Sent without Ask: the answer only comes after the dialog is confirmed.
            kiosk.Send($"{{\"type\":\"print-label-image\",\"requestId\":\"i4\",\"images\":[\"{png}\"]}}");
            kiosk.Xdotool("^Print$", "key Return");
            Assert.True(kiosk.NextMessage().GetProperty("ok").GetBoolean());
            Assert.Single(Regex.Matches(Encoding.ASCII.GetString(_printers.NextJob("Receipt", before)), "^%%Page:", RegexOptions.Multiline));

            answer = kiosk.Ask("{\"type\":\"print-label-image\",\"requestId\":\"i2\",\"images\":[],\"printerName\":\"Label\"}");
            Assert.False(answer.GetProperty("ok").GetBoolean());
            Assert.Equal("Нет картинок для печати", answer.GetProperty("error").GetString());

            // An unknown queue is refused, and the error names it in guillemets.
            answer = kiosk.Ask($"{{\"type\":\"print-label-image\",\"requestId\":\"i3\",\"images\":[\"{png}\"],\"printerName\":\"Nope\"}}");
            Assert.False(answer.GetProperty("ok").GetBoolean());
            Assert.Contains("«Nope»", answer.GetProperty("error").GetString());
        }
    }
}
