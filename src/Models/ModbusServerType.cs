using iPackAccessDemoClient.Models.Enums;

namespace iPackAccessDemoClient.Models
{
    public class ModbusServerType
    {
        public ModbusServerType(ModbusServerEnum serverType)
        {
            this.ServerType = serverType;
        }

        public ModbusServerEnum ServerType { get; private set; }

        /// <summary>
        /// The name shown in the server type list.
        /// </summary>
        public override string ToString()
        {
            return this.ServerType.ToString().Replace("_", " ");
        }
    }
}
