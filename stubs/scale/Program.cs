// Заглушка (stand-in) весов с загрузкой PLU по UDP: слушает 127.0.0.1:<порт> (по умолчанию 5001),
// проверяет контрольную сумму пакета (два последних байта, младший первым), подтверждает
// хороший пакет датаграммой и печатает каждую запись: номер PLU, название (cp1251), цену.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace KioskLauncher.Scale
{
    internal static class Program
    {
        private static int Bcd(byte b)
        {
            return (b >> 4) * 10 + (b & 0x0F);
        }

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5001;
            var cp1251 = Encoding.GetEncoding(1251);
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
            {
                Console.WriteLine("весы: 127.0.0.1:" + port);
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] packet = udp.Receive(ref from);
                    int sum = 0;
                    for (int i = 0; i < packet.Length - 2; i++) sum = (sum + packet[i]) & 0xFFFF;
                    if (packet.Length < 2 || packet[packet.Length - 2] != (sum & 0xFF) || packet[packet.Length - 1] != (sum >> 8))
                    {
                        Console.WriteLine("пакет отвергнут: неверная контрольная сумма");
                        continue;
                    }
                    udp.Send(new byte[] { 0x06 }, 1, from);
                    Console.WriteLine("пакет {0:X2} {1:X2} {2:X2}", packet[0], packet[1], packet[2]);
                    for (int r = 3; r + 64 <= packet.Length - 2; r += 64)
                    {
                        if (packet.Skip(r).Take(64).All(b => b == 0)) continue;
                        int nameEnd = Array.IndexOf(packet, (byte)0xFF, r, 31);
                        string name = cp1251.GetString(packet, r, (nameEnd < 0 ? 30 : nameEnd - r)).TrimEnd();
                        int plu = Bcd(packet[r + 37]) * 100 + Bcd(packet[r + 38]);
                        Console.WriteLine("PLU {0}: {1}, цена {2}.{3:00}", plu, name, Bcd(packet[r + 44]), Bcd(packet[r + 45]));
                    }
                }
            }
        }
    }
}
