/*
 * Lets a user pick a Modbus server type and register block, connect to the device over TCP or RTU
 * serial, poll it on a timer, and optionally log each poll as a tab-separated row. The constructor
 * reads the connection settings from the current user's registry, and each connection property
 * setter writes its value back there; the last server type is kept in application settings.
 * Setting IsEnabled to true starts a background connect, and after the client reports connected
 * each MicroTimer tick runs DisplayBlockItems. DisplayBlockItems reads every block that belongs to
 * the selection into that block's items, sums the call statistics and writes a data row.
 * BlockItems and CallItems rebuild from BlockDefinitions.RegisterBlocks for the current selection,
 * and failures go through DisableModBusClient, which turns polling off and shows the message.
 */
#define DEBUG
using iPackAccessDemoClient.Models;
using iPackAccessDemoClient.Models.Enums;
using Modbus.Device;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;

namespace iPackAccessDemoClient
{
    /// <summary>
    /// Setters raise PropertyChanged for their own name and, in several cases, also for computed
    /// properties whose getters read the changed field, so bound views refresh those too.
    /// </summary>
    public class DemoViewModel : INotifyPropertyChanged
    {
        private bool _Error;

        /// <summary>
        /// These three hold numbers as strings, set from the integer totals at the end of each poll
        /// pass or cleared to an empty string when polling stops; their getters parse them back
        /// with int.Parse.
        /// </summary>
        private string _lastTotalPollingNumberOfRegisters;
        private string _lastTotalPollingCalls;
        private string _lastTotalPollingTimeMs;
        private ModbusClient _MBClient;
        private long _PollCount;
        private string _Port;

        // rtu settings
        private string _rtuComPort;
        private Parity _rtuParity;
        private int _rtuClientId;
        private string _rtuParityValue;
        private StopBits _rtuStopBits;
        private string _rtuStopBitsValue;
        private int _rtuBaudRate;
        private int _defaultPollingIntervalMs;

        /// <summary>
        /// True from the start of StartModbusClient until the connect handler runs or
        /// DisableModBusClient clears it.
        /// </summary>
        private bool _Busy;
        /// <summary>
        /// Holds the packet capture process once StartWinDump has launched it; while it is non-null
        /// StartWinDump will not launch another.
        /// </summary>
        public Process WinDumpProcess = null;
        private bool _ShowIp = false;
        /// <summary>
        /// Counts consecutive poll passes that found the client retrying; DisplayBlockItems sets it
        /// back to zero after the next block read that is not retrying.
        /// </summary>
        private int _retryCount = 0;

        private string _StatusText;
        private string _ip = string.Empty;

        private RegisterBlock _SelectedRegisterBlock;
        private ObservableCollection<RegisterBlock> _AvailiableBlocks;
        private bool _IsEnabled;
        private bool _SaveToFile;

        /// <summary>
        /// TCP unless the user switches the radio buttons through IsTcpConnectionType;
        /// connectWorker_DoWork reads it to choose which ModbusClient constructor to call.
        /// </summary>
        private ModbusConnectionType _modbusConnectionType = ModbusConnectionType.TCP;
        private List<RegisterBlockDataFile> _DataFiles = new List<RegisterBlockDataFile>();
        private ObservableCollection<RegisterBlockItem> _blockItems = null;
        /// <summary>
        /// Block descriptions that ShouldAdd excludes from both "ALL" measurement groups; the list
        /// can refer to the constants declared below because they are compile-time constants.
        /// </summary>
        internal List<string> _blocksThatAreNotMeasurements = new List<string>() { "All", _allMeasurements, _allMeasurements1Second, "Configuration", "Analog Config 1", "Analog Config 2" , "Analog Config 3" ,"Serial Config 1" ,"Serial Config 2" , "Serial Config 3" , "Serial Config 4" , "Counter Diagnostics", "MCU Diag", "Analog Diag" };
        /// <summary>
        /// Descriptions of the group blocks; when one of these is selected, ShouldAdd decides which
        /// ordinary blocks of the same server type are read and shown with it.
        /// </summary>
        internal const string _allMeasurements = "ALL - Measurements";
        internal const string _allMeasurements1Second = "ALL - 1 Second Measurements";
        internal const string _allDiagnosticsMet ="ALL - Diagnostics";
        internal const string _allScaledMet = "ALL - Scaled";
        internal const string _allStatsMet = "ALL - Stats";

        /// <summary>
        /// Data file name parts used by WriteRowToDataFile; each equals a group description with
        /// "Measurements" shortened to "Meas" and spaces removed, e.g. "ALL - Measurements" becomes
        /// "ALL-Meas".
        /// </summary>
        internal const string _allFileNamePart = "ALL";
        internal const string _allMeasurementsFileNamePart = "ALL-Meas";
        internal const string _allMeasurements1SecondFileNamePart = "ALL-1SecondMeas";
        internal const string _allDiagMetFileNamePart = "ALL-Diagnostics";
        internal const string _allScaledMetFileNamePart = "ALL-Scaled";
        internal const string _allStatsMetFileNamePart = "ALL-Stats";

        private ObservableCollection<ModbusServerType> _ServerTypeList;
        private ModbusServerType _SelectedServer;
        private RegisterBlockDataFile _TargetDataFile;
        /// <summary>
        /// Goes from 0 to 1 on the first launch attempt, successful or not, and is never reset, so
        /// at most one capture launch is attempted per instance.
        /// </summary>
        private int StartWinDumpAttemptCount = 0;

        private MicroTimer _timer;
    
        /// <summary>
        /// Item counts that the one-second block keeps after its serial channel items are dropped:
        /// one item per analog channel, per digital channel and per date-time register, e.g. 4 + 2
        /// + 1 = 7 if those were the counts.
        /// </summary>
        private int NumberOfOneSecondExcludingSerialChannels = BlockDefinitions.NumAnalogChannels + BlockDefinitions.NumDigitalChannels + BlockDefinitions.NumberOfDateTimeRegisters;
        /// <summary>
        /// Same for the statistical block, which has five items per digital channel and four per
        /// analog channel; with 2 digital and 4 analog channels and 1 date-time register that is
        /// 2*5 + 4*4 + 1 = 27 items.
        /// </summary>
        private int NumberOfStatisticalExcludingSerialChannels = BlockDefinitions.NumDigitalChannels * 5 + BlockDefinitions.NumAnalogChannels * 4 + BlockDefinitions.NumberOfDateTimeRegisters;

        /// <summary>
        /// Guard pair used by OnTimer: performingRead marks a read in progress, and
        /// pollTimerIgnored records that a tick arrived during it so one extra read runs right
        /// after.
        /// </summary>
        private bool performingRead = false;
        private bool pollTimerIgnored = false;
        /// <summary>
        /// Created on the first connect and reused afterwards; its only handler is
        /// connectWorker_DoWork.
        /// </summary>
        private BackgroundWorker connectWorker;

