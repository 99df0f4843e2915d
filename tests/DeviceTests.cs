/*
 * Drives the launcher's device messages and checks the bytes that actually arrive. A UDP socket on
 * a free loopback port receives scale packets and answers 0x06. For the display, socat links a
 * pseudo-terminal in the kiosk folder and copies what its far end receives to its output. Read
 * takes a fixed number of those bytes, giving up after Kiosk.Wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KioskLauncher.Tests
{
    public class DeviceTests
    {
        [Fact]
        public async Task ScaleSendPluUploadsFourRecordsAPacket()
        {
            // Port 0 lets the system choose a free port; the next line reads it back for the
            // request.
            using var scale = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)scale.Client.LocalEndPoint).Port;
            var packets = new List<byte[]>();
            // Five items at four records a packet make two packets, so the listener takes exactly
            // two and acknowledges each with 0x06. It starts before the kiosk, so no packet
            // arrives unheard.
            var listener = Task.Run(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    packets.Add(scale.Receive(ref from));
                    scale.Send(new byte[] { 0x06 }, 1, from);
                }
            });
            using var kiosk = Kiosk.Started();

            // PLU numbers run from startPlu in item order, 7 to 11; item 103 has no name and still
            // succeeds.
            var answer = kiosk.Ask("{\"type\":\"scale-send-plu\",\"requestId\":\"s1\",\"ip\":\"127.0.0.1\",\"port\":" + port + ",\"startPlu\":7,\"items\":["
                + "{\"goodId\":101,\"name\":\"Молоко\",\"price\":8990},{\"goodId\":102,\"name\":\"Хлеб\",\"price\":45},{\"goodId\":103,\"price\":1},"
                + "{\"goodId\":104,\"name\":\"Сыр\",\"price\":120},{\"goodId\":105,\"name\":\"Ёж\",\"price\":7}]}");
            Assert.True(answer.GetProperty("ok").GetBoolean());
            Assert.Equal(new[] { "101:7", "102:8", "103:9", "104:10", "105:11" }, answer.GetProperty("succeeded").EnumerateArray()
                .Select(s => s.GetProperty("goodId").GetInt64() + ":" + s.GetProperty("plu").GetInt32()));
            Assert.Empty(answer.GetProperty("failed").EnumerateArray());
            Assert.False(answer.GetProperty("stoppedEarly").GetBoolean());
            Assert.Same(listener, await Task.WhenAny(listener, Task.Delay(Kiosk.Wait)));

            Assert.Equal(new byte[] { 0x0B, 0x00, 0x00 }, packets[0].Take(3));
            Assert.Equal(new byte[] { 0x01, 0x01, 0x00 }, packets[1].Take(3));
            foreach (var packet in packets)
            {
                // Every packet is 3 header bytes, four 64-byte records and a 2-byte sum: 261
                // bytes, even the second one that carries a single item.
                Assert.Equal(3 + 4 * 64 + 2, packet.Length);
                // The sum is the byte total modulo 65536, sent low byte first: a total of 0x1234
                // ends the packet with 0x34, 0x12.
                int sum = packet.Take(packet.Length - 2).Sum(b => b) & 0xFFFF;
                Assert.Equal(new[] { (byte)sum, (byte)(sum >> 8) }, packet.Skip(packet.Length - 2));
            }
            var milk = packets[0].Skip(3).Take(64).ToArray();
            // The name takes 30 bytes in code page 1251, padded with spaces, followed by 0xFF.
            Assert.Equal(Encoding.GetEncoding(1251).GetBytes("Молоко".PadRight(30)), milk.Take(30));
            Assert.Equal(0xFF, milk[30]);
            // PLU 7 appears as two BCD bytes at offsets 37-38 and again at 62-63.
            Assert.Equal(new byte[] { 0x00, 0x07 }, new[] { milk[37], milk[38] });
            Assert.Equal(new byte[] { 0x00, 0x07 }, new[] { milk[62], milk[63] });
            // Price 8990 goes out as BCD 0x89 0x90, i.e. 89.90.
            Assert.Equal(new byte[] { 0x89, 0x90 }, new[] { milk[44], milk[45] });
            var hedgehog = packets[1].Skip(3).Take(64).ToArray();
            Assert.Equal(new byte[] { 0xA8, 0xE6 }, hedgehog.Take(2));
            // The fifth item gets PLU 11, BCD 0x00 0x11, in the first record of the second packet.
            Assert.Equal(new byte[] { 0x00, 0x11 }, new[] { hedgehog[37], hedgehog[38] });
            Assert.All(packets[1].Skip(3 + 64).Take(3 * 64), b => Assert.Equal(0, b));

            // Ответ на первый пакет потерян: повтор и следующий пакет подтверждены. Закрытый порт — не подтверждение.
            using var lossy = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int lossyPort = ((IPEndPoint)lossy.Client.LocalEndPoint).Port;
            // Three receives: the unanswered first packet, its repeat and the second packet; only
            // the last two get 0x06.
            _ = Task.Run(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    lossy.Receive(ref from);
                    if (i > 0) lossy.Send(new byte[] { 0x06 }, 1, from);
                }
            });
            string items = ",\"items\":[{\"goodId\":1},{\"goodId\":2},{\"goodId\":3},{\"goodId\":4},{\"goodId\":5}]}";
            answer = kiosk.Ask("{\"type\":\"scale-send-plu\",\"requestId\":\"s3\",\"ip\":\"127.0.0.1\",\"port\":" + lossyPort + items);
            Assert.Equal(5, answer.GetProperty("succeeded").GetArrayLength());
            Assert.Empty(answer.GetProperty("failed").EnumerateArray());
            lossy.Dispose();
            answer = kiosk.Ask("{\"type\":\"scale-send-plu\",\"requestId\":\"s4\",\"ip\":\"127.0.0.1\",\"port\":" + lossyPort + items);
            Assert.False(answer.GetProperty("ok").GetBoolean());

            // Without ip the request is refused with a message.
            answer = kiosk.Ask("{\"type\":\"scale-send-plu\",\"requestId\":\"s2\",\"items\":[]}");
            Assert.False(answer.GetProperty("ok").GetBoolean());
            Assert.Equal("Не указан IP весов", answer.GetProperty("error").GetString());
        }

        [Fact]
        public void VfdWriteSendsProtocolBytesToPort()
        {
            using var kiosk = Kiosk.Started();
            // socat creates this path as a link to its pseudo-terminal, and the kiosk writes there
            // as to a COM port.
            string port = Path.Combine(kiosk.Dir, "vfd");
            // Пара псевдотерминалов: программе — один конец, байты с другого конца socat отдаёт в свой вывод.
            var display = Kiosk.Start("socat", $"-u pty,raw,echo=0,link={port} -");
            try
            {
                // Waits up to Kiosk.Wait for socat to create the link, without failing if it never
                // appears.
                var until = DateTime.UtcNow + Kiosk.Wait;
                while (!File.Exists(port) && DateTime.UtcNow < until) Thread.Sleep(100);

                var answer = kiosk.Ask("{\"type\":\"vfd-write\",\"requestId\":\"v1\",\"port\":\"" + port
                    + "\",\"protocol\":\"cd5220\",\"encoding\":\"translit\",\"cols\":20,\"line1\":\"Молоко\",\"line2\":\"Итого: 89.90\"}");
                Assert.True(answer.GetProperty("ok").GetBoolean());
                // cd5220 frames each line as ESC Q A or ESC Q B, then the text padded to cols,
                // then CR; translit turns Молоко into Moloko.
                string expected = "\x1bQA" + "Moloko".PadRight(20) + "\r\x1bQB" + "Itogo: 89.90".PadRight(20) + "\r";
                Assert.Equal(expected, Read(display, expected.Length));

                answer = kiosk.Ask("{\"type\":\"vfd-write\",\"requestId\":\"v2\",\"port\":\"" + port
                    + "\",\"protocol\":\"plain\",\"encoding\":\"translit\",\"cols\":8,\"line1\":\"Щи\",\"line2\":\"Ёж\"}");
                Assert.True(answer.GetProperty("ok").GetBoolean());
                // plain starts with a form feed and joins the two padded lines with CRLF, with
                // nothing after the second line.
                expected = "\f" + "Schi".PadRight(8) + "\r\n" + "Ezh".PadRight(8);
                Assert.Equal(expected, Read(display, expected.Length));

                answer = kiosk.Ask("{\"type\":\"vfd-write\",\"requestId\":\"v3\",\"line1\":\"x\"}");
                Assert.False(answer.GetProperty("ok").GetBoolean());
                Assert.Equal("Не указан COM-порт", answer.GetProperty("error").GetString());
            }
            finally
            {
                // Killed in finally so socat does not outlive a failed assertion.
                display.Kill();
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so it loops until count. Running it in a
        /// task lets the assertion give up after Kiosk.Wait.
        /// </summary>
        private static string Read(System.Diagnostics.Process display, int count)
        {
            var bytes = new byte[count];
            var read = Task.Run(() =>
            {
                for (int n = 0; n < count;)
                    n += display.StandardOutput.BaseStream.Read(bytes, n, count - n);
            });
            Assert.True(read.Wait(Kiosk.Wait), "дисплей не получил байты");
            return Encoding.ASCII.GetString(bytes);
        }
    }
}
