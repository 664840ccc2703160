/*
 * Builds the fixed list of register blocks for two server types once, in the static initializer,
 * with each block's item offsets packed in the order AddItem is called. Helpers add the shared
 * parts: a four-register configuration block, the six date-time registers that open every data
 * block, and two-register values for each channel. Each server type ends with group entries that
 * carry a name and address 0 but no items.
 */
using iPackAccessDemoClient.Models.Enums;
using System.Collections.Generic;

namespace iPackAccessDemoClient.Models
{
    /// <summary>
    /// The register map of each server type. Every data block starts with the date-time
    /// registers; the serial-channel items come last, after the digital and analog ones.
    /// </summary>
    public static class BlockDefinitions
    {
        /// <summary>
        /// Channel counts set how many item groups each data block gets; changing one shifts every
        /// later offset in that block.
        /// </summary>
        public const int NumDigitalChannels = 2;
        public const int NumAnalogChannels = 3;
        public const int NumSerialChannels = 2;
        public const int NumCalculatedChannels = 2;
        public const int NumberOfDateTimeRegisters = 6;
        /// <summary>
        /// The count items fill offsets 0 to 3, so Time Zone Offset lands at offset 4, which is
        /// address 3004.
        /// </summary>
        public const int CountRegistersBeforeTimeZoneOffset = 4;

        /// <summary>
        /// Starting Modbus addresses of the data blocks; an item's address is the block address
        /// plus its offset.
        /// </summary>
        public const int OneSecondDataRegisterAddress = 1500;
        public const int OneSecondCalculatedRegisterAddress = 2000;
        public const int StatisticalDataRegisterAddress = 2500;
        public const int StatisticalCalculatedRegisterAddress = 2800;
        public const int CountDiagnosticDataRegisterAddress = 3000;

        private static readonly string[] DateTimeNames = { "Year", "Month", "Day", "Hour", "Minute", "Second" };
        private static readonly string[] Stats = { "Avg", "SD", "Max", "Min" };

        /// <summary>
        /// Shared by every caller, and built in full before first use.
        /// </summary>
        public static List<RegisterBlock> RegisterBlocks = CreateRegisterBlocks();

        private static List<RegisterBlock> CreateRegisterBlocks()
        {
            var blocks = new List<RegisterBlock>();
            ModbusServerEnum pro = ModbusServerEnum.Symphonie_PRO;
            blocks.Add(Configuration(pro, 0));

            // Example: six date-time registers at offsets 0 to 5, then Digital 1 and 2 at 6 and 8,
            // Analog 1 to 3 at 10, 12 and 14, and Serial 1 and 2 at 16 and 18. That gives 20
            // registers at addresses 1500 to 1519.
            var oneSecond = DataBlock(pro, "1 Second Data", OneSecondDataRegisterAddress);
            AddChannels(oneSecond, "Digital", NumDigitalChannels, "");
            AddChannels(oneSecond, "Analog", NumAnalogChannels, "");
            AddChannels(oneSecond, "Serial", NumSerialChannels, "");
            blocks.Add(oneSecond);

            var stats = DataBlock(pro, "10 Minute Stats", StatisticalDataRegisterAddress);
            // Digital channels carry an extra Gust value: 6 + 2×5×2 + 3×4×2 + 2×4×2 gives 66
            // registers for the whole block.
            AddChannels(stats, "Digital", NumDigitalChannels, "Avg", "SD", "Max", "Min", "Gust");
            AddChannels(stats, "Analog", NumAnalogChannels, Stats);
            AddChannels(stats, "Serial", NumSerialChannels, Stats);
            blocks.Add(stats);

            var calculated = DataBlock(pro, "1 Second Calculated", OneSecondCalculatedRegisterAddress);
            // Six date-time registers plus two two-register values give 10 registers, starting at
            // 2000.
            AddChannels(calculated, "Calculated", NumCalculatedChannels, "");
            blocks.Add(calculated);

            var calculatedStats = DataBlock(pro, "Calculated Stats", StatisticalCalculatedRegisterAddress);
            AddChannels(calculatedStats, "Calculated", NumCalculatedChannels, Stats);
            blocks.Add(calculatedStats);

            var counters = new RegisterBlock(pro, "Counter Diagnostics", CountDiagnosticDataRegisterAddress);
            for (int i = 1; i <= CountRegistersBeforeTimeZoneOffset; i++)
            {
                counters.AddItem("Count " + i, 1);
            }
            counters.AddItem("Time Zone Offset", 1);
            blocks.Add(counters);
            AddGroups(blocks, pro, "ALL", "ALL - Measurements", "ALL - 1 Second Measurements");

            ModbusServerEnum met = ModbusServerEnum.LogrMet;
            // The second server type reuses the configuration layout, starting at 4000 instead of
            // 0.
            blocks.Add(Configuration(met, 4000));
            var scaled = DataBlock(met, "Met Scaled", 4100);
            AddChannels(scaled, "Analog", NumAnalogChannels, "Scaled");
            blocks.Add(scaled);
            var metStats = DataBlock(met, "Met Stats", 4200);
            AddChannels(metStats, "Analog", NumAnalogChannels, Stats);
            blocks.Add(metStats);
            // The diagnostic and charger blocks have no date-time registers, so their items start
            // at offset 0.
            var analogDiagnostics = new RegisterBlock(met, "Analog Diagnostics", 4300);
            for (int i = 1; i <= NumAnalogChannels; i++)
            {
                analogDiagnostics.AddItem("Analog " + i + " Raw", 1);
            }
            blocks.Add(analogDiagnostics);
            var charger = new RegisterBlock(met, "Battery Charger", 4400);
            // Each charger value spans two registers, so Charge Current sits at offset 2.
            charger.AddItem("Battery Voltage", 2);
            charger.AddItem("Charge Current", 2);
            blocks.Add(charger);
            AddGroups(blocks, met, "ALL", "ALL - Scaled", "ALL - Stats", "ALL - Diagnostics");
            return blocks;
        }

        private static RegisterBlock Configuration(ModbusServerEnum serverType, int startingAddress)
        {
            var block = new RegisterBlock(serverType, "Configuration", startingAddress);
            foreach (string name in new[] { "Serial Number", "Firmware Version", "Number Of Channels", "Logging Interval" })
            {
                block.AddItem(name, 1);
            }
            return block;
        }

        private static RegisterBlock DataBlock(ModbusServerEnum serverType, string description, int startingAddress)
        {
            var block = new RegisterBlock(serverType, description, startingAddress);
            foreach (string name in DateTimeNames)
            {
                block.AddItem(name, 1);
            }
            return block;
        }

        /// <summary>
        /// Adds one Float item for each channel and value name, the values of a channel together.
        /// </summary>
        private static void AddChannels(RegisterBlock block, string channelName, int count, params string[] valueNames)
        {
            for (int i = 1; i <= count; i++)
            {
                foreach (string valueName in valueNames)
                {
                    // Trim drops the trailing space when the value name is empty, giving names
                    // such as Analog 2; each item takes two registers.
                    block.AddItem((channelName + " " + i + " " + valueName).Trim(), 2);
                }
            }
        }

        /// <summary>
        /// The groups only name other blocks and hold no items.
        /// </summary>
        private static void AddGroups(List<RegisterBlock> blocks, ModbusServerEnum serverType, params string[] descriptions)
        {
            foreach (string description in descriptions)
            {
                // With address 0 and no items, GetRegisters computes zero registers for these
                // groups and plans no calls.
                blocks.Add(new RegisterBlock(serverType, description, 0));
            }
        }
    }
}