        public DemoViewModel()
        {
            // Server types are collected in the order they first appear in
            // BlockDefinitions.RegisterBlocks, with each type listed once.
            this.Busy = false;
            this.ServerTypeList = new ObservableCollection<ModbusServerType>();
            List<ModbusServerEnum> bufferedServerTypes = new List<ModbusServerEnum>();
            foreach (RegisterBlock blk in BlockDefinitions.RegisterBlocks)
            {
                if (!bufferedServerTypes.Contains(blk.ServerType))
                {
                    ServerTypeList.Add(new ModbusServerType(blk.ServerType));
                    bufferedServerTypes.Add(blk.ServerType);
                }
            }
            // Falls back to this server type when no saved name exists; Enum.Parse throws on a
            // saved name that is not an enum member.
            ModbusServerEnum lastServerType = ModbusServerEnum.Symphonie_PRO;
            if (!String.IsNullOrWhiteSpace(Properties.Settings.Default.LastServerType))
            {
                lastServerType = (ModbusServerEnum)Enum.Parse(typeof(ModbusServerEnum), Properties.Settings.Default.LastServerType);
            }
            // Assigning SelectedServer runs its setter, which resets the block list, sets the
            // polling interval (building the first timer), saves the setting and selects the first
            // block of that type; if no listed type matches, nothing is selected.
            foreach (ModbusServerType st in this.ServerTypeList)
            {
                if (st.ServerType == lastServerType)
                {
                    this.SelectedServer = st;
                    break;
                }
            }             

            // A block named on the command line replaces the first-block choice, but only among
            // blocks of the default server type shown above.
            if (App.BlockType != null)
            {
                foreach (RegisterBlock blk in BlockDefinitions.RegisterBlocks)
                {
                    if (blk.ServerType == ModbusServerEnum.Symphonie_PRO &&  blk.Description == App.BlockType)
                    {
                        this.SelectedRegisterBlock = blk;
                        break;
                    }
                }
            }                       
            // 502 is used when no port was given to the application.
            this.Port = !string.IsNullOrEmpty(App.Port) ? App.Port : "502";
            this.StatusText = "Not Connected";

            // The setters below write through keys of their own. Under Mono a key made by
            // CreateSubKey reads nothing once another key of the same path is closed, so an
            // existing key is opened for reading; a new one has no values to lose.
            using (RegistryKey rkey = Registry.CurrentUser.OpenSubKey("Software\\BELMETO Systems\\ModbusDemo") ?? Registry.CurrentUser.CreateSubKey("Software\\BELMETO Systems\\ModbusDemo"))
            {
                // A value is used only when it is stored as a string; the setters below always
                // store strings, so other registry types fall through to the defaults.
                var ip = rkey.GetValue("IP");
                if (ip is string) {
                    this.IPAddress = ip as string;
                }

                var comPort = rkey.GetValue("RtuComPort");
                if (comPort is string)
                {
                    this.RtuComPort = comPort as string;
                } else
                {
                    this.RtuComPort = "COM4";
                }

                var baudRate = rkey.GetValue("RtuBaudRate");
                if (baudRate is string)
                {
                    // int.Parse throws if the stored baud rate or client id string is not a
                    // number, which would abort construction.
                    this.RtuBaudRate = int.Parse(baudRate as string);
                }
                else
                {
                    this.RtuBaudRate = 19200;
                }

                var parityValue = rkey.GetValue("RtuParity");
                if (parityValue is string)
                {
                    // RtuParityValue maps the stored name to the Parity enum and, through
                    // RtuParity, writes it back to the registry.
                    this.RtuParityValue = parityValue as string;
                }
                else
                {
                    this.RtuParityValue = Parity.Even.ToString();
                }

                var stopBits = rkey.GetValue("RtuStopBits");
                if (stopBits is string)
                {
                    this.RtuStopBitsValue = stopBits as string;
                }
                else
                {
                    this.RtuStopBitsValue = "1";
                }

                var clientId = rkey.GetValue("RtuClientId");
                if (clientId is string)
                {
                    this.RtuClientId = int.Parse(clientId as string);
                }
                else
                {
                    this.RtuClientId = 1;
                }
            }

            // A server given on the command line overrides the saved address, and the IPAddress
            // setter saves it to the registry.
            if (App.Server != null)
            {
                this.IPAddress = App.Server;
            }

            if (App.SaveLog.HasValue && App.SaveLog.GetValueOrDefault())
            {
                this.SaveToFile = true;
            }
            // The timer must exist before IsEnabled is set below, because the IsEnabled setter
            // switches _timer.Enabled; when no server type was selected, no timer has been built
            // before this call.
            this.InitializeTimer();

            // Logging requested on the command line starts polling at once, which begins the
            // background connect.
            if (App.StartLogging.HasValue && App.StartLogging.GetValueOrDefault())
            {
                this.IsEnabled = true;
            }
        }


        public bool Error
        {
            get
            {
                return this._Error;
            }
            set
            {
                this._Error = value;
                this.RaisePropertyChanged("Error");
            }
        }

        public bool ShowIp
        {
            get { return this._ShowIp; }
            set
            {
                this._ShowIp = value;
                this.RaisePropertyChanged("ShowIp");
            }
        }
        /// <summary>
        /// Distinct from IPAddress, which is the device address; this one is computed anew by
        /// AppCode.MyIPs on each read and has no setter.
        /// </summary>
        public string IpAddress
        {
            get { return AppCode.MyIPs(); }
        }
        public string LastTotalPollingNumberOfRegisters
        {
            get
            {
                // Shows an empty string for zero or for an empty value, so a cleared or empty poll
                // does not show "0".
                if (!string.IsNullOrEmpty(this._lastTotalPollingNumberOfRegisters)
                    && int.Parse(_lastTotalPollingNumberOfRegisters) > 0 )
                {
                    return _lastTotalPollingNumberOfRegisters;
                }
                else
                    return "";
            }
            set
            {
                this._lastTotalPollingNumberOfRegisters = value;
                this.RaisePropertyChanged("LastTotalPollingNumberOfRegisters");
            }
        }

        public string LastTotalPollingCalls
        {
            get
            {
                // A retry in progress replaces the call count text, e.g. RetryCount 2 gives
                // "Polling failed retry count: 2"; otherwise "1" gives "1 call" and "3" gives "3
                // calls".
                if (this.RetryCount > 0)
                {
                    return string.Format("Polling failed retry count: {0}", this.RetryCount);
                }
                else if (!string.IsNullOrEmpty(this._lastTotalPollingCalls)
                         && int.Parse(_lastTotalPollingCalls) > 0)
                {
                    if (_lastTotalPollingCalls == "1")
                    {
                        return _lastTotalPollingCalls + " call";
                    }
                    else
                    {
                        return _lastTotalPollingCalls + " calls";
                    }
                }
                else
                    return "";
            }
            set
            {
                this._lastTotalPollingCalls = value;
                this.RaisePropertyChanged("LastTotalPollingCalls");
            }
        }

