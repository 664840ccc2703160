/*
 * Tests for the demo client's view model and its Modbus call planning. They check that a new
 * DemoViewModel starts from settings an earlier one left behind, that block groups expand into
 * their member calls, and that a large block is split into calls of at most 125 registers. Several
 * tests write static App state before building a second view model, so the order of steps inside
 * each test matters.
 */
using iPackAccessDemoClient.Models;
using iPackAccessDemoClient.Models.Enums;
using System.IO.Ports;
using System.Linq;
using System.Net;
using Xunit;

namespace iPackAccessDemoClient.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void StartTakesTheOptionsAndTheLastServerType()
        {
            DemoViewModel vm = Support.NewViewModel(1502, ModbusServerEnum.LogrMet, "Met Stats");
            // The block is set after the first view model exists. The second one takes this
            // description, while its port and server type come from the first.
            App.BlockType = "10 Minute Stats";
            DemoViewModel next = new DemoViewModel();
            Assert.Equal("127.0.0.1", next.IPAddress);
            Assert.Equal("1502", next.Port);
            Assert.Equal("Not Connected", next.StatusText);
            Assert.Equal("10 Minute Stats", next.SelectedRegisterBlock.Description);
            Assert.Equal(ModbusServerEnum.LogrMet, next.SelectedServer.ServerType);

            // With no stored block, the view model falls back to Configuration, still using the
            // server type left by the earlier start.
            App.BlockType = null;
            Assert.Equal("Configuration", new DemoViewModel().SelectedRegisterBlock.Description);
            Assert.Equal(ModbusServerEnum.LogrMet, new DemoViewModel().SelectedRegisterBlock.ServerType);
        }

        [Fact]
        public void GroupsTakeTheirBlocks()
        {
            DemoViewModel vm = Support.NewViewModel(502, ModbusServerEnum.Symphonie_PRO, "ALL - Measurements");
            Assert.Equal(new[] { "1 Second Data", "10 Minute Stats", "1 Second Calculated", "Calculated Stats" }, vm.CallItems.Select(x => x.Description));

            // A narrower group shrinks CallItems to its two blocks.
            vm.SelectedRegisterBlock = vm.AvailiableBlocks.First(x => x.Description == "ALL - 1 Second Measurements");
            Assert.Equal(new[] { "1 Second Data", "1 Second Calculated" }, vm.CallItems.Select(x => x.Description));
            Assert.Equal(21, vm.BlockItems.Count);

            // The server is switched first, which changes the blocks the next lookup searches.
            vm.SelectedServer = vm.ServerTypeList.First(x => x.ServerType == ModbusServerEnum.LogrMet);
            vm.SelectedRegisterBlock = vm.AvailiableBlocks.First(x => x.Description == "ALL - Diagnostics");
            Assert.Equal(new[] { "Configuration", "Analog Diagnostics", "Battery Charger" }, vm.CallItems.Select(x => x.Description));
            Assert.Equal(new[] { 4000, 4300, 4400 }, vm.CallItems.Select(x => x.StartAddress));
            Assert.Equal(new[] { 4, 3, 4 }, vm.CallItems.Select(x => x.NumberOfRegisters));
            Assert.Equal(1, vm.SlaveAddress);
        }

        [Fact]
        public void ConnectionSettingsComeBackAtTheNextStart()
        {
            DemoViewModel vm = Support.NewViewModel(502, ModbusServerEnum.Symphonie_PRO, "Configuration");
            vm.RtuComPort = "/dev/ttyS9";
            vm.RtuBaudRate = 9600;
            vm.RtuParityValue = "Odd";
            // Mark comes after Odd, yet the test expects parity to stay Odd, so this value must
            // not replace it.
            vm.RtuParityValue = "Mark";
            vm.RtuStopBitsValue = "2";
            vm.RtuClientId = 7;
            Assert.Equal(Parity.Odd, vm.RtuParity);

            // With the stored server cleared, the IP and RTU settings must still come back on
            // their own.
            App.Server = null;
            DemoViewModel next = new DemoViewModel();
            Assert.Equal("127.0.0.1", next.IPAddress);
            Assert.Equal("/dev/ttyS9", next.RtuComPort);
            Assert.Equal(9600, next.RtuBaudRate);
            Assert.Equal(Parity.Odd, next.RtuParity);
            Assert.Equal(StopBits.Two, next.RtuStopBits);
            Assert.Equal(7, next.RtuClientId);
        }

        [Fact]
        public void ShowIpListsThisMachinesAddresses()
        {
            // IpAddress is a comma-separated list, so it is split and trimmed before each entry is
            // parsed.
            string[] addresses = Support.NewViewModel(502, ModbusServerEnum.Symphonie_PRO, "Configuration").IpAddress.Split(',').Select(x => x.Trim()).ToArray();
            Assert.Contains("127.0.0.1", addresses);
            Assert.All(addresses, x => Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, IPAddress.Parse(x).AddressFamily));
        }

        [Fact]
        public void CallsOfABigBlockHoldAtMost125Registers()
        {
            RegisterBlock block = new RegisterBlock(ModbusServerEnum.Other, "Big", 100);
            for (int i = 0; i < 130; i++)
            {
                block.AddItem("Value " + i, 2);
            }
            // 130 items of 2 registers make 260 registers from address 100. The calls cover
            // 100–224, 225–349 and the last 10 from 350, so a split may fall inside an item.
            ModbusClientResult result = new ModbusClient("", "").GetRegisters(block, null, null, true);
            Assert.Equal(new[] { 100, 225, 350 }, result.Calls.Select(x => x.StartAddress));
            Assert.Equal(new[] { 125, 125, 10 }, result.Calls.Select(x => x.NumberOfRegisters));
            Assert.Null(result.Data);
        }
    }
}
