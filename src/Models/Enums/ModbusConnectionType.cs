/*
 * The two ways to reach a device: TCP or RTU.
 */
namespace iPackAccessDemoClient.Models.Enums
{
    public enum ModbusConnectionType
    {
        TCP,
        RTU
    }
}