        public int RetryCount
        {
            get
            {
                return this._retryCount;
            }

            set
            {
                this._retryCount = value;
                this.RaisePropertyChanged("RetryCount");
                // StatusText is raised as well because its getter switches to a retry message once
                // RetryCount exceeds 1.
                this.RaisePropertyChanged("StatusText");
            }
        }

        public string LastTotalPollingTimeMs
        {
            get
            {
                if (!string.IsNullOrEmpty(this._lastTotalPollingTimeMs)
                    && int.Parse(_lastTotalPollingTimeMs) > 0)
                {
                    return this._lastTotalPollingTimeMs ?? "";
                }
                else
                    return "";
            }
            set
            {
                this._lastTotalPollingTimeMs = value;
                this.RaisePropertyChanged("LastTotalPollingTimeMs");
                // LastPollingMessage reads this field, so it is refreshed whenever the time is
                // set.
                this.RaisePropertyChanged("LastPollingMessage");
            }
        }
        public string LastPollingMessage
        {
            get
            {
                // Built only when at least one call was made; any parse or format failure is
                // caught and shown as a fixed error text.
                if (!string.IsNullOrEmpty(this._lastTotalPollingCalls)
                    && int.Parse(_lastTotalPollingCalls) > 0)
                {
                    try
                    {
                        var currTime = DateTime.Now.ToString("HH:mm:ss.fff");
                        var pollPlural = (int.Parse(_lastTotalPollingCalls) == 1 ? "poll" : "polls");
                        // With 3 calls, 120 registers and 45 ms this reads "HH:mm:ss.fff: 3 polls
                        // collected 120 values in 45ms"; the "#,000" format pads 5 values to "005"
                        // and groups 1234 as "1,234" in cultures that use a comma.
                        return string.Format("{0}: {1} {2} collected {3:#,000} values in {4:#,###}ms", currTime, this._lastTotalPollingCalls, pollPlural, int.Parse(this._lastTotalPollingNumberOfRegisters), int.Parse(this._lastTotalPollingTimeMs));
                    }
                    catch (Exception)
                    {
                        return "Error showing polling message";
                    }
                }
                else
                    return "";
            }
        }

        public string IPAddress
        {
            get { return string.IsNullOrEmpty(this._ip) ? "192.168.0.1" : this._ip; }
            set
            {
                // Assigning the same address does nothing, so it neither stops polling nor
                // rewrites the registry.
                if (this._ip == value)
                {
                    return;
                }

                this._ip = value;
                // Changing the address while polling turns polling off, which disposes the client
                // connected to the old address.
                if (this.IsEnabled)
                {
                    this.IsEnabled = false;
                }
                // CreateSubKey opens the key when it exists and creates it otherwise; the using
                // block closes it after the single write.
                using (RegistryKey rkey = Registry.CurrentUser.CreateSubKey("Software\\BELMETO Systems\\ModbusDemo"))
                {
                    rkey.SetValue("IP", this._ip);
                }
                this.RaisePropertyChanged("IPAddress");
            }
        }

        public ModbusClient MBClient
        {
            get
            {
                // The getter never returns null: after DisableModBusClient sets the field to null,
                // the next read creates an unconnected client with empty host and port.
                if (_MBClient == null)
                {
                    _MBClient = new ModbusClient("", "");
                }

                return this._MBClient;
            }
            set
            {
                this._MBClient = value;
                this.RaisePropertyChanged("MBClient");
            }
        }
        public long PollCount
        {
            get
            {
                return this._PollCount;
            }
            set
            {
                this._PollCount = value;
                this.RaisePropertyChanged("PollCount");
            }
        }
        public string Port
        {
            get
            {
                return this._Port;
            }
            set
            {
                this._Port = value;
                this.RaisePropertyChanged("Port");
            }
        }

        public ModbusConnectionType ConnectionType
        {
            get => _modbusConnectionType; 
            set
            {
                _modbusConnectionType = value;
                this.RaisePropertyChanged("ConnectionType");

                // make sure radio buttons are updated
                this.RaisePropertyChanged("IsTcpConnectionType");
                this.RaisePropertyChanged("IsRtuConnectionType");
            }
        }

        public Boolean IsTcpConnectionType
        {
            get => _modbusConnectionType == ModbusConnectionType.TCP;
            // Setting false selects RTU, so the TCP radio button alone can drive both choices;
            // ConnectionType then raises change events for both radio properties.
            set
            {
                // changed
                if (value)
                {
                    this.ConnectionType = ModbusConnectionType.TCP;
                } else
                {
                    this.ConnectionType = ModbusConnectionType.RTU;
                }
            }
        }

        public Boolean IsRtuConnectionType
        {
            get => _modbusConnectionType == ModbusConnectionType.RTU;
        }

        public string RtuComPort
        {
            get => _rtuComPort;
            set
            {
                _rtuComPort = value;
                // Each RTU setter persists its value as a string under the same registry key,
                // which the constructor reads back on the next start.
                using (RegistryKey rkey = Registry.CurrentUser.CreateSubKey("Software\\BELMETO Systems\\ModbusDemo"))
                {
                    rkey.SetValue("RtuComPort", _rtuComPort);
                }
                this.RaisePropertyChanged("RtuComPort");
            }
        }

        public Parity RtuParity
        {
            get => _rtuParity;
            set
            {
                _rtuParity = value;
                using (RegistryKey rkey = Registry.CurrentUser.CreateSubKey("Software\\BELMETO Systems\\ModbusDemo"))
                {
                    rkey.SetValue("RtuParity", _rtuParity.ToString());
                }
                this.RaisePropertyChanged("RtuParity");
            }
        }

        public int RtuClientId
        {
            get => _rtuClientId;
            set
            {
                this._rtuClientId = value;
                using (RegistryKey rkey = Registry.CurrentUser.CreateSubKey("Software\\BELMETO Systems\\ModbusDemo"))
                {
                    rkey.SetValue("RtuClientId", _rtuClientId.ToString());
                }
                this.RaisePropertyChanged("RtuClientId");
            }
        }

        public string RtuParityValue
        {
            get => _rtuParityValue;
            set
            {
                _rtuParityValue = value;
                bool changed = false;
                // Only the exact names "Even" and "Odd" update RtuParity and raise a change; any
                // other text is stored in the field but leaves the parity and registry as they
                // were.
                if (value == Parity.Even.ToString())
                {
                    RtuParity = Parity.Even;
                    changed = true;
                }
                else if (value == Parity.Odd.ToString())
                {
                    RtuParity = Parity.Odd;
                    changed = true;
                }
                if (changed)
                {
                    this.RaisePropertyChanged("RtuParityValue");
                }
            }
        }

        public StopBits RtuStopBits
        {
            get => _rtuStopBits;
            set
            {
                _rtuStopBits = value;
                using (RegistryKey rkey = Registry.CurrentUser.CreateSubKey("Software\\BELMETO Systems\\ModbusDemo"))
                {
                    // Stop bits are stored as "0", "1" or "2"; any other StopBits value is kept in
                    // the field but nothing is written.
                    if (_rtuStopBits == StopBits.None)
                    {
                        rkey.SetValue("RtuStopBits", "0");
                    } else if (_rtuStopBits == StopBits.One)
                    {
                        rkey.SetValue("RtuStopBits", "1");
                    } else if (_rtuStopBits == StopBits.Two)
                    {
                        rkey.SetValue("RtuStopBits", "2");
                    }
                   
                }
                this.RaisePropertyChanged("RtuStopBits");
            }
        }

