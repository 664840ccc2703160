/*
 * Describes one named run of registers for a server type: its start address, the slave address
 * used for TCP reads, and items packed one after another by AddItem. Item names and values can be
 * written out as tab-separated lines.
 */
using iPackAccessDemoClient.Models.Enums;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace iPackAccessDemoClient.Models
{
    public class RegisterBlock
    {
        public RegisterBlock(ModbusServerEnum serverType, string description, int startingAddress)
        {
            this.ServerType = serverType;
            this.Description = description;
            this.StartingAddress = startingAddress;
            this.SlaveAddress = 1;
            this.Items = new ObservableCollection<RegisterBlockItem>();
        }

        public ModbusServerEnum ServerType { get; private set; }
        public string Description { get; private set; }
        public int StartingAddress { get; private set; }
        public byte SlaveAddress { get; set; }
        public ObservableCollection<RegisterBlockItem> Items { get; set; }

        /// <summary>
        /// The calls of the last poll of this block.
        /// </summary>
        public List<ModbusClientCallData> Calls { get; set; }

        /// <summary>
        /// Adds an item after the last one.
        /// </summary>
        public void AddItem(string name, int numberOfRegisters)
        {
            // The new item starts where the furthest item ends: after items of 1 and 2 registers
            // at offsets 0 and 1, the next one takes offset 3.
            int offset = this.Items.Count == 0 ? 0 : this.Items.Max(x => x.Offset + x.NumberOfRegisters);
            this.Items.Add(new RegisterBlockItem(name, offset, numberOfRegisters));
        }

        public string ToHeader()
        {
            return string.Join("\t", this.Items.Select(x => x.Name));
        }

        public override string ToString()
        {
            // Values follow the same item order as ToHeader, so a header line and its value lines
            // line up column by column.
            return string.Join("\t", this.Items.Select(x => x.Value));
        }
    }
}
