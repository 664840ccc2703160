using System;
using System.ComponentModel;

namespace iPackAccessDemoClient.Models
{
    /// <summary>
    /// One value of a register block. An item of one register is a UInt16; an item of two
    /// registers is a Float whose first register holds the high half.
    /// </summary>
    public class RegisterBlockItem : INotifyPropertyChanged
    {
        public RegisterBlockItem(string name, int offset, int numberOfRegisters)
        {
            this.Name = name;
            this.Offset = offset;
            this.NumberOfRegisters = numberOfRegisters;
            this.Data = new byte[numberOfRegisters * 2];
            this.Value = string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; private set; }

        /// <summary>
        /// The register index of the item within its block.
        /// </summary>
        public int Offset { get; private set; }
        public int NumberOfRegisters { get; private set; }

        /// <summary>
        /// Two bytes a register, low byte first, as DisplayBlockItems fills them.
        /// </summary>
        public byte[] Data { get; private set; }
        public string Value { get; private set; }

        public void DataUpdated()
        {
            if (this.NumberOfRegisters == 2)
            {
                byte[] bits = { this.Data[2], this.Data[3], this.Data[0], this.Data[1] };
                this.Value = BitConverter.ToSingle(bits, 0).ToString("G6");
            }
            else
            {
                this.Value = BitConverter.ToUInt16(this.Data, 0).ToString();
            }
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs("Value"));
            }
        }
    }
}
