/*
 * Builds the main form in code at fixed positions and keeps it in step with a DemoViewModel in
 * both directions. Control events write into the view model through Set, which does nothing while
 * _updating is true. The view model's PropertyChanged is marshalled with BeginInvoke to
 * ShowViewModel, which sets _updating, copies the values back into the controls and clears it.
 * Load does one full refresh, and closing the form kills the view model's WinDump process if it is
 * still running.
 */
using iPackAccessDemoClient.Models;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace iPackAccessDemoClient
{
    /// <summary>
    /// The main window, laid out in code and bound to a DemoViewModel. The view model raises
    /// PropertyChanged on timer and worker threads, so every change is brought onto the window's
    /// thread before a control is touched.
    /// </summary>
    public class MainWindow : Form
    {
        private readonly DemoViewModel _viewModel;
        /// <summary>
        /// True only while ShowViewModel writes to controls, so the change events that this writing
        /// raises are not sent back to the view model.
        /// </summary>
        private bool _updating;

        private readonly ComboBox _serverTypes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// DisplayMember shows each RegisterBlock's Description in the list instead of its
        /// ToString, which would be the tab-joined item values.
        /// </summary>
        private readonly ComboBox _blocks = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Description" };
        private readonly Label _slaveAddress = new Label();
        private readonly RadioButton _tcp = new RadioButton { Text = "TCP" };
        private readonly RadioButton _rtu = new RadioButton { Text = "RTU" };
        private readonly TextBox _ipAddress = new TextBox();
        private readonly TextBox _port = new TextBox();
        private readonly TextBox _rtuComPort = new TextBox();
        private readonly TextBox _rtuBaudRate = new TextBox();
        private readonly ComboBox _rtuParity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _rtuStopBits = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _rtuClientId = new TextBox();
        private readonly TextBox _pollingInterval = new TextBox();
        private readonly CheckBox _poll = new CheckBox { Text = "Poll" };
        private readonly Button _cancel = new Button { Text = "Cancel" };
        private readonly CheckBox _saveToFile = new CheckBox { Text = "Save to file" };
        private readonly Label _dataFile = new Label { AutoEllipsis = true };
        private readonly CheckBox _showIp = new CheckBox { Text = "Show IP" };
        private readonly Label _ipList = new Label { AutoEllipsis = true };
        private readonly Label _status = new Label();
        private readonly Label _pollCount = new Label();
        private readonly Label _pollingCalls = new Label();
        private readonly Label _pollingMessage = new Label { AutoEllipsis = true };
        private readonly DataGridView _blockItems = new DataGridView();
        private readonly DataGridView _callItems = new DataGridView();

        public MainWindow(DemoViewModel viewModel)
        {
            this._viewModel = viewModel;
            this.Text = "Modbus Demo " + viewModel.ApplicationVersionNumber;
            this.ClientSize = new Size(900, 640);

            this.Place(new Label { Text = "Server type" }, 10, 12, 80);
            this.Place(this._serverTypes, 90, 10, 160);
            this.Place(new Label { Text = "Block" }, 260, 12, 45);
            this.Place(this._blocks, 305, 10, 220);
            this.Place(this._slaveAddress, 535, 12, 150);
            this.Place(this._tcp, 10, 42, 55);
            this.Place(this._rtu, 65, 42, 55);
            this.Place(new Label { Text = "Address" }, 130, 45, 55);
            this.Place(this._ipAddress, 185, 42, 120);
            this.Place(new Label { Text = "Port" }, 315, 45, 35);
            this.Place(this._port, 350, 42, 60);
            this.Place(new Label { Text = "COM port" }, 10, 77, 65);
            this.Place(this._rtuComPort, 75, 74, 120);
            this.Place(new Label { Text = "Baud" }, 205, 77, 40);
            this.Place(this._rtuBaudRate, 245, 74, 65);
            this.Place(new Label { Text = "Parity" }, 320, 77, 45);
            this.Place(this._rtuParity, 365, 74, 65);
            this.Place(new Label { Text = "Stop bits" }, 440, 77, 60);
            this.Place(this._rtuStopBits, 500, 74, 45);
            this.Place(new Label { Text = "Client id" }, 555, 77, 60);
            this.Place(this._rtuClientId, 615, 74, 45);
            this.Place(new Label { Text = "Interval ms" }, 10, 109, 75);
            this.Place(this._pollingInterval, 85, 106, 60);
            this.Place(this._poll, 160, 106, 60);
            this.Place(this._cancel, 225, 104, 70);
            this.Place(this._saveToFile, 310, 106, 100);
            this.Place(this._dataFile, 410, 109, 480);
            this.Place(this._showIp, 10, 138, 80);
            this.Place(this._ipList, 90, 141, 800);
            // Place returns the control, so the status label's height can be raised to 40 after
            // its bounds are set.
            this.Place(this._status, 10, 168, 880).Height = 40;
            this.Place(this._pollCount, 10, 212, 150);
            this.Place(this._pollingCalls, 160, 212, 220);
            this.Place(this._pollingMessage, 380, 212, 510);
            this.Place(this._blockItems, 10, 240, 400).Height = 390;
            this.Place(this._callItems, 420, 240, 470).Height = 390;
            // The column names double as the property names that each grid reads from its rows.
            AddColumns(this._blockItems, "Name", "Value");
            AddColumns(this._callItems, "Description", "StartAddress", "NumberOfRegisters", "Time", "Duration");

            this._serverTypes.Items.AddRange(viewModel.ServerTypeList.ToArray());
            this._rtuParity.Items.AddRange(new object[] { "Even", "Odd" });
            this._rtuStopBits.Items.AddRange(new object[] { "0", "1", "2" });
            // Each handler goes through Set, so selection changes made by ShowViewModel itself are
            // ignored.
            this._serverTypes.SelectedIndexChanged += (s, e) => this.Set(() => viewModel.SelectedServer = (ModbusServerType)this._serverTypes.SelectedItem);
            this._blocks.SelectedIndexChanged += (s, e) => this.Set(() => viewModel.SelectedRegisterBlock = (RegisterBlock)this._blocks.SelectedItem);
            this._tcp.CheckedChanged += (s, e) => this.Set(() => viewModel.IsTcpConnectionType = this._tcp.Checked);
            // Text boxes commit on Validated, when focus leaves the box, not on each keystroke.
            this._ipAddress.Validated += (s, e) => this.Set(() => viewModel.IPAddress = this._ipAddress.Text);
            this._port.Validated += (s, e) => this.Set(() => viewModel.Port = this._port.Text);
            this._rtuComPort.Validated += (s, e) => this.Set(() => viewModel.RtuComPort = this._rtuComPort.Text);
            // Numeric boxes go through SetNumber, so text that is not a whole number leaves the
            // view model unchanged.
            this._rtuBaudRate.Validated += (s, e) => this.SetNumber(this._rtuBaudRate, n => viewModel.RtuBaudRate = n);
            this._rtuParity.SelectedIndexChanged += (s, e) => this.Set(() => viewModel.RtuParityValue = (string)this._rtuParity.SelectedItem);
            this._rtuStopBits.SelectedIndexChanged += (s, e) => this.Set(() => viewModel.RtuStopBitsValue = (string)this._rtuStopBits.SelectedItem);
            this._rtuClientId.Validated += (s, e) => this.SetNumber(this._rtuClientId, n => viewModel.RtuClientId = n);
            this._pollingInterval.Validated += (s, e) => this.SetNumber(this._pollingInterval, n => viewModel.DefaultPollingIntervalMs = n);
            this._poll.CheckedChanged += (s, e) => this.Set(() => viewModel.IsEnabled = this._poll.Checked);
            // Cancel is a command, not a value, so it bypasses Set; the button is only visible
            // while the view model is Busy.
            this._cancel.Click += (s, e) => viewModel.CancelConnect();
            this._saveToFile.CheckedChanged += (s, e) => this.Set(() => viewModel.SaveToFile = this._saveToFile.Checked);
            this._showIp.CheckedChanged += (s, e) => this.Set(() => viewModel.ShowIp = this._showIp.Checked);

            // Subscribed before Load: changes raised before the handle exists are dropped, and the
            // full refresh on Load covers them.
            viewModel.PropertyChanged += this.ViewModelPropertyChanged;
            // null asks ShowViewModel to refresh the lists and grids as well as the simple values.
            this.Load += (s, e) => this.ShowViewModel(null);
            this.FormClosed += (s, e) =>
            {
                if (viewModel.WinDumpProcess != null && !viewModel.WinDumpProcess.HasExited)
                {
                    // Kill ends a capture process that is still running, so it is not left behind
                    // after the window closes.
                    viewModel.WinDumpProcess.Kill();
                }
            };
        }

        private T Place<T>(T control, int x, int y, int width) where T : Control
        {
            // Only position and width are set; each control keeps its default height unless the
            // caller changes it.
            control.SetBounds(x, y, width, control.Height);
            this.Controls.Add(control);
            return control;
        }

        private static void AddColumns(DataGridView grid, params string[] names)
        {
            // Columns are created by hand, so each grid shows only the named properties, read only
            // and filling the grid's width.
            grid.AutoGenerateColumns = false;
            grid.ReadOnly = true;
            grid.RowHeadersVisible = false;
            grid.AllowUserToAddRows = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            foreach (string name in names)
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = name, HeaderText = name });
            }
        }

        /// <summary>
        /// Hands a control's change to the view model, unless the control is being refreshed from it.
        /// </summary>
        private void Set(Action action)
        {
            if (!this._updating)
            {
                action();
            }
        }

        private void SetNumber(TextBox box, Action<int> action)
        {
            int number;
            // On failure the view model keeps its old value, and the bad text stays in the box
            // until a refresh finds the box unfocused.
            if (int.TryParse(box.Text, out number))
            {
                this.Set(() => action(number));
            }
        }

        private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // BeginInvoke needs a window handle and fails on a disposed form, so events before
            // Load or after closing are skipped.
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                // BeginInvoke queues the refresh without waiting, so the raising thread is not
                // blocked on the UI thread; only the property name travels, and the values are
                // read when the refresh runs.
                this.BeginInvoke(new Action<string>(this.ShowViewModel), e.PropertyName);
            }
        }

        /// <summary>
        /// Shows the view model's state; the lists and grids only when they have changed (null: all).
        /// </summary>
        private void ShowViewModel(string propertyName)
        {
            DemoViewModel vm = this._viewModel;
            // Set before any control is touched, because assigning Checked, SelectedItem or
            // DataSource raises the handlers wired in the constructor.
            this._updating = true;
            if (propertyName == null || propertyName == "AvailiableBlocks" || propertyName == "SelectedServer")
            {
                this._serverTypes.SelectedItem = vm.SelectedServer;
                // Rebinding the block list resets its selection, which is why the selected block
                // is assigned after this branch on every refresh.
                this._blocks.DataSource = vm.AvailiableBlocks.ToList();
            }
            this._blocks.SelectedItem = vm.SelectedRegisterBlock;
            if (propertyName == null || propertyName == "BlockItems" || propertyName == "CallItems")
            {
                // The block items are copied to a list, so the grid shows a snapshot that is
                // replaced only when BlockItems or CallItems is raised.
                this._blockItems.DataSource = vm.BlockItems.ToList();
                this._callItems.DataSource = vm.CallItems;
            }
            this._slaveAddress.Text = "Slave address " + vm.SlaveAddress;
            this._tcp.Checked = vm.IsTcpConnectionType;
            this._rtu.Checked = vm.IsRtuConnectionType;
            // SetText skips the box that has focus, so a refresh from a poll does not overwrite
            // what the user is typing.
            SetText(this._ipAddress, vm.IPAddress);
            SetText(this._port, vm.Port);
            SetText(this._rtuComPort, vm.RtuComPort);
            SetText(this._rtuBaudRate, vm.RtuBaudRate.ToString());
            this._rtuParity.SelectedItem = vm.RtuParityValue;
            this._rtuStopBits.SelectedItem = vm.RtuStopBitsValue;
            SetText(this._rtuClientId, vm.RtuClientId.ToString());
            SetText(this._pollingInterval, vm.DefaultPollingIntervalMs.ToString());
            // The interval can only be edited while polling is off.
            this._pollingInterval.Enabled = !vm.IsEnabled;
            this._poll.Checked = vm.IsEnabled;
            this._cancel.Visible = vm.Busy;
            this._saveToFile.Checked = vm.SaveToFile;
            // A missing target file shows as an empty label.
            this._dataFile.Text = vm.TargetDataFile == null ? "" : vm.TargetDataFile.FileName;
            this._showIp.Checked = vm.ShowIp;
            this._ipList.Text = vm.ShowIp ? vm.IpAddress : "";
            this._status.Text = vm.StatusText;
            // Error turns the status text red; otherwise it uses the default control colour.
            this._status.ForeColor = vm.Error ? Color.Red : SystemColors.ControlText;
            this._pollCount.Text = "Polls: " + vm.PollCount;
            this._pollingCalls.Text = vm.LastTotalPollingCalls;
            this._pollingMessage.Text = vm.LastPollingMessage;
            // Cleared at the end so that later user changes reach the view model again.
            this._updating = false;
        }

        /// <summary>
        /// Leaves a box alone while the user types in it.
        /// </summary>
        private static void SetText(TextBox box, string text)
        {
            // Without this check, a refresh arriving mid-edit would replace the half-typed text
            // with the view model's value.
            if (!box.Focused)
            {
                box.Text = text;
            }
        }
    }
}