        public string RtuStopBitsValue
        {
            get => _rtuStopBitsValue;
            set
            {
                _rtuStopBitsValue = value;   
                bool changed = false;
              // The inverse of the RtuStopBits setter's mapping; any other string is stored but
              // leaves RtuStopBits unchanged and raises no change.
              if (value == "0")
                {
                    RtuStopBits = StopBits.None;
                    changed = true;
                }
                else if (value == "1")
                {
                    RtuStopBits = StopBits.One;
                    changed = true;
                }
                else if (value == "2")
                {
                    RtuStopBits = StopBits.Two;
                    changed = true;
                }
                if (changed)
                {
                    this.RaisePropertyChanged("RtuStopBitsValue");
                }
            }
        }

        public int RtuBaudRate
        {
            get => _rtuBaudRate;
            set
            {
                _rtuBaudRate = value;
                using (RegistryKey rkey = Registry.CurrentUser.CreateSubKey("Software\\BELMETO Systems\\ModbusDemo"))
                {
                    rkey.SetValue("RtuBaudRate", _rtuBaudRate.ToString());
                }
                this.RaisePropertyChanged("RtuBaudRate");
            }
        }

        public int DefaultPollingIntervalMs
        {
            get => _defaultPollingIntervalMs;
            set
            {
                _defaultPollingIntervalMs = value;
                // Each change rebuilds the timer for the new interval, keeping it running if it
                // was running.
                this.InitializeTimer();
                this.RaisePropertyChanged("DefaultPollingIntervalMs");
            }
        }

        public bool Busy
        {
            get
            {
                return this._Busy;
            }
            set
            {
                this._Busy = value;
                this.RaisePropertyChanged("Busy");
            }
        }
        public string StatusText
        {
            get
            {
                // A single retry still shows the normal status; from the second retry on, e.g.
                // RetryCount 3, the text is "Polling failed retrying : 3".
                if (this.RetryCount > 1)
                {
                    return string.Format("Polling failed retrying : {0}", this.RetryCount);
                }
                else
                    return this._StatusText;
            }
            set
            {
                this._StatusText = value;
                // An empty string is stored as "Not Connected", which is how the status reads when
                // DisableModBusClient gets no message.
                if (this._StatusText == string.Empty)
                {
                    this._StatusText = "Not Connected";
                }
                this.RaisePropertyChanged("StatusText");
            }
        }
        public RegisterBlock SelectedRegisterBlock
        {
            get
            {
                return this._SelectedRegisterBlock;
            }
            set
            {
                // Reassigning the same block does nothing, so the data file keeps its name and the
                // item list is not rebuilt.
                if (this._SelectedRegisterBlock == value)
                {
                    return;
                }

                // Turning SaveToFile off closes every open data file; clearing the target file
                // name then makes the next write start a new file with a header, and saving is
                // switched back on if it was on.
                var wasOpen = this.SaveToFile;
                this.SaveToFile = false;
                this._SelectedRegisterBlock = value;
                this.RaisePropertyChanged("SelectedRegisterBlock");
                if (this.TargetDataFile != null)
                {
                    this.TargetDataFile.FileName = string.Empty;
                }
                if (wasOpen)
                {
                    this.SaveToFile = true;
                }
                
                // refresh UI BlockItems
                _blockItems = new ObservableCollection<RegisterBlockItem>();
                // The empty collection makes the BlockItems getter rebuild on its next read, since
                // it rebuilds whenever the cached list is empty.
                RaisePropertyChanged("BlockItems");
                RaisePropertyChanged("CallItems");
                RaisePropertyChanged("SlaveAddress");
            }
        }

        public ObservableCollection<RegisterBlock> AvailiableBlocks
        {
            get
            {
                // The filtered list is cached; with no server selected it is cached empty and
                // stays so until the setter clears it.
                if (_AvailiableBlocks != null)
                {
                    return this._AvailiableBlocks;
                }
                else
                {
                    _AvailiableBlocks = new ObservableCollection<RegisterBlock>();

                    foreach (RegisterBlock b in BlockDefinitions.RegisterBlocks)
                    {
                        if (SelectedServer != null)
                        {
                            if (b.ServerType == SelectedServer.ServerType)
                            {
                                _AvailiableBlocks.Add(b);
                            }
                        }
                    }
                    return this._AvailiableBlocks;
                }
            }
            set
            {
                this._AvailiableBlocks = value;
                // Clearing the cached items makes BlockItems rebuild for the new block list.
                this._blockItems = null;
                this.RaisePropertyChanged("AvailiableBlocks");
            }
        }

        public bool IsEnabled
        {
            get
            {
                return this._IsEnabled;
            }
            set
            {
                this._IsEnabled = value;
                // _timer must already exist here; the constructor builds it before it can set this
                // property to true.
                _timer.Enabled = value;

                this.RaisePropertyChanged("IsEnabled");
                this.RaisePropertyChanged("BlockItems");

               if (this._IsEnabled)
                {
                    if (this.TargetDataFile != null)
                    {
                        // Enabling starts a new data file for the session: with no file name the
                        // target is treated as missing in WriteRowToDataFile, which creates a file
                        // and writes the header.
                        this.TargetDataFile.FileName = string.Empty;
                    }

                    this.StartModbusClient();
                }
                else
                {
                    // Through the getter, Dispose acts on the current client or on a new
                    // unconnected one if the field was null.
                    this.MBClient.Dispose();

                    this.LastTotalPollingCalls = string.Empty;
                    this.LastTotalPollingNumberOfRegisters = string.Empty;
                    this.LastTotalPollingTimeMs = string.Empty;
                    this.StatusText = "Not Connected";
                }
            }
        }
        public bool SaveToFile
        {
            get
            {
                return this._SaveToFile;
            }
            set
            {
                this._SaveToFile = value;
                // Only turning saving off touches files; turning it on opens nothing until
                // WriteRowToDataFile runs.
                if (!this._SaveToFile)
                {
                    foreach (RegisterBlockDataFile file in this.DataFiles)
                    {
                        file.Close();
                    }
                }
                this.RaisePropertyChanged("SaveToFile");
            }
        }
        public byte SlaveAddress
        {
            get
            {
                // 0 is returned when no block is selected; the SelectedRegisterBlock setter raises
                // this name because the value follows the block.
                return (this._SelectedRegisterBlock == null ? (byte)0 : this._SelectedRegisterBlock.SlaveAddress);
            }
        }

        public List<RegisterBlockDataFile> DataFiles
        {
            get
            {
                return this._DataFiles;
            }
            set
            {
                this._DataFiles = value;
                this.RaisePropertyChanged("DataFiles");
            }
        }

