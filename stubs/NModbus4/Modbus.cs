// Stands in for the NModbus4 package (namespaces Modbus and Modbus.Device), which no registry here
// serves. It holds only what the program calls: the holding register read of a Modbus TCP or RTU
// master, and the exception that a device's exception reply raises. The read timeout is that of
// the TcpClient or SerialPort handed in.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus
{
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte slaveExceptionCode)
            : base(string.Format("Function code {0}: the device answered exception code {1}{2}.", functionCode, slaveExceptionCode,
                slaveExceptionCode == 1 ? " (illegal function)" : slaveExceptionCode == 2 ? " (illegal data address)" : ""))
        {
            this.FunctionCode = functionCode;
            this.SlaveExceptionCode = slaveExceptionCode;
        }

        public byte FunctionCode { get; private set; }
        public byte SlaveExceptionCode { get; private set; }
    }
}

namespace Modbus.Device
{
    public abstract class ModbusMaster : IDisposable
    {
        private const byte ReadHoldingRegistersFunction = 3;
        private readonly IDisposable _line;
        protected readonly Stream Stream;

        protected ModbusMaster(IDisposable line, Stream stream)
        {
            this._line = line;
            this.Stream = stream;
        }

        /// <summary>
        /// NModbus4 rejects a numberOfPoints outside 1 to 125 with an ArgumentException and retries
        /// a failed exchange, but this stub sends any count and makes one attempt, so a timeout or
        /// a bad reply surfaces at the first failure.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] request = { ReadHoldingRegistersFunction, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints };
            byte[] reply = this.Exchange(slaveAddress, request);
            if (reply.Length == 2 && reply[0] == (ReadHoldingRegistersFunction | 0x80))
            {
                throw new SlaveException(ReadHoldingRegistersFunction, reply[1]);
            }
            if (reply.Length != 2 + numberOfPoints * 2 || reply[0] != ReadHoldingRegistersFunction || reply[1] != numberOfPoints * 2)
            {
                throw new IOException("The device's reply does not fit the request.");
            }
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
            {
                registers[i] = (ushort)(reply[2 + i * 2] << 8 | reply[3 + i * 2]);
            }
            return registers;
        }

        /// <summary>
        /// Sends a request PDU framed for the line and returns the reply's PDU.
        /// </summary>
        protected abstract byte[] Exchange(byte slaveAddress, byte[] pdu);

        protected byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = this.Stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new IOException("The connection was closed by the device.");
                }
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            this._line.Dispose();
        }
    }

    public class ModbusIpMaster : ModbusMaster
    {
        private ushort _transactionId;

        private ModbusIpMaster(TcpClient tcpClient) : base(tcpClient, tcpClient.GetStream())
        {
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(tcpClient);
        }

        /// <summary>
        /// MBAP header: transaction id, protocol 0, length of unit id and PDU, unit id.
        /// </summary>
        protected override byte[] Exchange(byte slaveAddress, byte[] pdu)
        {
            ushort id = ++this._transactionId;
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(id >> 8);
            frame[1] = (byte)id;
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = slaveAddress;
            pdu.CopyTo(frame, 7);
            this.Stream.Write(frame, 0, frame.Length);

            byte[] header = this.ReadBytes(7);
            int length = header[4] << 8 | header[5];
            if ((header[0] << 8 | header[1]) != id || header[2] != 0 || header[3] != 0 || length < 2 || length > 254)
            {
                throw new IOException("The device's reply has a wrong MBAP header.");
            }
            return this.ReadBytes(length - 1);
        }
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(SerialPort serialPort) : base(serialPort, serialPort.BaseStream)
        {
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(serialPort);
        }

        /// <summary>
        /// The Modbus CRC-16 (polynomial 0xA001, start 0xFFFF) of the first count bytes.
        /// </summary>
        public static ushort Crc(byte[] bytes, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// RTU frame: slave address, PDU, CRC low byte first.
        /// </summary>
        protected override byte[] Exchange(byte slaveAddress, byte[] pdu)
        {
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = slaveAddress;
            pdu.CopyTo(frame, 1);
            ushort crc = Crc(frame, pdu.Length + 1);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            this.Stream.Write(frame, 0, frame.Length);

            // Slave address, function code, then a byte count or an exception code.
            byte[] head = this.ReadBytes(3);
            int rest = (head[1] & 0x80) != 0 ? 2 : head[2] + 2;
            byte[] reply = new byte[3 + rest];
            head.CopyTo(reply, 0);
            this.ReadBytes(rest).CopyTo(reply, 3);
            crc = Crc(reply, reply.Length - 2);
            if (head[0] != slaveAddress || reply[reply.Length - 2] != (byte)crc || reply[reply.Length - 1] != (byte)(crc >> 8))
            {
                throw new IOException("The device's reply has a wrong address or CRC.");
            }
            byte[] replyPdu = new byte[reply.Length - 3];
            Array.Copy(reply, 1, replyPdu, 0, replyPdu.Length);
            return replyPdu;
        }
    }
}
