namespace iPackAccessDemoClient.Models
{
    /// <summary>
    /// One read of a block. Time and Duration stay empty until the call is made.
    /// </summary>
    public class ModbusClientCallData
    {
        public ModbusClientCallData(string description, int startAddress, int numberOfRegisters)
        {
            this.Description = description;
            this.StartAddress = startAddress;
            this.NumberOfRegisters = numberOfRegisters;
        }

        public string Description { get; private set; }
        public int StartAddress { get; private set; }
        public int NumberOfRegisters { get; private set; }

        /// <summary>
        /// When the call started, HH:mm:ss.fff.
        /// </summary>
        public string Time { get; set; }

        /// <summary>
        /// Whole milliseconds as text.
        /// </summary>
        public string Duration { get; set; }
    }
}