        public void DisableModBusClient(string errorMessage = null)
        {
            // IsEnabled false stops the timer and disposes the client before the reference is
            // dropped; Error is set only when a message is given, and that message then replaces
            // the "Not Connected" status set by IsEnabled.
            this.IsEnabled = false;
            this.MBClient = null;
            this.Busy = false;
            if (!string.IsNullOrEmpty(errorMessage))
            {
                this.StatusText = errorMessage;
                this.Error = true;
            }
        }

        public ObservableCollection<RegisterBlockItem> BlockItems
        {
            get
            {
                // Rebuilds when missing or empty, so an empty result is rebuilt on every read; the
                // items are the same objects as in the blocks, so values copied in by
                // DisplayBlockItems show up without a rebuild.
                if (_blockItems == null || (_blockItems.Count == 0))
                {
                    _blockItems = new ObservableCollection<RegisterBlockItem>();
                    foreach (RegisterBlock b in BlockDefinitions.RegisterBlocks)
                    {
                        if (SelectedRegisterBlock != null)
                        {
                            // Group blocks whose descriptions start with "ALL" never add their own
                            // items; selecting "ALL" takes every other block of the same server
                            // type, and a named group takes the blocks ShouldAdd picks.
                            if (this.SelectedRegisterBlock.ServerType == b.ServerType && !b.Description.StartsWith(_allFileNamePart))
                            {
                                if ((SelectedRegisterBlock.Description == _allFileNamePart || SelectedRegisterBlock.Description == b.Description)
                                    || ShouldAddBecauseInAllGroup(b))
                                {
                                    foreach (RegisterBlockItem itm in b.Items)
                                    {
                                        _blockItems.Add(itm);
                                    }
                                }
                            }                           
                        }
                    }
                }
                   
                return _blockItems;
          
            }
            set { _blockItems = value; }
        }

        /// <summary>
        /// True when the block belongs to whichever group block is selected; each ShouldAdd case
        /// first requires the selected description to equal its group name, so at most one case can
        /// match.
        /// </summary>
        public bool ShouldAddBecauseInAllGroup(RegisterBlock blk)
        {
            return ShouldAdd(blk, _allMeasurements)
                || ShouldAdd(blk, _allMeasurements1Second)
                || ShouldAdd(blk, _allStatsMet)
                || ShouldAdd(blk, _allScaledMet)
                || ShouldAdd(blk, _allDiagnosticsMet);
        }

        /// <summary>
        /// SelectedRegisterBlock must not be null, since every case reads its Description; the
        /// callers in this class check that first.
        /// </summary>
        public bool ShouldAdd(RegisterBlock blk, string allName )
        {
            switch (allName)
            {
                case _allMeasurements:
                    return  blk.Description != _allMeasurements
                            && SelectedRegisterBlock.Description == _allMeasurements
                            && _blocksThatAreNotMeasurements.Contains(blk.Description) == false;
                // Same as the measurements group, with any block whose description contains
                // "Stats" also left out, e.g. a block described as "Analog Stats".
                case _allMeasurements1Second:
                    return  blk.Description != _allMeasurements1Second
                            && SelectedRegisterBlock.Description == _allMeasurements1Second 
                            && _blocksThatAreNotMeasurements.Contains(blk.Description) == false
                            && blk.Description.Contains("Stats") == false;
                // Picks the configuration block and blocks whose description ends with "Stats",
                // for any server type of the selection.
                case _allStatsMet:
                    return blk.Description != _allStatsMet
                            && SelectedRegisterBlock.Description == _allStatsMet
                            && (blk.Description.Contains("Configuration") || blk.Description.EndsWith("Stats"));
                // Limited to the LogrMet server type: configuration blocks and blocks ending in
                // "Scaled".
                case _allScaledMet:
                    return blk.Description != _allScaledMet
                           && SelectedRegisterBlock.Description == _allScaledMet
                           && blk.ServerType == ModbusServerEnum.LogrMet
                           && (blk.Description.Contains("Configuration") || blk.Description.EndsWith("Scaled"));
                // Limited to the LogrMet server type and to the six descriptions listed by exact
                // match.
                case _allDiagnosticsMet:
                    return blk.Description != _allDiagnosticsMet
                        && SelectedRegisterBlock.Description == _allDiagnosticsMet
                        && blk.ServerType == ModbusServerEnum.LogrMet
                        && ( blk.Description.Equals("Configuration") ||
                                blk.Description.Equals("Analog Diagnostics") ||
                                blk.Description.Equals("Serial Diagnostics") ||
                                blk.Description.Equals("OP V Registers") ||
                                 blk.Description.Equals("Counter Diagnostics") ||
                                 blk.Description.Equals("Battery Charger")
                            );
            }

            return false;
        } 

        public List<ModbusClientCallData> CallItems
        {
            get
            {
                List<ModbusClientCallData> items = new List<ModbusClientCallData>();
                // An empty list when nothing is selected; the SelectedRegisterBlock setter and
                // each poll raise this name so the list is rebuilt.
                if (this.SelectedRegisterBlock == null)
                {
                    return items;
                }
                foreach (RegisterBlock blk in BlockDefinitions.RegisterBlocks)
                {
                    // While the client reports an error no calls are listed, which reads through
                    // MBClient and so may create a placeholder client.
                    if (this.SelectedRegisterBlock.ServerType == blk.ServerType && !blk.Description.StartsWith(_allFileNamePart)                        
                        && !MBClient.Error)
                    {
                        if ( SelectedRegisterBlock.Description == blk.Description
                            || SelectedRegisterBlock.Description == _allFileNamePart
                            || ShouldAddBecauseInAllGroup(blk))
                        {
                            List<ModbusClientCallData> calls = blk.Calls;
                            // Blocks never polled have no cached calls, so the client is asked to
                            // build them with no start time or stopwatch and true as last
                            // argument, and only the resulting Calls are kept; a poll later stores
                            // real calls in blk.Calls.
                            if (calls == null || blk.Calls.Count == 0)
                            {
                                calls = this.MBClient.GetRegisters(blk, null, null, true).Calls;
                            }
                            foreach (ModbusClientCallData d in calls)
                            {
                                items.Add(d);
                            }
                        }                        
                    }                   
                }

                return items;
            }
        }

        public string ApplicationVersionNumber
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        public ObservableCollection<ModbusServerType> ServerTypeList
        {
            get
            {
                return this._ServerTypeList;
            }
            set
            {
                this._ServerTypeList = value;
                this.RaisePropertyChanged("ServerTypeList");
            }
        }

