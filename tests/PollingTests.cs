using iPackAccessDemoClient.Models;
using iPackAccessDemoClient.Models.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace iPackAccessDemoClient.Tests
{
    public class PollingTests
    {
        /// <summary>
        /// The stand-in's registers hold their address plus the same seconds count, so every
        /// UInt16 item of a polled block is its address plus one shared number.
        /// </summary>
        internal static void AssertValuesAreTheDevicesRegisters(RegisterBlock block)
        {
            var seconds = block.Items.Where(x => x.NumberOfRegisters == 1)
                .Select(x => int.Parse(x.Value) - block.StartingAddress - x.Offset).Distinct().ToList();
            Assert.Single(seconds);
            Assert.InRange(seconds[0], 0, 600);
        }

        [Fact]
        public void PollOverTcpShowsTheDevicesRegisters()
        {
            int port = StandInProcess.FreePort();
            using (StandInProcess.Tcp(port, StandInProcess.AllRegisters))
            {
                DemoViewModel vm = Support.NewViewModel(port, ModbusServerEnum.Symphonie_PRO, "ALL - Measurements");
                List<string> statuses = new List<string>();
                // Only StatusText changes are recorded, in order, so the first two entries can be
                // checked as the connect sequence.
                vm.PropertyChanged += (s, e) => { if (e.PropertyName == "StatusText") { lock (statuses) { statuses.Add(vm.StatusText); } } };
                vm.IsEnabled = true;
                // WaitFor fails the test if two polls have not finished within 15 seconds.
                Support.WaitFor(() => vm.PollCount >= 2, "two polls");

                Assert.Equal(new[] { "Connecting", "Connected on port " + port }, statuses.Take(2));
                AssertValuesAreTheDevicesRegisters(vm.AvailiableBlocks.First(x => x.Description == "1 Second Data"));
                // The expected 4 timed calls and 118 values follow from the block definitions of
                // the ALL - Measurements group, so they must change with those definitions.
                Assert.Equal(4, vm.CallItems.Count(x => x.Time != null && int.Parse(x.Duration) >= 0));
                Assert.Contains("4 polls collected 118 values", vm.LastPollingMessage);

                // A server type change while polling replaces the timer; the old one must stop.
                vm.SelectedServer = vm.ServerTypeList.First(x => x.ServerType == ModbusServerEnum.LogrMet);
                // Disabling and re-enabling starts polling on the new server type; if the replaced
                // timer kept running, its extra polls would push PollCount past the upper bound
                // checked after the pause.
                vm.IsEnabled = false;
                vm.IsEnabled = true;
                Thread.Sleep(2500);
                Assert.InRange(vm.PollCount, 1, 3);

                vm.IsEnabled = false;
                Assert.Equal("Not Connected", vm.StatusText);
            }
        }

        [Fact]
        public void PollOverRtuShowsTheDevicesRegisters()
        {
            string folder = Support.NewWorkingDirectory();
            string line = Path.Combine(folder, "line"), device = Path.Combine(folder, "device");
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + line + " pty,raw,echo=0,link=" + device);
            try
            {
                Support.WaitFor(() => File.Exists(line) && File.Exists(device), "the virtual line");
                using (new StandInProcess("--rtu " + device + " --registers " + StandInProcess.AllRegisters))
                {
                    DemoViewModel vm = Support.NewViewModel(502, ModbusServerEnum.Symphonie_PRO, "1 Second Data");
                    vm.IsTcpConnectionType = false;
                    vm.RtuComPort = line;
                    vm.RtuBaudRate = 19200;
                    vm.RtuParityValue = "Even";
                    vm.RtuStopBitsValue = "1";
                    vm.RtuClientId = 1;
                    vm.IsEnabled = true;
                    Support.WaitFor(() => vm.PollCount >= 2, "two polls");
                    Assert.Equal("Connected on " + line + " at 19200", vm.StatusText);
                    AssertValuesAreTheDevicesRegisters(vm.SelectedRegisterBlock);
                    vm.IsEnabled = false;
                }
            }
            finally
            {
                // Killing socat in finally keeps a failed assertion from leaving the
                // pseudo-terminals behind.
                socat.Kill();
            }
        }

        [Fact]
        public void FailedAndCanceledConnectsStopPolling()
        {
            // Nothing listens on a fresh free port, so the connect is refused and polling must
            // switch itself off with Error set.
            DemoViewModel vm = Support.NewViewModel(StandInProcess.FreePort(), ModbusServerEnum.Symphonie_PRO, "Configuration");
            vm.IsEnabled = true;
            Support.WaitFor(() => !vm.IsEnabled && vm.Error && vm.StatusText.Contains("refused"), "the failed connect");

            int port = StandInProcess.FreePort();
            using (StandInProcess.Tcp(port, StandInProcess.AllRegisters))
            {
                vm.Port = port.ToString();
                vm.IsEnabled = true;
                // The cancel comes right after enabling, while the connect is under way; the pause
                // gives the canceled attempt time to settle before its state is checked.
                vm.CancelConnect();
                Thread.Sleep(500);
                Assert.False(vm.IsEnabled);
                Assert.True(vm.Error);
                Assert.Equal("User Canceled Connection Attempt", vm.StatusText);
            }
        }

        [Fact]
        public void MissingSerialChannelsAndCalculatedBlocksAreDropped()
        {
            // The view model removes blocks and items from the shared BlockDefinitions, so the
            // list and each block's Items are saved here and restored in finally for later tests.
            List<RegisterBlock> blocks = BlockDefinitions.RegisterBlocks.ToList();
            var items = blocks.ToDictionary(x => x, x => x.Items);
            int port = StandInProcess.FreePort();
            try
            {
                using (StandInProcess.Tcp(port, "0-3,1500-1515,2500-2549,3000-3003"))
                {
                    DemoViewModel vm = Support.NewViewModel(port, ModbusServerEnum.Symphonie_PRO, "ALL - Measurements");
                    vm.IsEnabled = true;
                    Support.WaitFor(() => vm.PollCount >= 5, "five polls");
                    // Polling still being on after five polls shows these unanswered addresses
                    // dropped items instead of stopping polling.
                    Assert.True(vm.IsEnabled);
                    Assert.Equal(new[] { 11, 28, 4 }, new[] { "1 Second Data", "10 Minute Stats", "Counter Diagnostics" }
                        .Select(name => vm.AvailiableBlocks.First(x => x.Description == name).Items.Count));
                    Assert.DoesNotContain(vm.AvailiableBlocks, x => x.Description.Contains("Calculated"));
                    AssertValuesAreTheDevicesRegisters(vm.AvailiableBlocks.First(x => x.Description == "10 Minute Stats"));

                    // The 1-second group now polls one block; its rows still go to one file.
                    string folder = Support.NewWorkingDirectory();
                    vm.SaveToFile = true;
                    vm.SelectedRegisterBlock = vm.AvailiableBlocks.First(x => x.Description == "ALL - 1 Second Measurements");
                    long polls = vm.PollCount;
                    Support.WaitFor(() => vm.PollCount >= polls + 3, "three more polls");
                    // A single header line starting with Year across every data file shows that
                    // the group's rows went to one file.
                    Assert.Single(Directory.GetFiles(folder, "*.txt").SelectMany(File.ReadAllLines), x => x.StartsWith("Year"));
                    vm.IsEnabled = false;
                }
            }
            finally
            {
                BlockDefinitions.RegisterBlocks.Clear();
                BlockDefinitions.RegisterBlocks.AddRange(blocks);
                foreach (RegisterBlock block in blocks)
                {
                    block.Items = items[block];
                }
            }
        }

        [Fact]
        public void AnIllegalAddressOnAnotherBlockStopsPolling()
        {
            int port = StandInProcess.FreePort();
            // Only 1500-1519 is served, so the Configuration block's read gets exception 2, whose
            // text comes from the SlaveException message.
            using (StandInProcess.Tcp(port, "1500-1519"))
            {
                DemoViewModel vm = Support.NewViewModel(port, ModbusServerEnum.Symphonie_PRO, "Configuration");
                vm.IsEnabled = true;
                Support.WaitFor(() => !vm.IsEnabled && vm.Error && vm.StatusText.Contains("illegal data address"), "polling to stop");
            }
        }

        [Fact]
        public void ALostDeviceIsRetriedAndLogged()
        {
            Support.NewWorkingDirectory();
            int port = StandInProcess.FreePort();
            DemoViewModel vm = Support.NewViewModel(port, ModbusServerEnum.Symphonie_PRO, "Configuration");
            vm.SaveToFile = true;
            using (StandInProcess.Tcp(port, StandInProcess.AllRegisters))
            {
                vm.IsEnabled = true;
                Support.WaitFor(() => vm.PollCount >= 1, "a poll");
            }
            Support.WaitFor(() => !vm.IsEnabled && vm.Error && vm.StatusText.Contains("refused"), "polling to stop");
            Assert.Equal(1, vm.RetryCount);
            Assert.Equal("Polling failed retry count: 1", vm.LastTotalPollingCalls);
            Assert.Single(File.ReadAllLines(vm.TargetErrorFileName));

            // Polling again without saving, a lost device is still retried.
            vm.SaveToFile = false;
            using (StandInProcess.Tcp(port, StandInProcess.AllRegisters))
            {
                vm.IsEnabled = true;
                Support.WaitFor(() => vm.PollCount >= 1, "a poll");
            }
            Support.WaitFor(() => !vm.IsEnabled && vm.StatusText.Contains("refused"), "polling to stop");
        }

        [Fact]
        public void WinDumpCapturesBesideTheDataFile()
        {
            Support.NewWorkingDirectory();
            int port = StandInProcess.FreePort();
            using (StandInProcess.Tcp(port, StandInProcess.AllRegisters))
            {
                DemoViewModel vm = Support.NewViewModel(port, ModbusServerEnum.Symphonie_PRO, "Configuration");
                App.WinDump = true;
                App.WinDumpInterface = "lo";
                vm.SaveToFile = true;
                vm.IsEnabled = true;
                Support.WaitFor(() => vm.PollCount >= 2, "two polls");
                vm.IsEnabled = false;
                // The capture process is still running after polling stops, so the test kills it
                // itself.
                Assert.False(vm.WinDumpProcess.HasExited);
                vm.WinDumpProcess.Kill();
                Assert.Equal("-i lo -w \"" + vm.TargetDataFile.FileName.Replace(".txt", ".pcap") + "\"", vm.WinDumpProcess.StartInfo.Arguments);
            }
        }

        [Fact]
        public void SavedPollsGoToOneFileABlock()
        {
            string folder = Support.NewWorkingDirectory();
            int port = StandInProcess.FreePort();
            using (StandInProcess.Tcp(port, StandInProcess.AllRegisters))
            {
                // Started with -block, a Symphonie_PRO block is polled while LogrMet stays the server type.
                Support.NewViewModel(port, ModbusServerEnum.LogrMet, "Configuration");
                App.BlockType = "Configuration";
                DemoViewModel vm = new DemoViewModel();
                vm.DefaultPollingIntervalMs = 200;
                vm.SaveToFile = true;
                vm.IsEnabled = true;
                Support.WaitFor(() => vm.PollCount >= 2, "two polls");
                vm.SelectedRegisterBlock = BlockDefinitions.RegisterBlocks.First(x => x.Description == "Counter Diagnostics");
                long polls = vm.PollCount;
                Support.WaitFor(() => vm.PollCount >= polls + 2, "two more polls");
                vm.IsEnabled = false;
            }
            // False sorts before true, so the Configuration file comes first and the Counter
            // Diagnostics file second.
            string[] files = Directory.GetFiles(folder, "*.txt").OrderBy(x => x.Contains("Counter")).ToArray();
            Assert.Equal(2, files.Length);
            // The name starts with the address part handed to RegisterBlockDataFile.WriteLine,
            // then the server type LogrMet, though the block belongs to Symphonie_PRO.
            Assert.StartsWith("127_0_0_1_LogrMet_Configuration_", Path.GetFileName(files[0]));
            string[] lines = File.ReadAllLines(files[0]);
            Assert.Equal("Serial Number\tFirmware Version\tNumber Of Channels\tLogging Interval", lines[0]);
            Assert.True(lines.Length >= 3);
            // Every line after the header has one tab-separated field per header column.
            Assert.All(lines.Skip(1), x => Assert.Equal(4, x.Split('\t').Length));
            Assert.StartsWith("Count 1\t", File.ReadAllLines(files[1])[0]);
        }
    }
}
