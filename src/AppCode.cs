/*
 * Static helpers that give the folder the program runs from and a text list of this machine's IPv4
 * addresses.
 */
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;

namespace iPackAccessDemoClient
{
    public static class AppCode
    {
        /// <summary>
        /// The folder of the running assembly.
        /// </summary>
        public static string AssemblyLocation
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// This machine's IPv4 addresses, comma-separated.
        /// </summary>
        public static string MyIPs()
        {
            // Takes every unicast IPv4 address of every interface, whatever its state and loopback
            // included; with none, the result is an empty string.
            return string.Join(", ", NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(x => x.Address.ToString()));
        }
    }
}
