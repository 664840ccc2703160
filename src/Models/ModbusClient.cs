/*
 * Reads holding registers from one device over Modbus TCP or RTU. The constructor used decides the
 * transport: the serial one sets the COM port, and a null COM port means TCP. Connect opens the
 * link and raises ConnectAttemptCompleted either way. GetRegisters then splits a RegisterBlock
 * into reads of at most 125 registers, times each one and assembles the block's registers by
 * offset. A device exception sets Error and ErrorCode, a transport fault sets Retrying, and
 * Dispose drops the link so that Connect can open it again.
 */
using Modbus;
using Modbus.Device;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;

namespace iPackAccessDemoClient.Models
{
    /// <summary>
    /// What GetRegisters returns: the calls made, and the registers of the whole block indexed by
    /// item Offset, or null when the read failed.
    /// </summary>
    public class ModbusClientResult
    {
        public List<ModbusClientCallData> Calls = new List<ModbusClientCallData>();
        public ushort[] Data;
    }

    /// <summary>
    /// A Modbus TCP or RTU connection to one device. Connect and GetRegisters never throw: they
    /// report through Connected, Error, ErrorCode, ErrorMessage, Retrying and RetryingMessage.
    /// </summary>
    public class ModbusClient : IDisposable
    {
        /// <summary>
        /// The Modbus exception code a device returns for an address it does not have; compare it
        /// against ErrorCode.
        /// </summary>
        public const int ModbusExceptionIllegalDataAddressCode = 2;
        /// <summary>
        /// Modbus limits one Read Holding Registers request to 125 registers.
        /// </summary>
        private const int MaxRegistersPerCall = 125;
        private const int TimeoutMs = 3000;

        private readonly string _address;
        private readonly string _port;
        private readonly string _comPort;
        private readonly Parity _parity;
        private readonly int _baudRate;
        private readonly StopBits _stopBits;
        private readonly int _clientId;
        private ModbusMaster _master;

        public event EventHandler ConnectAttemptCompleted;

        public ModbusClient(string address, string port)
        {
            this._address = address;
            this._port = port;
        }

        public ModbusClient(string comPort, Parity parity, int baudRate, StopBits stopBits, int clientId)
        {
            this._comPort = comPort;
            this._parity = parity;
            this._baudRate = baudRate;
            this._stopBits = stopBits;
            this._clientId = clientId;
        }

        public bool Connected { get; private set; }
        public bool Error { get; set; }
        public int ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool Retrying { get; private set; }
        public string RetryingMessage { get; private set; }

        public void Connect()
        {
            try
            {
                if (this._comPort == null)
                {
                    // A port that is not a number makes int.Parse throw here, and the catch turns
                    // that into ErrorMessage.
                    this._master = ModbusIpMaster.CreateIp(ConnectTcp(this._address, int.Parse(this._port)));
                }
                else
                {
                    SerialPort serialPort = new SerialPort(this._comPort, this._baudRate, this._parity, 8, this._stopBits);
                    serialPort.ReadTimeout = TimeoutMs;
                    serialPort.WriteTimeout = TimeoutMs;
                    serialPort.Open();
                    this._master = ModbusSerialMaster.CreateRtu(serialPort);
                }
                this.Connected = true;
            }
            catch (Exception e)
            {
                this.Dispose();
                // GetBaseException reaches the innermost cause, such as the socket error wrapped
                // in the AggregateException that Wait throws.
                this.ErrorMessage = e.GetBaseException().Message;
            }
            // Raised after success and failure alike; handlers read Connected and ErrorMessage to
            // tell which.
            if (this.ConnectAttemptCompleted != null)
            {
                this.ConnectAttemptCompleted(this, EventArgs.Empty);
            }
        }

        private static TcpClient ConnectTcp(string address, int port)
        {
            TcpClient tcpClient = new TcpClient();
            try
            {
                // Wait returns false after 3000 ms without an answer, and throws if the connection
                // attempt itself fails.
                if (!tcpClient.ConnectAsync(address, port).Wait(TimeoutMs))
                {
                    throw new TimeoutException(string.Format("No answer from {0} on port {1}", address, port));
                }
            }
            catch
            {
                tcpClient.Close();
                throw;
            }
            tcpClient.ReceiveTimeout = TimeoutMs;
            tcpClient.SendTimeout = TimeoutMs;
            return tcpClient;
        }

        /// <summary>
        /// Splits the block into calls of at most 125 registers. With callsOnly it reads nothing;
        /// otherwise start and stopwatch give each call's Time and Duration.
        /// </summary>
        public ModbusClientResult GetRegisters(RegisterBlock blk, DateTime? start, MicroStopwatch stopwatch, bool callsOnly)
        {
            this.Error = false;
            this.ErrorCode = 0;
            this.Retrying = false;
            ModbusClientResult result = new ModbusClientResult();
            // The register count runs to the end of the furthest item, so any gaps between items
            // are read too; a block without items gives 0 and no calls.
            int count = blk.Items.Count == 0 ? 0 : blk.Items.Max(x => x.Offset + x.NumberOfRegisters);
            for (int offset = 0; offset < count; offset += MaxRegistersPerCall)
            {
                // Example: 300 registers at address 100 give calls at 100, 225 and 350, of 125,
                // 125 and 50 registers.
                result.Calls.Add(new ModbusClientCallData(blk.Description, blk.StartingAddress + offset, Math.Min(MaxRegistersPerCall, count - offset)));
            }
            if (callsOnly)
            {
                return result;
            }
            if (!this.Connected)
            {
                // The message is left as it was, so that the error that disconnected the client
                // stays the one shown.
                this.Error = true;
                return result;
            }

            ushort[] data = new ushort[count];
            try
            {
                // Over TCP the block's SlaveAddress is sent; over RTU the client id from the
                // constructor is used for every block.
                byte slaveAddress = this._comPort == null ? blk.SlaveAddress : (byte)this._clientId;
                foreach (ModbusClientCallData call in result.Calls)
                {
                    long begin = stopwatch.ElapsedMicroseconds;
                    ushort[] registers = this._master.ReadHoldingRegisters(slaveAddress, (ushort)call.StartAddress, (ushort)call.NumberOfRegisters);
                    // start must have a value here. Multiplying begin in microseconds by 10 gives
                    // 100-nanosecond ticks, so a begin of 2500000 puts Time 2.5 s after start.
                    call.Time = start.Value.AddTicks(begin * 10).ToString("HH:mm:ss.fff");
                    // Integer division truncates, so a read of 1999 microseconds shows a Duration
                    // of 1.
                    call.Duration = ((stopwatch.ElapsedMicroseconds - begin) / 1000).ToString();
                    // Each call's registers are copied at its offset from the block start, so the
                    // second call lands at index 125.
                    registers.CopyTo(data, call.StartAddress - blk.StartingAddress);
                }
                result.Data = data;
            }
            catch (SlaveException e)
            {
                this.Error = true;
                this.ErrorCode = e.SlaveExceptionCode;
                this.ErrorMessage = e.Message;
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is TimeoutException)
            {
                // Transport faults leave Connected as it was and Error false, so the caller can
                // tell them apart from device errors.
                this.Retrying = true;
                this.RetryingMessage = e.Message;
            }
            return result;
        }

        /// <summary>
        /// Closes the line. Connect connects again with the same settings.
        /// </summary>
        public void Dispose()
        {
            this.Connected = false;
            if (this._master != null)
            {
                this._master.Dispose();
                this._master = null;
            }
        }
    }
}