        public ModbusServerType SelectedServer
        {
            get
            {
                return this._SelectedServer;
            }
            set
            {
                if (value != this._SelectedServer)
                {
                    this._SelectedServer = value;

                   this.AvailiableBlocks = null;
                    this.RaisePropertyChanged("SelectedServer");

                    // Every case sets 1000 ms; the setter rebuilds the timer and
                    // DefaultPollingIntervalMs is raised again after the setting is saved.
                    switch (this._SelectedServer.ServerType)
                    {
                        case ModbusServerEnum.Symphonie_Plus3: { DefaultPollingIntervalMs = 1000; }; break;
                        case ModbusServerEnum.Symphonie_PRO: { DefaultPollingIntervalMs = 1000; }; break;
                        case ModbusServerEnum.Other: { DefaultPollingIntervalMs = 1000; }; break;
                        case ModbusServerEnum.Spidar_1x: { DefaultPollingIntervalMs = 1000; }; break;
                        case ModbusServerEnum.Logr_Rev1:
                        case ModbusServerEnum.Logr_Rev2:
                        case ModbusServerEnum.Logr_NEA:
                        case ModbusServerEnum.LogrMet:
                            { DefaultPollingIntervalMs = 1000; }
                            break;
                        default: { DefaultPollingIntervalMs = 1000; }; break;
                    }

                    Properties.Settings.Default.LastServerType = this._SelectedServer.ServerType.ToString();
                    Properties.Settings.Default.Save();
                    this.RaisePropertyChanged("DefaultPollingIntervalMs");
                }
                // Runs on every assignment, even when the server is unchanged, so reassigning the
                // current server moves the selection to its first block.
                this.SelectFirstBlock();
            }
        }
        public RegisterBlockDataFile TargetDataFile
        {
            get
            {
                return this._TargetDataFile;
            }
            set
            {
                this._TargetDataFile = value;
                this.RaisePropertyChanged("TargetDataFile");
            }
        }
        public string TargetErrorFileName
        {
            get
            {
                // The error log sits beside the data file with ".txt" replaced by ".log"; with no
                // target file there is no log name and WriteRowToErrorFile writes nothing.
                if (this._TargetDataFile == null)
                {
                    return null;
                }
                else
                    return this._TargetDataFile.FileName.Replace(".txt", ".log");
            }
        }

        /// <summary>
        /// Takes the first block of the server type in definition order; if none exists the
        /// selection is left as it was.
        /// </summary>
        private void SelectFirstBlock()
        {
            foreach (RegisterBlock b in BlockDefinitions.RegisterBlocks)
            {
                if (b.ServerType == this.SelectedServer.ServerType)
                {
                    this.SelectedRegisterBlock = b;
                    break;
                }
            }
        }


        private void StartModbusClient()
        {
            this.Busy = true;
            this.Error = false;
            this.StatusText = "Connecting";
            this.PollCount = 0;
            try
            {
                // The handler is attached once, when the worker is created, so reconnects do not
                // add it again.
                if (connectWorker == null)
                {
                    connectWorker = new BackgroundWorker();
                    connectWorker.DoWork += connectWorker_DoWork;
                }

                // The connect itself runs on the worker thread through connectWorker_DoWork; the
                // result arrives later in ModbusClientConnectedHandler.
                connectWorker.RunWorkerAsync();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                this.DisableModBusClient("Unable to connect on port " + this.Port + "\r\n\r\nSocketException:\r\n" + e.Message);
            }
            catch (Exception e)
            {
                this.DisableModBusClient(e.Message);
            }
        }

        public void CancelConnect()
        {
            // Disabling first makes ModbusClientConnectedHandler ignore a connect that completes
            // afterwards, because it returns when IsEnabled is false.
            this.DisableModBusClient("User Canceled Connection Attempt");
            this.Error = true;
        }

        void connectWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // A new client is built on every connect from the current settings, replacing the one
            // that IsEnabled or DisableModBusClient disposed.
            if (this.ConnectionType == ModbusConnectionType.TCP)
            {
                this.MBClient = new ModbusClient(this.IPAddress, this.Port);
            }
            else if (ConnectionType == ModbusConnectionType.RTU) {
                this.MBClient = new ModbusClient(this.RtuComPort, this.RtuParity, this.RtuBaudRate, this.RtuStopBits, this.RtuClientId);
            }
          
            // The handler is attached before Connect so the completion event of this attempt
            // reaches it.
            this.MBClient.ConnectAttemptCompleted += new EventHandler(this.ModbusClientConnectedHandler);
            this.MBClient.Connect();

        }

        private void ModbusClientConnectedHandler(object obj, EventArgs e)
        {
            // A connect that finishes after polling was turned off, for example by CancelConnect
            // or an address change, leaves the status as it is.
            if (!IsEnabled)
            {
                return;
            }

                this.Busy = false;
                
                // On success only the status changes; polling then starts with the next timer
                // tick, since OnTimer requires a connected client.
                if (this.MBClient != null && this.MBClient.Connected)
                {
                    if (ConnectionType == ModbusConnectionType.TCP)
                    {
                        this.StatusText = "Connected on port " + this.Port;
                    } else
                    {
                        this.StatusText = $"Connected on {_rtuComPort} at {_rtuBaudRate}";
                    }                    
                }
                else
                {
                    this.Error = true;
                    // The client's own message is shown when it has one, otherwise "Connection
                    // Failed".
                    if (this.MBClient == null || String.IsNullOrEmpty(this.MBClient.ErrorMessage))
                    {
                        this.DisableModBusClient("Connection Failed");
                    }
                    else
                    {
                        this.DisableModBusClient(this.MBClient.ErrorMessage);
                    }
                }
        }

