/*
 * Server kinds a RegisterBlock belongs to; BlockDefinitions maps two of them.
 */
namespace iPackAccessDemoClient.Models.Enums
{
    public enum ModbusServerEnum
    {
        Symphonie_PRO,
        Symphonie_Plus3,
        Other,
        Spidar_1x,
        Logr_Rev1,
        Logr_Rev2,
        Logr_NEA,
        LogrMet
    }
}
