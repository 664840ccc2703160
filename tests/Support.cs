using iPackAccessDemoClient.Models.Enums;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace iPackAccessDemoClient.Tests
{
    /// <summary>
    /// The device stand-in, run as its own process and stopped at Dispose.
    /// </summary>
    internal sealed class StandInProcess : IDisposable
    {
        public const string AllRegisters = "0-3,1500-1519,2000-2009,2500-2565,2800-2821,3000-3004,4000-4003,4100-4111,4200-4229,4300-4302,4400-4403";
        private readonly Process _process;

        public StandInProcess(string arguments)
        {
            this._process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Path.GetDirectoryName(typeof(StandInProcess).Assembly.Location), "DeviceStandIn.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The first line is printed once the stand-in serves.
            this._process.StandardOutput.ReadLine();
        }

        public static StandInProcess Tcp(int port, string registers)
        {
            return new StandInProcess("--tcp 127.0.0.1:" + port + " --registers " + registers);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!this._process.HasExited)
            {
                this._process.Kill();
            }
            // Waiting for exit means the process has ended when Dispose returns.
            this._process.WaitForExit();
        }
    }

    internal static class Support
    {
        /// <summary>
        /// A view model as the program starts it with -server 127.0.0.1 -port PORT, on the given
        /// block, polling every 200 ms.
        /// </summary>
        public static DemoViewModel NewViewModel(int port, ModbusServerEnum serverType, string block)
        {
            App.Server = "127.0.0.1";
            App.Port = port.ToString();
            App.BlockType = null;
            App.SaveLog = null;
            App.StartLogging = null;
            App.WinDump = null;
            DemoViewModel vm = new DemoViewModel();
            vm.SelectedServer = vm.ServerTypeList.First(x => x.ServerType == serverType);
            vm.SelectedRegisterBlock = vm.AvailiableBlocks.First(x => x.Description == block);
            vm.DefaultPollingIntervalMs = 200;
            return vm;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked every 20 ms for up to 15 seconds, then once more so the
            // assertion sees its latest state.
            while (!condition() && watch.Elapsed.TotalSeconds < 15)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition(), "Timed out waiting for " + what);
        }

        /// <summary>
        /// A new empty folder made the working directory, where data files go.
        /// </summary>
        public static string NewWorkingDirectory()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The working directory is process-wide, so relative data file names such as those
            // RegisterBlockDataFile builds land in this folder.
            Directory.SetCurrentDirectory(folder);
            return folder;
        }
    }
}