        private void StartWinDump()
        {
            // Launches at most once per instance and only when the application enabled capture; it
            // is called after each written row, so the data file already has a name.
            if (this.WinDumpProcess == null && this.StartWinDumpAttemptCount == 0 && App.WinDump != null && App.WinDump.Value == true)
            {
                foreach (RegisterBlockDataFile dataFile in this.DataFiles)
                {
                    if (dataFile.FileName != null)
                    {
                        // The capture file takes the data file's path with ".pcap" for ".txt", and
                        // the first data file with a name is used.
                        var dumpFile = dataFile.FileName.Replace(".txt", ".pcap");
                        string fileName = AppCode.AssemblyLocation + "\\windump.exe";
                        string arguments = "-i " + App.WinDumpInterface + " -w \"" + dumpFile + "\"";
                        try
                        {
                            this.WinDumpProcess = Process.Start(fileName, arguments);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("{0}\r\n{1}\r\n{2}\r\n{3}", "Error starting windump.exe", fileName, arguments, e.Message);
                        }
                        // Counted even when Process.Start throws, so a failed launch is not tried
                        // again.
                        this.StartWinDumpAttemptCount++;
                        break;
                    }
                }
            }
        }
        private void DisplayBlockItems()
        {
            // With nothing selected the pass reads nothing, but the change events at the end are
            // still raised.
            if (this.SelectedRegisterBlock != null)
            {
                try
                {
                    List<RegisterBlock> blocks = new List<RegisterBlock>();
                    // One start time and stopwatch are shared by every block read in this pass and
                    // passed to each GetRegisters call.
                    MicroStopwatch stopwatch = new MicroStopwatch();
                    stopwatch.Start();
                    DateTime start = DateTime.Now;
                    int totalTime = 0, totalCalls = 0, totalRegisters = 0;
                    List<RegisterBlock> rejectedCalculatedBlocks = new List<RegisterBlock>();

                    bool didProcess = false;
                    foreach (RegisterBlock blk in BlockDefinitions.RegisterBlocks)
                    {
                        // Any block whose upper-cased description contains "ALL" anywhere is
                        // skipped here, a wider test than the StartsWith used by BlockItems and
                        // CallItems; once the client reports an error the remaining blocks are
                        // skipped.
                        if (MBClient != null && this.SelectedRegisterBlock.ServerType == blk.ServerType 
                            && !blk.Description.ToUpper().Contains(_allFileNamePart) && blk.Description != _allMeasurements
                            && !MBClient.Error)
                        {
                            // The same selection rule as BlockItems, so the blocks read are the
                            // blocks whose items are shown.
                            if ( this.SelectedRegisterBlock.Description == _allFileNamePart 
                                || this.SelectedRegisterBlock.Description == blk.Description || ShouldAddBecauseInAllGroup(blk))
                            {
                                didProcess = true;
                                var result = this.MBClient.GetRegisters(blk, start, stopwatch, false);
                                // When the client reports it is retrying, the pass counts a retry,
                                // appends the client's message to the error log, disposes and
                                // reconnects the client and leaves the block loop; blocks read
                                // earlier in this pass still go into the totals and the row.
                                if (MBClient.Retrying)
                                {
                                    RetryCount++;
                                    WriteRowToErrorFile(MBClient.RetryingMessage);
                                    Console.WriteLine(string.Format("Attempt {0} to connect to the socket",RetryCount));
                                    MBClient.Dispose();
                                    MBClient.Connect();
                                    break;
                                }

                                // A read that is not retrying ends the retry run; the test avoids
                                // raising change events on every read when the count is already
                                // zero.
                                if (RetryCount != 0)
                                {
                                    RetryCount = 0;
                                }

                                // An illegal data address on a block longer than its layout
                                // without serial channels trims all such blocks in the
                                // definitions, clears the error so this pass is not treated as
                                // failed, and leaves the loop; the next tick reads the shorter
                                // blocks.
                                if (MBClient.ErrorCode == ModbusClient.ModbusExceptionIllegalDataAddressCode && ContainsIncompatibleChannelRegisters(blk))
                                {
                                    RemoveIncompatibleSerialChannelRegisters();
                                    MBClient.Error = false;
                                    break;
                                }

                                // A calculated block rejected with an illegal data address is
                                // remembered and removed after the loop; the cleared error lets
                                // the pass finish normally.
                                if (MBClient.ErrorCode == ModbusClient.ModbusExceptionIllegalDataAddressCode && IsCalculatedChannelBlock(blk))
                                {
                                    rejectedCalculatedBlocks.Add(blk);
                                    MBClient.Error = false;
                                    break;
                                }
                                // set the calls for the requested block
                                blk.Calls = result.Calls;

                                if (result.Data == null)
                                {
                                    // The poll ends here, and the client's error disables it
                                    // after the loop, with the client that failed.
                                    break;
                                }
                                else
                                {
                                    // Register i of an item comes from result.Data[item.Offset +
                                    // i], and the first two bytes that BitConverter gives for it
                                    // go to item.Data at 2*i and 2*i+1; an item at offset 10 with
                                    // 2 registers takes Data[10] and Data[11] into bytes 0 to 3.
                                    foreach (RegisterBlockItem item in blk.Items)
                                    {
                                        for (int i = 0; i < item.NumberOfRegisters; i++)
                                        {
                                            byte[] val = BitConverter.GetBytes(result.Data[item.Offset + i]);
                                            item.Data[i * 2] = val[0];
                                            item.Data[i * 2 + 1] = val[1];
                                        }
                                        item.DataUpdated();
                                    }
                                    blocks.Add(blk);
                                    // Durations are strings parsed per call and summed, e.g. calls
                                    // of "12" and "8" ms add 20 to the total, which
                                    // LastPollingMessage shows.
                                    totalTime = totalTime + blk.Calls.Sum(x => Int32.Parse(x.Duration));
                                    totalRegisters = totalRegisters + blk.Calls.Sum(x => x.NumberOfRegisters);
                                    totalCalls = totalCalls + blk.Calls.Count;  
                                }
                            }                          
                        }
                        // Ends the pass once a retry is in progress on a pass that read at least
                        // one block.
                        if (MBClient.Retrying && didProcess)
                        {
                            break;
                        }
                    }
                    // Totals are published even for a pass cut short, so the status shows what was
                    // actually read.
                    LastTotalPollingTimeMs = totalTime.ToString();
                    LastTotalPollingCalls = totalCalls.ToString();
                    LastTotalPollingNumberOfRegisters = totalRegisters.ToString();

                    // remove the calculated blocks that the device rejected
                    if (rejectedCalculatedBlocks.Any())
                    {
                        // Removal waits until after the loop so the definitions are not changed
                        // while they are being enumerated.
                        foreach(RegisterBlock blk in rejectedCalculatedBlocks)
                        {
                            BlockDefinitions.RegisterBlocks.Remove(blk);
                        }
                        // Clearing the block list makes the AvailiableBlocks getter rebuild it
                        // without the removed blocks and clears the cached items.
                        AvailiableBlocks = null;
                    }
                    
                    if (MBClient != null)
                    {
                        // A pass without a client error writes the row; an error left on the
                        // client turns polling off with the client's message.
                        if (MBClient.Error == false)
                        {
                            this.WriteRowToDataFile(blocks);
                            this.StartWinDump();

                        }
                        else
                        {
                            this.DisableModBusClient(MBClient.ErrorMessage);
                        }
                    }
                }
                catch (Modbus.SlaveException ex)
                {
                    this.DisableModBusClient(ex.Message);
                }
                catch (Exception ex)
                {
                    this.DisableModBusClient(ex.Message);
                }
            }
            // Raised after every pass so the displayed items and calls reflect the values and
            // calls stored above.
            this.RaisePropertyChanged("BlockItems");
            this.RaisePropertyChanged("CallItems");

        }

        private void RemoveIncompatibleSerialChannelRegisters()
        {
            foreach (RegisterBlock blk in BlockDefinitions.RegisterBlocks)
            {
                // A block is trimmed only when its start address matches one of the three
                // addresses; the counts kept are the class fields for the one-second and
                // statistical layouts and the counter count for the diagnostics block.
                if (blk.StartingAddress == BlockDefinitions.OneSecondDataRegisterAddress)
                {
                    RemoveItemsFromBlock(blk, NumberOfOneSecondExcludingSerialChannels);
                }

                if (blk.StartingAddress == BlockDefinitions.StatisticalDataRegisterAddress)
                {
                    RemoveItemsFromBlock(blk, NumberOfStatisticalExcludingSerialChannels);
                }

                if (blk.StartingAddress == BlockDefinitions.CountDiagnosticDataRegisterAddress)
                {
                    RemoveItemsFromBlock(blk, BlockDefinitions.CountRegistersBeforeTimeZoneOffset);
                }
            }
        }

