// Stands in for the data logger that the program polls: a Modbus device serving holding registers
// (function 3) over Modbus TCP (--tcp HOST:PORT) or Modbus RTU (--rtu PATH, a serial device read
// as a file, with its slave address from --slave, 1 by default). Only reads that lie wholly inside
// one of the --registers ranges (for example 0-3,1500-1519) are answered; any other read answers
// exception 2 (illegal data address), another function exception 1 (illegal function). Each
// register holds its address plus the whole seconds since the start, mod 65536.
using Modbus.Device;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceStandIn
{
    public static class Program
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly List<int[]> Ranges = new List<int[]>();

        public static void Main(string[] args)
        {
            string tcp = null, rtu = null;
            byte slave = 1;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--tcp": tcp = args[i + 1]; break;
                    case "--rtu": rtu = args[i + 1]; break;
                    case "--slave": slave = byte.Parse(args[i + 1]); break;
                    case "--registers":
                        foreach (string range in args[i + 1].Split(','))
                        {
                            Ranges.Add(range.Split('-').Select(int.Parse).ToArray());
                        }
                        break;
                }
            }
            if (tcp != null)
            {
                string[] hostPort = tcp.Split(':');
                TcpListener listener = new TcpListener(IPAddress.Parse(hostPort[0]), int.Parse(hostPort[1]));
                listener.Start();
                Console.WriteLine("Serving Modbus TCP on " + tcp);
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => ServeTcp(client)) { IsBackground = true }.Start();
                }
            }
            if (rtu != null)
            {
                Console.WriteLine("Serving Modbus RTU on " + rtu);
                ServeRtu(new FileStream(rtu, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1), slave);
            }
        }

        /// <summary>
        /// Answers a request PDU with a reply PDU.
        /// </summary>
        private static byte[] Answer(byte[] request)
        {
            if (request[0] != 3 || request.Length != 5)
            {
                return new byte[] { (byte)(request[0] | 0x80), 1 };
            }
            int start = request[1] << 8 | request[2];
            int count = request[3] << 8 | request[4];
            if (count < 1 || count > 125 || !Ranges.Any(r => start >= r[0] && start + count - 1 <= r[1]))
            {
                return new byte[] { 0x83, 2 };
            }
            byte[] reply = new byte[2 + count * 2];
            reply[0] = 3;
            reply[1] = (byte)(count * 2);
            long seconds = (long)Clock.Elapsed.TotalSeconds;
            for (int i = 0; i < count; i++)
            {
                int value = (int)((start + i + seconds) % 65536);
                reply[2 + i * 2] = (byte)(value >> 8);
                reply[3 + i * 2] = (byte)value;
            }
            return reply;
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// MBAP header, then the PDU; the reply keeps the transaction and unit id.
        /// </summary>
        private static void ServeTcp(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    byte[] header = new byte[7];
                    while (ReadFully(stream, header))
                    {
                        byte[] request = new byte[Math.Max(1, (header[4] << 8 | header[5]) - 1)];
                        if (!ReadFully(stream, request))
                        {
                            return;
                        }
                        byte[] reply = Answer(request);
                        byte[] frame = new byte[7 + reply.Length];
                        Array.Copy(header, frame, 5);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = header[6];
                        reply.CopyTo(frame, 7);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Eight-byte requests (slave, function, four bytes, CRC); frames for another slave or with
        /// a wrong CRC are passed over, as a device on a shared line does.
        /// </summary>
        private static void ServeRtu(Stream stream, byte slave)
        {
            byte[] frame = new byte[8];
            while (ReadFully(stream, frame))
            {
                ushort crc = ModbusSerialMaster.Crc(frame, 6);
                if (frame[0] != slave || frame[6] != (byte)crc || frame[7] != (byte)(crc >> 8))
                {
                    continue;
                }
                byte[] reply = Answer(frame.Skip(1).Take(5).ToArray());
                byte[] answer = new byte[reply.Length + 3];
                answer[0] = slave;
                reply.CopyTo(answer, 1);
                crc = ModbusSerialMaster.Crc(answer, reply.Length + 1);
                answer[answer.Length - 2] = (byte)crc;
                answer[answer.Length - 1] = (byte)(crc >> 8);
                stream.Write(answer, 0, answer.Length);
                stream.Flush();
            }
        }
    }
}