        private static void RemoveItemsFromBlock(RegisterBlock blk, int countExcludingSerialChannels)
        {
            // Keeps the first countExcludingSerialChannels items in a new collection, e.g. 30
            // items with a count of 27 keeps items 0 to 26; a block already at or below the count
            // is left unchanged.
            if (blk.Items.Count > countExcludingSerialChannels)
            {
                var itemsToKeep = blk.Items;
                if (blk.Items.Count > countExcludingSerialChannels)
                {
                    blk.Items = new ObservableCollection<RegisterBlockItem>();
                    for (int i = 0; i < countExcludingSerialChannels; i++)
                    {
                        blk.Items.Add(itemsToKeep[i]);
                    }
                }
            }
        }

        /// <summary>
        /// True only for a block at one of the three trimmable addresses that still has more items
        /// than its trimmed count, so after a trim the same error does not trigger another trim.
        /// </summary>
        private bool ContainsIncompatibleChannelRegisters(RegisterBlock blk)
        {
            if (blk.StartingAddress == BlockDefinitions.OneSecondDataRegisterAddress)
            {
                if (blk.Items.Count > NumberOfOneSecondExcludingSerialChannels)
                {
                    return true; 
                }
            }

            if (blk.StartingAddress == BlockDefinitions.StatisticalDataRegisterAddress)
            {
                if (blk.Items.Count > NumberOfStatisticalExcludingSerialChannels)
                {
                    return true;
                }
            }

            if (blk.StartingAddress == BlockDefinitions.CountDiagnosticDataRegisterAddress)
            {
                if (blk.Items.Count > BlockDefinitions.CountRegistersBeforeTimeZoneOffset)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The two calculated blocks are recognised by start address alone, whatever their item
        /// count.
        /// </summary>
        private bool IsCalculatedChannelBlock(RegisterBlock blk)
        {
            if ( blk.StartingAddress == BlockDefinitions.OneSecondCalculatedRegisterAddress ||
                blk.StartingAddress == BlockDefinitions.StatisticalCalculatedRegisterAddress
                )
            {
                return true;
            }
            return false;
        }

        private void WriteRowToDataFile(List<RegisterBlock> blocks)
        {

            // Nothing is written unless saving is on and at least one block was read; the target
            // is looked up again for each row.
            if (this.SaveToFile && blocks != null && blocks.Count > 0)
            {
                this.TargetDataFile = null;
                foreach (RegisterBlockDataFile file in this.DataFiles)
                {
                    // A multi-block poll writes to whichever aggregate ("ALL…") file is listed,
                    // and the last match wins. A single-block poll needs a file with the same
                    // server type and the name that a new file gets below.
                    if (blocks.Count > 1) {
                        if (file.BlockDescription == _allFileNamePart
                            || file.BlockDescription == _allMeasurementsFileNamePart
                            || file.BlockDescription == _allMeasurements1SecondFileNamePart
                            || file.BlockDescription == _allDiagMetFileNamePart
                            || file.BlockDescription == _allScaledMetFileNamePart
                            || file.BlockDescription == _allStatsMetFileNamePart)
                        {
                            this.TargetDataFile = file;
                        }
                    }
                    else
                    {
                        if (file.ServerType == this.SelectedServer.ServerType && file.BlockDescription == this.SelectedRegisterBlock.Description.Replace("Measurements", "Meas").Replace(" ", ""))
                        {
                            this.TargetDataFile = file;
                        }                        
                    }                   
                }
                // A header is written only when a new file is made, which happens when no listed
                // file matched or the matched file's name does not exist on disk, as after it was
                // cleared.
                var writeHeader = this.TargetDataFile == null || !File.Exists(this.TargetDataFile.FileName);
                if (writeHeader)
                {
                    // A single block described as "Analog Config 1" becomes "AnalogConfig1"; a
                    // group block such as "ALL - Measurements" becomes "ALL-Meas", which the
                    // multi-block lookup above then matches.
                    var blockName = this.SelectedRegisterBlock.Description.Replace("Measurements", "Meas").Replace(" ", "");
                    this.TargetDataFile = new RegisterBlockDataFile(this.SelectedServer.ServerType, blockName);
                    this.DataFiles.Add(this.TargetDataFile);
                }

                var headers = new List<string>();
                var row = new List<string>();
                foreach (RegisterBlock blk in blocks)
                {
                    // Header cells and data cells are built in the same block order, so each
                    // tab-separated column lines up with its header.
                    if (writeHeader)
                    {
                        headers.Add(blk.ToHeader());
                    }

                    row.Add(blk.ToString());
                }

                var ipFilePart = this.IPAddress.Replace(".", "_") + "_";
                if (headers.Count > 0)
                {
                    this.TargetDataFile.WriteLine(string.Join("\t", headers.ToArray()), ipFilePart, this._modbusConnectionType);
                }
                this.TargetDataFile.WriteLine(string.Join("\t", row.ToArray()), ipFilePart, this._modbusConnectionType);

            }
        }

        private void WriteRowToErrorFile(string retryingError)
        {
            // Appends one line of local time, a tab and the message; an empty or missing log name
            // skips the write.
            if (!string.IsNullOrEmpty(this.TargetErrorFileName))
            {
                File.AppendAllText(this.TargetErrorFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + retryingError + Environment.NewLine);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propName)
        {
            // The handler is read twice here, with no local copy between the test and the call.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }



        private void InitializeTimer()
        {
            // The interval is passed as the millisecond setting times 1000, so the default of 1000
            // ms becomes 1,000,000. Each call builds a new timer and attaches the handler to it.
            // The old timer is stopped, and the new one runs if the old one did.
            bool wasEnabled = _timer != null && _timer.Enabled;
            if (_timer != null)
            {
                _timer.Enabled = false;
            }
            _timer = new MicroTimer(this.DefaultPollingIntervalMs * 1000);
            _timer.MicroTimerElapsed += new MicroTimer.MicroTimerElapsedEventHandler(OnTimer);
            _timer.Enabled = wasEnabled;
        }

        ///<summary>
        /// When the times elapses perform the read operation.
        ///</summary>
        private void OnTimer(object sender, EventArgs e)
        {        
            // Debug.WriteLine is compiled in because the file defines DEBUG at its top.
            Debug.WriteLine("Timer: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // Ticks do nothing until polling is enabled and the client reports connected, so ticks
            // during the background connect are skipped.
            if (IsEnabled && MBClient != null && MBClient.Connected)
            {
                // A tick that arrives while a read is running is not queued; it only sets the
                // flag, so any number of such ticks cause one extra read.
                if (performingRead)
                {
                    this.pollTimerIgnored = true;
                    return;
                }
                performingRead = true;                
                this.DisplayBlockItems();
                PollCount++;
                performingRead = false;

                // The extra read runs immediately by calling OnTimer again, which repeats only if
                // another tick arrived during that read.
                if (pollTimerIgnored)
                {
                    this.pollTimerIgnored = false;
                    this.OnTimer(null, null);
                }
            }
        }
    }
}
